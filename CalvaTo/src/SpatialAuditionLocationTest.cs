/*
 * Runs a scripted check of how the audition player spreads a sound across five Location speaker
 * routes, then ends the process with 0 on success or 1 on failure. It opens the spatial workspace
 * form and, when the form is shown, loads a car through VerifyDropSurface. It then plays the
 * engine_ext event and moves it to four positions. At each position it sums the routed PCM energy
 * per route, logs each route's level in dBFS, and checks which speaker is loudest. Each check that
 * passes and any failure message go into a results file in the output folder.
 */
using DropFlip.Domain;
using CalvaTo.Live;
using CalvaTo.Spatial;
using System.Diagnostics;

namespace CalvaTo;

internal static class SpatialAuditionLocationTest
{
    internal static int Run(string source, string output)
    {
        Directory.CreateDirectory(output);
        var lines = new List<string>();
        int result = 1;
        // The form runs on a message loop so that the asynchronous Start handler can await delays
        // without blocking.
        using var form = new SpatialWorkspaceForm(Color.Yellow, () => { }, null, null, null, null, null, Path.Combine(output, "sessions")) { ShowInTaskbar = false };
        void Require(bool ok, string name)
        {
            // The first failed check throws, and its name becomes the FAIL line.
            if (!ok) throw new Exception(name);
            lines.Add("PASS: " + name);
        }

        async void Start(object? _, EventArgs? __)
        {
            try
            {
                await form.VerifyDropSurface(source);
                var profile = form.LoadedProfile ?? throw new Exception("Car scan did not load a profile");
                lines.Add($"Car: {Path.GetFileName(source)}; events {profile.Events.Count}; movable {profile.Events.Count(e => e.Resolved && e.Role == SoundRole.MovableSpatial)}");
                // Route index order is FrontLeft 0, FrontRight 1, RearLeft 2, Lower 3, RearRight
                // 4; the labels and the checks below depend on it.
                var routes = SpatialRoutes.FromRows([new SpatialRowAssignment(0, "FrontLeft", "fl"), new SpatialRowAssignment(1, "FrontRight", "fr"), new SpatialRowAssignment(2, "RearLeft", "rl"), new SpatialRowAssignment(3, "Lower", "low"), new SpatialRowAssignment(4, "RearRight", "rr")]);
                string[] labels = ["Front Left", "Front Right", "Rear Left", "Lower", "Rear Right"];
                using var player = new FmodAuditionPlayer(routes, []);
                Require(player.RouteCount == 5 && new FmodAuditionPlayer([]).RouteCount == 4, "audition player uses five Location routes; the legacy player keeps four");
                var energy = new double[5];
                long frames = 0;
                var gate = new object();
                // The lock keeps the callback's accumulation apart from Measure's reset and
                // readout. Each route block holds two samples per frame, so Length / 2 counts
                // frames.
                player.RoutedPcm = (blocks, _) =>
                {
                    lock (gate)
                    {
                        for (int c = 0; c < blocks.Length; c++) foreach (float sample in blocks[c]) energy[c] += sample * sample;
                        frames += blocks[0].Length / 2;
                    }
                };
                var engine = profile.Events.First(e => e.Name == "engine_ext");
                // rpms and throttle are clamped into each parameter's own range; other
                // game-controlled parameters keep their defaults.
                var controls = engine.Parameters.Where(p => p.Type == "GAME_CONTROLLED").ToDictionary(p => p.Name, p =>
                    p.Name == "rpms" ? Math.Clamp(4500f, p.Minimum, p.Maximum) :
                    p.Name == "throttle" ? Math.Clamp(0.8f, p.Minimum, p.Maximum) : p.Default);
                var snapshot = new SpatialControlSnapshot(100, 100, 0, 100, 0, 0, 0);
                player.Play(profile, engine, controls, snapshot);

                async Task<double[]> Measure(double x, double y, double z, string place)
                {
                    engine.X = x; engine.Y = y; engine.Z = z;
                    player.Configure(engine);
                    var watch = Stopwatch.StartNew();
                    // The first 250 ms lets the new position settle; the energy gathered then is
                    // thrown away.
                    while (watch.ElapsedMilliseconds < 250) { player.Update(); await Task.Delay(10); }
                    lock (gate) { Array.Clear(energy); frames = 0; }
                    watch.Restart();
                    while (watch.ElapsedMilliseconds < 700) { player.Update(); await Task.Delay(10); }
                    double[] rms;
                    // RMS over frames * 2 samples, with a minimum of one to avoid dividing by
                    // zero; the log below floors the level at 1e-9, about -180 dBFS.
                    lock (gate) rms = energy.Select(e => Math.Sqrt(e / Math.Max(1L, frames * 2))).ToArray();
                    lines.Add("engine_ext at " + place + ": " + string.Join("  ", labels.Select((l, i) => $"{l} {20 * Math.Log10(Math.Max(rms[i], 1e-9)):F1} dBFS")));
                    return rms;
                }
                var frontLeft = await Measure(-10, 10, 0, "front-left, Z=0");
                // At Z=0 the Front Right, Rear Left and Rear Right routes must be exactly silent,
                // and Front Left must be within 1 dB of Lower.
                Require(frontLeft[1] == 0 && frontLeft[2] == 0 && frontLeft[4] == 0 && frontLeft[0] > 0 && Math.Abs(20 * Math.Log10(frontLeft[0] / frontLeft[3])) < 1, "front-left at Z=0: only Front Left and Lower play, equal level (panner design, same as V5)");
                frontLeft = await Measure(-10, 10, 10, "front-left, raised");
                Require(frontLeft[0] > 0 && frontLeft.Select((v, i) => i == 0 || v < frontLeft[0]).All(x => x), "raised front-left sound is loudest on the Front Left speaker");
                var rearRight = await Measure(10, -10, 10, "rear-right, raised");
                Require(rearRight[4] > 0 && rearRight.Select((v, i) => i == 4 || v < rearRight[4]).All(x => x), "raised rear-right sound is loudest on the Rear Right speaker");
                var low = await Measure(0, 0, -10, "below (Lower)");
                Require(low[3] > 0 && low.Select((v, i) => i == 3 || v < low[3]).All(x => x), "sound placed low is loudest on the Lower speaker");
                Require(player.Clipped == 0, "no clipped samples");
                player.Stop();
                result = 0;
            }
            catch (Exception ex)
            {
                lines.Add("FAIL: " + ex.Message);
                result = 1;
            }
            finally
            {
                File.WriteAllLines(Path.Combine(output, "spatial-audition-location-results.txt"), lines);
                // Exit is in the finally block, so the process ends with the result code whether
                // the checks passed or threw.
                Environment.Exit(result);
            }
        }

        form.Shown += Start;
        Application.Run(form);
        return result;
    }
}
