/*
 * Runs two headless checks through a spatial workspace window. The first plays an engine event on
 * real speaker endpoints from five positions and measures per-route channel levels. The second
 * prepares a live handoff for the loaded car profile. Both create the output directory, open the
 * form without a taskbar entry and do their work in its Shown handler once the window exists. They
 * then write a result file and end the process with Environment.Exit, so the return after
 * Application.Run matters only if the message loop ends some other way.
 */
using System.Drawing;
using CalvaTo.Live;
using CalvaTo.Spatial;
using NAudio.CoreAudioApi;

namespace CalvaTo;

internal static class SpeakerSessionTests
{
    internal static int AuditionOnSpeakers(string source, string output, string spec)
    {
        Directory.CreateDirectory(output);
        var lines = new List<string>();
        int result = 1;
        // The spec is split on ';' into entries, and each entry is split at its first '=' into two
        // parts. For example, "a=b;c=d" yields assignments 0 and 1. An entry with no '=' throws
        // when a[1] is read.
        var assignments = spec.Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Split('=', 2)).Select((a, i) => new SpatialRowAssignment(i, a[0], a[1], 0, 1f)).ToArray();
        var routes = SpatialRoutes.FromRows(assignments);
        using var enumerator = new MMDeviceEnumerator();
        var active = enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active).ToList();
        // devices[i] lines up with routes[i]. Any route whose device is not active throws here,
        // before the window opens.
        var devices = routes.Select(r => active.FirstOrDefault(d => d.ID == r.DeviceId) ?? throw new InvalidOperationException("Device not active: " + r.Label)).ToArray();
        lines.Add("Routes: " + string.Join("; ", routes.Select((r, i) => r.Label + " -> " + devices[i].FriendlyName)));
        using var workspace = new SpatialWorkspaceForm(Color.Yellow, () => { }, carSessionDirectory: Path.Combine(output, "sessions")) { ShowInTaskbar = false };
        workspace.Shown += async (_, _) =>
        {
            try
            {
                await workspace.VerifyDropSurface(source);
                var profile = workspace.LoadedProfile ?? throw new Exception("Car scan did not load a profile");
                using var player = new FmodAuditionPlayer(routes, devices.Cast<MMDevice>().ToArray());
                // Column 0 of sums holds left-channel energy and column 1 holds right-channel
                // energy, with one count per stereo frame. The gate lock keeps the output callback
                // from racing the clearing and reading done in PlacePass.
                double[,] sums = new double[routes.Length, 2]; long[] counts = new long[routes.Length]; object gate = new();
                player.OutputObserved = (route, samples, offset, count) =>
                {
                    lock (gate)
                        for (int index = offset; index + 1 < offset + count; index += 2)
                        {
                            // Samples are taken as interleaved left/right pairs. The loop
                            // condition drops a trailing odd sample.
                            sums[route, 0] += samples[index] * samples[index]; sums[route, 1] += samples[index + 1] * samples[index + 1]; counts[route]++;
                        }
                };
                var engine = profile.Events.First(e => e.Name == "engine_ext");
                // Only game-controlled parameters are set. rpms is held at 4000 and throttle at
                // 0.6, each clamped into the parameter's range, and every other parameter keeps
                // its default.
                var parameters = engine.Parameters.Where(p => p.Type == "GAME_CONTROLLED").ToDictionary(p => p.Name, p => p.Name == "rpms" ? Math.Clamp(4000f, p.Minimum, p.Maximum) : p.Name == "throttle" ? Math.Clamp(0.6f, p.Minimum, p.Maximum) : p.Default);
                player.Play(profile, engine, parameters, new SpatialControlSnapshot(35, 100, 0, 100, 0, 0, 0));
                async Task PlacePass(string place, double x, double y, double z)
                {
                    engine.X = x; engine.Y = y; engine.Z = z; player.Configure(engine);
                    var watch = System.Diagnostics.Stopwatch.StartNew();
                    while (watch.ElapsedMilliseconds < 600) { player.Update(); await Task.Delay(10); }
                    // The first 600 ms lets the new position settle, and clearing the accumulators
                    // here keeps that transition out of the 3400 ms measurement.
                    lock (gate) { Array.Clear(sums); Array.Clear(counts); }
                    watch.Restart();
                    while (watch.ElapsedMilliseconds < 3400) { player.Update(); await Task.Delay(10); }
                    // Each level is a mean square. Math.Max(1, …) avoids dividing by zero when no
                    // frames arrived, which yields 0 and prints "silent".
                    lock (gate) lines.Add($"{DateTime.Now:HH:mm:ss} {place,-22}" + string.Join("  ", routes.Select((r, i) => $"{devices[i].FriendlyName.Split(' ')[0]} {r.Label.Split('-').Last()} L {FormatLevel(sums[i, 0] / Math.Max(1, counts[i]))} R {FormatLevel(sums[i, 1] / Math.Max(1, counts[i]))}")));
                }
                await PlacePass("front-left (raised)", -10, 10, 10);
                await PlacePass("front-right (raised)", 10, 10, 10);
                await PlacePass("rear-left (raised)", -10, -10, 10);
                await PlacePass("rear-right (raised)", 10, -10, 10);
                await PlacePass("low (Lower)", 0, 0, -10);
                lines.Add($"Clipped samples: {player.Clipped}");
                player.Stop();
                result = 0;
            }
            catch (Exception ex) { lines.Add("FAIL: " + ex.Message); result = 1; }
            finally { File.WriteAllLines(Path.Combine(output, "speaker-audition-results.txt"), lines); Environment.Exit(result); }
        };
        System.Windows.Forms.Application.Run(workspace);
        return result;
    }

    internal static int PrepareLive(string source, string output)
    {
        Directory.CreateDirectory(output);
        int result = 1;
        using var workspace = new SpatialWorkspaceForm(Color.Yellow, () => { }, carSessionDirectory: Path.Combine(output, "sessions")) { ShowInTaskbar = false };
        workspace.Shown += async (_, _) =>
        {
            try
            {
                await workspace.VerifyDropSurface(source);
                var profile = workspace.LoadedProfile ?? throw new Exception("Car scan did not load a profile");
                var paths = DropFlip.Services.SpatialBridge.Prepare(profile, Path.Combine(output, "handoff"));
                // The handoff file has two lines: the spatial profile path, then the car id.
                File.WriteAllLines(Path.Combine(output, "handoff.txt"), [paths.SpatialProfilePath, paths.CarId]);
                result = 0;
            }
            catch (Exception ex)
            {
                // On failure the full exception goes to handoff-error.txt, and result stays 1.
                File.WriteAllText(Path.Combine(output, "handoff-error.txt"), ex.ToString());
            }
            finally { Environment.Exit(result); }
        };
        System.Windows.Forms.Application.Run(workspace);
        return result;
    }

    /// <summary>
    /// Converts mean power to decibels, so 0.01 gives -20.0 dBFS. Values at or below 1e-12 (-120
    /// dB) print "silent", which also avoids taking the log of zero.
    /// </summary>
    internal static string FormatLevel(double v) => v <= 1e-12 ? "silent" : $"{10 * Math.Log10(v):F1} dBFS";
}
