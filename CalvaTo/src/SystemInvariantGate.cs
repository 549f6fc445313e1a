/*
 * Runs a fixed series of self-checks for audio ownership, spatial mixing, the control channel and
 * configuration restoration, then returns a process-style exit code. Each Prove method builds its
 * own fixture profile or INI file in the given directory and throws through Require when a
 * condition fails. Run executes the checks in order, so the first failure skips every check after
 * it. The resulting pass/fail report is written to SYSTEM-INVARIANTS.txt in both the success and
 * the failure case.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using CalvaTo.Live;
using CalvaTo.Spatial;

namespace CalvaTo;

internal static class SystemInvariantGate
{
    public static int Run(string directory)
    {
        Directory.CreateDirectory(directory);
        var report = new List<string>();
        try
        {
            // Each PASS line is added only after its check returns. A failure report therefore
            // lists the checks that passed before the failing one, followed by the exception's
            // message and full text.
            ProveNativeBed(directory);
            report.Add("PASS: SIMULATED NATIVE-BED CONTRACT — test model retains its native bed; in-game audibility not measured");
            ProveSpatial();
            report.Add("PASS: SYNTHETIC SPATIAL TRANSFER — mathematical XYZ transfer; authored objects and physical outputs not measured");
            ProveCoexistence(directory);
            report.Add("PASS: SIMULATED COEXISTENCE CONTRACT — test ownership model is disjoint; native FMOD exclusivity unverified");
            ProveHardware();
            report.Add("PASS: OUTPUT-OWNERSHIP PROTOCOL — control lease/calibration contract; physical topology and timing unverified");
            ProveStateRestoration(directory);
            report.Add("PASS: TEST-FILE RESTORATION — fixture configuration restores and external edits win; no live-game proof");
            File.WriteAllLines(Path.Combine(directory, "SYSTEM-INVARIANTS.txt"), report);
            return 0;
        }
        catch (Exception exception)
        {
            report.Add("FAIL: " + exception.Message);
            report.Add(exception.ToString());
            File.WriteAllLines(Path.Combine(directory, "SYSTEM-INVARIANTS.txt"), report);
            return 1;
        }
    }

    private static void ProveNativeBed(string directory)
    {
        string path = Path.Combine(directory, "native-bed.ini");
        File.WriteAllText(path,
            "[LEVELS]\nMASTER=0.65\nENGINE=1\nTYRES=0.8\n[SETTINGS]\nDRIVER_NAME=Front HDMI\n");
        SpatialV5Profile profile = FixtureProfile();
        // Every stem the profile lets run externally is muted first. The native master (0.65 here)
        // must still be active and non-zero.
        foreach (string name in profile.Stems.Keys.Where(profile.AllowsExternalRuntime))
            profile.Stems[name].Muted = true;
        AssettoAudioState state = AssettoAudioCoexistence.Inspect(path);
        AudioOwnershipPlan plan = AudioOwnershipPlan.Create(profile, state);
        Require(state.DefaultBedAvailable && state.Master > 0f, "Assetto native master is not live and non-zero.");
        // The fixture holds nine events: five ExternalSpatial and four others. The native side is
        // therefore expected to own exactly the four non-movable events.
        Require(plan.AssettoOwned.Length == 4 && plan.CoexistenceInvariant,
            "Non-owned events lost Assetto ownership.");
        Require(profile.Stems.Where(x => profile.AllowsExternalRuntime(x.Key)).All(x => x.Value.Muted),
            "Movable mute fixture is incomplete.");
    }

    private static void ProveSpatial()
    {
        SpatialV5Profile profile = FixtureProfile();
        // Sorting makes movables[0] deterministic, so the directional probes below always use the
        // same stem.
        string[] movables = profile.Stems.Keys.Where(profile.AllowsExternalRuntime)
            .OrderBy(x => x).ToArray();
        Require(movables.Length == 5, "The authorized Movable set is not the five-event contract.");
        foreach (string active in movables)
        {
            // Only the active stem is left unmuted, with a case-insensitive name match. A routed
            // signal with Power above 1 then shows that this stem produces output by itself.
            foreach (var stem in profile.Stems)
                stem.Value.Muted = !stem.Key.Equals(active, StringComparison.OrdinalIgnoreCase);
            Require(Power(Probe(profile, active, 0f, 0f, 0f)) > 1f,
                active + " did not independently produce a routed signal.");
            Require(profile.Stems.Count(x => !x.Value.Muted) == 1,
                active + " was not isolated from the other Movables.");
        }

        foreach (var stem in profile.Stems)
            stem.Value.Muted = !stem.Key.Equals(movables[0], StringComparison.OrdinalIgnoreCase);
        // With the probe names, negative y counts as forward and positive y as rear, negative x as
        // left and positive x as right, and z as height. Each direction must put more signal on
        // the matching pair of outputs.
        ChannelMix forward = Probe(profile, movables[0], 0f, -1f, 0f);
        ChannelMix rear = Probe(profile, movables[0], 0f, 1f, 0f);
        ChannelMix left = Probe(profile, movables[0], -1f, 0f, 0f);
        ChannelMix right = Probe(profile, movables[0], 1f, 0f, 0f);
        ChannelMix high = Probe(profile, movables[0], 0f, 0f, 1f);
        ChannelMix low = Probe(profile, movables[0], 0f, 0f, -1f);
        Require(forward.FrontLeft + forward.FrontRight > forward.RearLeft + forward.RearRight,
            "Forward movement is not front-dominant.");
        Require(rear.RearLeft + rear.RearRight > rear.FrontLeft + rear.FrontRight,
            "Rearward movement is not rear-dominant.");
        Require(left.FrontLeft + left.RearLeft > left.FrontRight + left.RearRight,
            "Left movement is not left-dominant.");
        Require(right.FrontRight + right.RearRight > right.FrontLeft + right.RearLeft,
            "Right movement is not right-dominant.");
        // Height is checked only as a change of more than 50 in VerticalCenter between z = 1 and z
        // = -1, not as a direction.
        Require(Math.Abs(high.VerticalCenter - low.VerticalCenter) > 50f,
            "Z movement does not alter vertical/underseat contribution.");
    }

    private static void ProveCoexistence(string directory)
    {
        string path = Path.Combine(directory, "coexistence.ini");
        File.WriteAllText(path, "[LEVELS]\nMASTER=0.5\nENGINE=1\nTYRES=1\n[SETTINGS]\nDRIVER_NAME=Front HDMI\n");
        SpatialV5Profile profile = FixtureProfile();
        AudioOwnershipPlan plan = AudioOwnershipPlan.Create(profile, AssettoAudioCoexistence.Inspect(path));
        // The expected set is every event name in the fixture, with duplicates removed
        // case-insensitively. The two ownership lists must be disjoint, and together they must
        // cover exactly that set.
        string[] expected = profile.EventContracts.Select(x => x.GetProperty("Name").GetString()!).ToArray();
        string[] union = plan.CalvaToOwned.Union(plan.AssettoOwned, StringComparer.OrdinalIgnoreCase).ToArray();
        Require(plan.CoexistenceInvariant, "Ownership paths overlap or the native path is inactive.");
        Require(union.Length == expected.Distinct(StringComparer.OrdinalIgnoreCase).Count(),
            "An event disappeared from both ownership paths.");
        Require(!plan.CalvaToOwned.Intersect(plan.AssettoOwned, StringComparer.OrdinalIgnoreCase).Any(),
            "An event is duplicated across both ownership paths.");
        // Both paths must be live at once: the native master stays above zero while the first
        // spatial-owned event still produces a routed signal.
        Require(AssettoAudioCoexistence.Inspect(path).Master > 0f &&
            Power(Probe(profile, plan.CalvaToOwned[0], 0f, 0f, 0f)) > 1f,
            "The native and Spatial paths cannot remain non-zero simultaneously.");
    }

    private static void ProveHardware()
    {
        // A fresh GUID gives each run its own session-local channel name, so no earlier owner can
        // exist under it.
        string channelName = @"Local\CalvaToSystemInvariant_" + Guid.NewGuid().ToString("N");
        SpatialControlChannel channel = new(channelName);
        Require(!channel.IsActive, "A stale Spatial owner exists before acquisition.");
        using MainForm form = new(null!, true, channel, null);

        SpatialControlSnapshot standalone = new(100, 100, 0, 100, 50, 50, 100);
        SpatialControlSnapshot moved = new(37, 62, -24, 41, 31, 42, 93);
        // While the owner is held, a published snapshot must read back equal, and the form must
        // show the spatial-owned state. Disposing the owner must release ownership and restore the
        // form's standalone state.
        using (SpatialControlOwner owner = channel.Acquire(standalone))
        {
            Require(channel.IsActive, "Spatial ownership was not published.");
            bool published = channel.TryPublish(moved);
            bool received = owner.TryRead(out SpatialControlSnapshot read);
            Require(published && received && read == moved,
                "Core controls did not propagate into the active Spatial session.");
            var owned = form.VerifySpatialOwnershipForTest();
            Require(owned.Active && !owned.Enabled && owned.Button == "SPATIAL AUDIO ACTIVE",
                "Core stereo remained available while Spatial owned the endpoints.");
            SpatialOutputScales scales = read.Scales();
            Require(scales.FrontLeft > 0f && scales.RearLeft > 0f && scales.Underseat > 0f,
                "Live calibration did not reach every output class.");
        }
        Require(!channel.IsActive, "Spatial ownership did not release.");
        var restored = form.VerifySpatialOwnershipForTest();
        Require(restored.Enabled && restored.Button == "START WIRED STEREO",
            "Standalone Core state was not restored.");
    }

    private static void ProveStateRestoration(string directory)
    {
        string path = Path.Combine(directory, "state.ini");
        // The fixture uses CRLF line endings and a muted master (MASTER=0), so any rewrite of the
        // file would break the byte-for-byte comparison.
        byte[] original = Encoding.UTF8.GetBytes(
            "[HEADER]\r\nVERSION=1\r\n[LEVELS]\r\nENGINE=0.73\r\nMASTER=0\r\nTYRES=0.81\r\n[SETTINGS]\r\nDRIVER_NAME=Front HDMI\r\n");
        File.WriteAllBytes(path, original);

        using (AssettoAudioLease lease = AssettoAudioCoexistence.BeginAudibleSession(path))
        {
            Require(!lease.State.DefaultBedAvailable && !lease.State.Changed,
                "Muted master was changed by the session.");
            Require(File.ReadAllBytes(path).SequenceEqual(original),
                "Session changed the user master setting.");
        }
        Require(File.ReadAllBytes(path).SequenceEqual(original),
            "Assetto configuration was not restored byte-for-byte.");
        Require(!File.Exists(path + ".calvato-session.json"), "Session recovery journal was left behind.");

        // The second session edits the master to 0.35 while the lease is held. After release, the
        // file must still read 0.35, meaning the release did not overwrite a newer external value.
        File.WriteAllBytes(path, original);
        using (AssettoAudioCoexistence.BeginAudibleSession(path))
        {
            string moved = File.ReadAllText(path).Replace("MASTER=0", "MASTER=0.35");
            File.WriteAllText(path, moved);
        }
        Require(Math.Abs(AssettoAudioCoexistence.Inspect(path).Master - 0.35f) < 0.001f,
            "A later external master change was overwritten during release.");
    }

    private static ChannelMix Probe(
        SpatialV5Profile profile, string name, float x, float y, float z)
    {
        Require(profile.AllowsExternalRuntime(name), name + " is not authorized for Spatial playback.");
        SpatialV5Stem source = profile.Stems[name];
        Require(!source.Muted, name + " is muted in the independent signal probe.");
        // Stem levels below 60 are raised to 60, so a quiet fixture stem still yields a measurable
        // mix. The fixture uses 100 throughout.
        return SpatialMix.Calculate(x, y, z, Math.Max(source.Level, 60), 100, 0, 100);
    }

    /// <summary>
    /// This is the sum of squares of the four corner outputs and the vertical centre, used only as
    /// an "any signal" test against a threshold of 1.
    /// </summary>
    private static float Power(ChannelMix value) =>
        value.FrontLeft * value.FrontLeft + value.FrontRight * value.FrontRight +
        value.RearLeft * value.RearLeft + value.RearRight * value.RearRight +
        value.VerticalCenter * value.VerticalCenter;

    private static SpatialV5Profile FixtureProfile()
    {
        var profile = new SpatialV5Profile
        {
            DropFlipSchema = "dropflip.spatial-handoff/1",
            EventContracts = JsonSerializer.Deserialize<JsonElement[]>("[{\"Name\":\"engine_ext\",\"Role\":\"MovableSpatial\",\"Playback\":\"ExternalSpatial\"},{\"Name\":\"engine_int\",\"Role\":\"MovableSpatial\",\"Playback\":\"ExternalSpatial\"},{\"Name\":\"transmission\",\"Role\":\"MovableSpatial\",\"Playback\":\"ExternalSpatial\"},{\"Name\":\"turbo\",\"Role\":\"MovableSpatial\",\"Playback\":\"ExternalSpatial\"},{\"Name\":\"wind\",\"Role\":\"MovableSpatial\",\"Playback\":\"ExternalSpatial\"},{\"Name\":\"wheel\",\"Role\":\"AutomaticPositional\",\"Playback\":\"SharedDefault\"},{\"Name\":\"skid_ext\",\"Role\":\"AutomaticPositional\",\"Playback\":\"SharedDefault\"},{\"Name\":\"skid_int\",\"Role\":\"AutomaticPositional\",\"Playback\":\"SharedDefault\"},{\"Name\":\"bodywork\",\"Role\":\"SharedDefault\",\"Playback\":\"SharedDefault\"}]")!
        };
        foreach (JsonElement contract in profile.EventContracts)
        {
            string name = contract.GetProperty("Name").GetString()!;
            // Each event gets a stem keyed by its name, with Level and Vertical set to 100. No
            // stem starts muted.
            profile.Stems[name] = new SpatialV5Stem { EventName = name, Level = 100, Vertical = 100 };
        }
        return profile;
    }

    private static void Require(bool value, string message)
    {
        if (!value) throw new InvalidOperationException(message);
    }
}
