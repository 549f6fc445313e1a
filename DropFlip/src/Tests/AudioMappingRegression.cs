/*
 * Runs two kinds of checks. The first is a self-contained check of inline audio curve parsing and
 * evaluation. The second is an end-to-end pass over each pack path given on the command line:
 * scan, check the RPM mapping, save and reload the profile, export the spatial handoff, compare
 * the exported JSON against the reloaded events, and finally confirm the parameter-probe cache is
 * reused only while the scanned transform context is unchanged. Failures surface as exceptions,
 * which Prepare turns into exit code 1.
 */
using DropFlip.Domain;
using DropFlip.Services;
using DropFlip.Compatibility;

namespace DropFlip.Tests;
internal static class AudioMappingRegression
{
    /// <summary>
    /// The caller's callback decides what a failed check does; Prepare throws on the first false.
    /// </summary>
    public static void Verify(Action<bool, string> assert)
    {
        assert(AudioParameterCurve.TryParse("(| 0=0 | 1000=1000 | 3000=2900 | 7200=6400 | 30000=6400 |)", out var curve), "Authored inline RPM curve parses");
        // Expected 1950 is linear interpolation between 1000=1000 and 3000=2900: 1000 + 0.5 ×
        // 1900. Inputs past the last key stay at 6400.
        assert(curve.Evaluate(2000f) == 1950f && curve.Evaluate(7200f) == 6400f && curve.Evaluate(40000f) == 6400f, "RPM curve interpolates and preserves endpoint limits");
        // Rejected inputs: a file reference, a duplicate key, descending keys, a NaN value, a
        // malformed entry, and a single point.
        foreach (var rejected in new[] { "file.lut", "(| 0=0 | 0=1 |)", "(| 2=1 | 1=2 |)", "(| 0=0 | 1=NaN |)", "(| 0=0 | junk |)", "(| 0=0 |)" })
            assert(!AudioParameterCurve.TryParse(rejected, out _), "Unsupported or invalid curve rejected: " + rejected);
    }
    /// <summary>
    /// args[1] is the output folder and every argument from index 2 on is a pack path; args[0] is
    /// not read here.
    /// </summary>
    public static int Prepare(string[] args)
    {
        var output = Path.GetFullPath(args[1]);
        Directory.CreateDirectory(output);
        try
        {
            Verify((ok, message) =>
            {
                if (!ok) throw new Exception(message);
                Console.WriteLine("PASS: " + message);
            });
            foreach (var pack in args.Skip(2))
            {
                var profile = new DropFlip.Services.Scanner().Scan(pack, null, CancellationToken.None);
                // The expected mapped value at an input of 9000 rpm depends on the pack file name:
                // 6400 for Blowout, 6900 for Momentum, otherwise 9000 (identity).
                var expected = Path.GetFileName(pack).Contains("Blowout", StringComparison.OrdinalIgnoreCase) ? 6400f : Path.GetFileName(pack).Contains("Momentum", StringComparison.OrdinalIgnoreCase) ? 6900f : 9000f;
                foreach (var e in profile.Events.Where(e => e.Name is "engine_ext" or "engine_int"))
                    if (Math.Abs(AudioMappings.Map(e, "rpms", 9000f) - expected) > .1) throw new Exception("Incorrect scanned mapping for " + profile.Name);
                var location = Path.Combine(output, Path.GetFileName(pack) + ".dropflip.json");
                Profiles.Save(profile, location);
                // The mapping check is repeated after reload so that values that survive in memory
                // but not in the saved file are caught.
                var reloaded = Profiles.Load(location);
                foreach (var e in reloaded.Events.Where(e => e.Name is "engine_ext" or "engine_int"))
                    if (Math.Abs(AudioMappings.Map(e, "rpms", 9000f) - expected) > .1) throw new Exception("Mapping lost on reload");
                var handoff = SpatialBridge.Prepare(reloaded, Path.Combine(output, Path.GetFileName(pack)));
                using var exported = System.Text.Json.JsonDocument.Parse(File.ReadAllText(handoff.SpatialProfilePath));
                foreach (var e in reloaded.Events.Where(e => e.Role != SoundRole.SharedDefault))
                {
                    var stem = exported.RootElement.GetProperty("Stems").GetProperty(e.Id.ToString("D"));
                    // Automatic positional stems take a fixed Z of −0.35/3 (about −0.1167). Other
                    // stems divide negative Z by 3 and positive Z by 5, so Z −1.5 gives −0.5 and Z
                    // 2 gives 0.4.
                    var expectedZ = e.Role == SoundRole.AutomaticPositional ? -0.35/3 : e.Z / (e.Z < 0 ? 3.0 : 5.0);
                    // X is expected scaled by 1/10, and Y scaled by 1/10 with its sign flipped.
                    if (Math.Abs(stem.GetProperty("X").GetDouble() - e.X / 10.0) > .00001 || Math.Abs(stem.GetProperty("Y").GetDouble() + e.Y / 10.0) > .00001 || Math.Abs(stem.GetProperty("Z").GetDouble() - expectedZ) > .00001)
                        throw new Exception("Position contract changed " + e.Name);
                    // Only positive level is carried as extra gain: LevelDb −3 exports 0, while 2
                    // exports 2.
                    if (Math.Abs(stem.GetProperty("AdditionalGainDb").GetDouble() - Math.Max(0, e.LevelDb)) > .00001)
                        throw new Exception("Positive gain lost " + e.Name);
                }
                foreach (var bank in reloaded.Events.Select(e => e.Bank).Distinct())
                    if (!exported.RootElement.GetProperty("BankPaths").EnumerateArray().Any(e => e.GetString() == bank)) throw new Exception("Bank dependency omitted");
                // One mapping entry is expected per event that has at least one audio parameter
                // mapping, counted on the original scanned profile.
                if (exported.RootElement.GetProperty("AudioParameterMappings").EnumerateObject().Count() != profile.Events.Count(e => e.AudioParameterMappings.Count > 0))
                    throw new Exception("Mapping lost in handoff");
                var current = new DropFlip.Services.Scanner().Scan(pack, null, CancellationToken.None);
                // The version tag is set on the cached profile before the reuse check, so a fresh
                // scan of the same pack should match it.
                profile.SemanticsProbeVersion = "dropflip.parameter-probe/3";
                if (!ParameterProbe.Reuse(current, profile)) throw new Exception("Matching mapping cache not reusable");
                // Altering one transform entry in the fresh scan's context must make the cached
                // profile non-reusable.
                current.AcContext["extension/AUDIO_PARAMETER_TRANSFORM/ENGINE_EXT_RPMS"] = "changed";
                if (ParameterProbe.Reuse(current, profile)) throw new Exception("Changed mapping did not invalidate cache");
                Console.WriteLine("PASS: " + profile.Name + " scanned, mapped, saved, reloaded, exported; changed transform invalidates cache");
                Console.WriteLine(handoff.SpatialProfilePath);
            }
            return 0;
        }
        catch (Exception error) { Console.Error.WriteLine(error); return 1; }
    }
}
