/*
 * Plays audio profile events through real output endpoints, checks the resulting PCM and returns 0
 * for a pass or 1 for a failure. Each step is logged as one JSON line, and a summary is written at
 * the end. Calibration and four device IDs come from the published settings.json. Spatial events
 * are played through a group player for the requested number of cycles, and then each resolved
 * event is played through its own player. A Signal tally per output route decides which stages
 * throw. The finally block fails the run if the audio.ini or settings.json bytes changed during
 * it.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using DropFlip.Domain;
using DropFlip.Services;
using NAudio.CoreAudioApi;
using CalvaTo.Live;

namespace CalvaTo;

internal static class AuditionAcceptance {
    internal static int Run(string profilePath, string directory, int cycles, bool includeShared = true) {
        Directory.CreateDirectory(directory);
        // AutoFlush puts each transition on disk as soon as it is written, so the trace still
        // shows the last state reached when a later step throws.
        using var trace = new StreamWriter(Path.Combine(directory, "transitions.jsonl")) { AutoFlush = true };
        void State(string state, object? detail = null) => trace.WriteLine(JsonSerializer.Serialize(new { utc = DateTime.UtcNow, state, detail }));
        var results = new List<object>();
        int exit = 0;
        // Steps through an RPM ladder and, during each stage, pushes parameters and calls update
        // about every 10 ms. After each stage it logs and checks that stage's frame and
        // nonzero-sample deltas. Throttle toggles every 30 ms: at 45 ms, 45/30 is 1 and odd,
        // giving 0; at 70 ms, 70/30 is 2, giving 1.
        void Exercise(string label, Action<float, float> parameters, Action update, Func<long> frames, Func<bool> playing, Signal[] signals, Func<float?>? readback = null) {
            // The ladder ends back at 800, so the last stage tests recovery to idle after the high
            // stages.
            foreach (float rpm in new[] { 800f, 2000f, 4000f, 6000f, 8000f, 12000f, 20000f, 800f }) {
                State("ParametersApplied", new { label, rpm });
                long framesBefore = frames();
                // Nonzero counts are summed over all four routes so that a stage's contribution
                // can be found by comparing against this total afterwards.
                long nonzeroBefore = signals.Sum(s => s.Nonzero);
                var stage = Stopwatch.StartNew();
                // The 20000 and 800 stages are held for 1500 ms and every other stage for 350 ms,
                // giving the limit and idle cases longer to show or lose output.
                while (stage.ElapsedMilliseconds < (rpm == 20000 || rpm == 800 ? 1500 : 350)) {
                    parameters(rpm, stage.ElapsedMilliseconds / 30 % 2 == 0 ? 1 : 0);
                    update();
                    Thread.Sleep(10);
                }
                State("StageObserved", new { label, rpm, readback = readback?.Invoke(), frames = frames() - framesBefore, playing = playing(), signals = signals.Select(s => s.Report()) });
                if (frames() == framesBefore) throw new Exception($"{label} produced no PCM callbacks at RPM {rpm}");
                if (signals.Any(s => !s.Valid)) throw new Exception($"{label} produced nonfinite or out-of-range PCM");
                // Only the two engine labels must keep adding nonzero samples at 20000 RPM, and a
                // single route adding any is enough.
                if (rpm == 20000 && label is ("engine_ext" or "engine_int") && signals.Sum(s => s.Nonzero) == nonzeroBefore)
                    throw new Exception($"{label} went silent above the rev limit; group PCM is not evidence that this engine voice stayed audible");
                // This applies to both 800 stages, but the first only triggers if output had
                // already arrived before Exercise began. It marks the run failed without throwing,
                // so the remaining sounds are still auditioned.
                if (rpm == 800 && nonzeroBefore > 0 && signals.Sum(s => s.Nonzero) == nonzeroBefore) {
                    exit = 1;
                    State("RecoveryFailed", $"{label} failed to recover nonzero PCM after high RPM returned to idle");
                }
            }
        }
        // Starts empty so the finally block disposes nothing if the run fails before enumeration.
        MMDevice[] endpoints = Array.Empty<MMDevice>();
        string audioConfig = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "Assetto Corsa", "cfg", "audio.ini");
        // These byte snapshots are taken outside the try, so a missing file escapes Run instead of
        // being logged as FAIL.
        byte[] audioBefore = File.ReadAllBytes(audioConfig);
        string publishedSettings = Path.Combine(AppContext.BaseDirectory, "CandidateState", "settings.json");
        byte[] publishedBefore = File.ReadAllBytes(publishedSettings);
        try {
            State("Launch", new { profilePath, cycles });
            var profile = Profiles.Load(profilePath);
            State("ProfileLoaded", new { profile.Source, profile.Events.Count });
            using var enumerator = new MMDeviceEnumerator();
            using var settings = JsonDocument.Parse(publishedBefore);
            // GetProperty throws on a missing key, which the outer catch turns into a FAIL entry.
            int Saved(string name) => settings.RootElement.GetProperty(name).GetInt32();
            var savedSnapshot = new SpatialControlSnapshot(
                Saved("MasterLevel"),
                Saved("RearLevel"),
                Saved("RearBalance"),
                Saved("VerticalLevel"),
                Saved("LeftDelay"),
                Saved("RightDelay"),
                Saved("VerticalDelay"));
            // The normalized snapshot, not the raw saved values, is logged and handed to every
            // player.
            SpatialControlSnapshot snapshot = savedSnapshot.Normalize();
            State("SavedCalibration", snapshot);
            // The order of these four IDs fixes the endpoint order. The r argument of
            // OutputObserved indexes four-element Signal arrays, so it must stay below 4.
            endpoints = new[] { "SourceDeviceId", "LeftDeviceId", "RightDeviceId", "UnderseatDeviceId" }
                .Select(n => enumerator.GetDevice(settings.RootElement.GetProperty(n).GetString())).ToArray();
            State("EndpointsEnumerated", endpoints.Select(d => new { d.ID, d.FriendlyName, state = d.State.ToString() }));
            // The handle counts are only logged for comparison; no threshold is enforced.
            int firstHandleCount = Process.GetCurrentProcess().HandleCount;
            for (int cycle = 0; cycle < cycles; cycle++) {
                using var group = new GroupAuditionPlayer(endpoints);
                var signal = Enumerable.Range(0, 4).Select(_ => new Signal()).ToArray();
                try {
                    // Signal locks internally, so this callback and the checks below can touch it
                    // from different threads.
                    group.OutputObserved = (r, b, o, c) => signal[r].Add(b, o, c);
                    State("AuditionStart", new { cycle, surface = "group" });
                    // Playback starts at idle, with 800 RPM and throttle 0.
                    group.Play(profile, sound => Parameters(sound, 800, 0), snapshot);
                    State("WasapiOpened", new { cycle, group.Started, failures = group.Failures });
                    if (group.Failures.Count > 0) throw new Exception(string.Join(";", group.Failures));
                    // In group mode, only MovableSpatial events receive parameter updates.
                    Exercise("group", (rpm, t) => { foreach (var sound in profile.Events.Where(s => s.Role == SoundRole.MovableSpatial)) foreach (var kv in Parameters(sound, rpm, t)) group.Parameter(sound.Id, kv.Key, kv.Value); },
                        group.Update, () => group.Frames, () => group.IsPlaying, signal);
                    State("GroupSourceDiagnostics", group.SourceDiagnostics());
                    group.Stop();
                    State("ResourcesReleased", new { cycle, group.Started, group.IsPlaying });
                    // After Stop, every one of the four routes must have seen at least one sample
                    // and at least one nonzero sample.
                    if (signal.Any(s => s.Samples == 0 || s.Nonzero == 0)) throw new Exception("An actual WASAPI output never consumed nonzero PCM");
                    results.Add(new { cycle, surface = "group", signals = signal.Select(s => s.Report()).ToArray() });
                } finally {
                    // The hashes are disposed even when a check has thrown.
                    foreach (var s in signal) s.Dispose();
                }
            }
            // Only resolved events are auditioned individually, and SharedDefault events are
            // skipped when includeShared is false.
            foreach (var sound in profile.Events.Where(s => s.Resolved
                    && (includeShared || s.Role != SoundRole.SharedDefault))) {
                using var player = new FmodAuditionPlayer(endpoints);
                var signal = Enumerable.Range(0, 4).Select(_ => new Signal()).ToArray();
                try {
                    var values = Parameters(sound, 800, 0);
                    // One-shots get every game-controlled parameter at its maximum instead of the
                    // idle values.
                    if (sound.OneShot == true)
                        foreach (var p in sound.Parameters.Where(p => p.Type == "GAME_CONTROLLED")) values[p.Name] = p.Maximum;
                    player.OutputObserved = (r, b, o, c) => signal[r].Add(b, o, c);
                    State("IndividualStart", new { sound.Name, sound.Role, sound.OneShot, values });
                    player.Play(profile, sound, values, snapshot);
                    var waited = Stopwatch.StartNew();
                    // A 250 ms warm-up of updates runs before player.State is inspected.
                    while (waited.ElapsedMilliseconds < 250) {
                        player.Update();
                        Thread.Sleep(10);
                    }
                    // This combination is recorded as a native-only observation rather than a
                    // failure. Because continue is used, the finally block still disposes the
                    // tallies.
                    if (player.State == "UNSUPPORTED MULTICHANNEL EVENT" && sound.Role == SoundRole.SharedDefault) {
                        State("NativeOnlyUnsupportedAudition", new {
                            sound.Name,
                            player.State,
                            limitation = "Shared/Default remains native; external multichannel audition is unsupported",
                            proof = "not measured by this audition harness"
                        });
                        results.Add(new { surface = "native-only", sound.Name, classification = "unsupported multichannel", proof = "requires native-path evidence" });
                        player.Stop();
                        continue;
                    }
                    if (sound.OneShot == true) {
                        var waitOneShot = Stopwatch.StartNew();
                        // The wait is the authored length plus 250, clamped to 750–4000 ms. A null
                        // length gives 750, 3000 gives 3250, and 5000 is capped at 4000.
                        while (waitOneShot.ElapsedMilliseconds < Math.Clamp((sound.AuthoredLengthMs ?? 500) + 250, 750, 4000)) {
                            player.Update();
                            Thread.Sleep(10);
                        }
                        State("OneShotObserved", new { sound.Name, player.State, player.Frames, signals = signal.Select(s => s.Report()) });
                        // One-shots pass if any route carried nonzero output; no route needs it
                        // individually.
                        if (signal.Sum(s => s.Nonzero) == 0) throw new Exception($"{sound.Name} authored one-shot produced no actual output PCM");
                    } else {
                        Exercise(sound.Name, (rpm, t) => { foreach (var kv in Parameters(sound, rpm, t)) player.Parameter(kv.Key, kv.Value); }, player.Update,
                            () => player.Frames, () => player.IsPlaying, signal, () => player.ParameterReadback("rpms"));
                    }
                    // This check runs after both the one-shot and looping paths, combining the
                    // player's own counters with every route's validity.
                    if (player.SourceNonfinite != 0 || player.Clipped != 0 || signal.Any(s => !s.Valid))
                        throw new Exception($"{sound.Name} produced invalid/clipped PCM");
                    results.Add(new { surface = "individual", sound.Name, frames = player.Frames, peak = player.Peak, clipped = player.Clipped,
                        sourceNonfinite = player.SourceNonfinite, sourcePeak = player.SourcePeak, appliedRpm = player.ParameterReadback("rpms"),
                        signals = signal.Select(s => s.Report()).ToArray() });
                    player.Stop();
                    State("IndividualReleased", sound.Name);
                } finally {
                    foreach (var s in signal) s.Dispose();
                }
            }
            // A collection and a finalizer pass run first, so handles held only by unreachable
            // objects are released before the second count.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            State("HandleComparison", new { firstHandleCount, endHandleCount = Process.GetCurrentProcess().HandleCount });
        } catch (Exception e) {
            exit = 1;
            State("FAIL", e.ToString());
        } finally {
            foreach (var device in endpoints) device.Dispose();
            bool audioUnchanged = audioBefore.SequenceEqual(File.ReadAllBytes(audioConfig));
            bool settingsUnchanged = publishedBefore.SequenceEqual(File.ReadAllBytes(publishedSettings));
            // A changed configuration file fails the run even when every audio check passed.
            if (!audioUnchanged || !settingsUnchanged) exit = 1;
            State("ConfigurationSentinel", new { audioUnchanged, settingsUnchanged });
            // The summary is written in finally, so it exists on both pass and fail. It holds only
            // the observations appended before any throw.
            File.WriteAllText(Path.Combine(directory, "results.json"),
                JsonSerializer.Serialize(new { exit, scope = includeShared ? "All resolved external audition diagnostics" : "Spatial-owned audition only; Shared/Default remains native and is verified separately", status = exit == 0 ? "AUTOMATED PASS" : "FAILED", observations = results },
                new JsonSerializerOptions { WriteIndented = true }));
        }
        return exit;
    }

    /// <summary>
    /// Accumulates one output route's PCM: sample counts, nonzero, nonfinite and clipped counts,
    /// peak, sum of squares, last callback tick and a running SHA-256 of the raw float bytes.
    /// </summary>
    private sealed class Signal : IDisposable {
        private readonly object gate = new();
        /// <summary>
        /// GetCurrentHash in Report does not reset this hash, so each report covers every sample
        /// received so far.
        /// </summary>
        private readonly IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        private long samples, nonzero, invalid, clipped, callbacks;
        private double squares, peak;
        private long last;
        public void Add(float[] data, int offset, int count) {
            lock (gate) {
                callbacks++;
                last = Environment.TickCount64;
                hash.AppendData(System.Runtime.InteropServices.MemoryMarshal.AsBytes(data.AsSpan(offset, count)));
                for (int i = offset; i < offset + count; i++) {
                    float sample = data[i];
                    samples++;
                    if (!float.IsFinite(sample)) invalid++;
                    else {
                        double magnitude = Math.Abs(sample);
                        peak = Math.Max(peak, magnitude);
                        squares += sample * sample;
                        // The thresholds are strict, so a sample of exactly 1.0 counts as nonzero
                        // but not as clipped, while 1.0001 counts as clipped.
                        if (magnitude > 0.00001) nonzero++;
                        if (magnitude > 1.00001) clipped++;
                    }
                }
            }
        }
        public object Report() {
            // Math.Max(1, samples) yields an RMS of 0 instead of dividing by zero when nothing
            // arrived.
            lock (gate) return new { samples, nonzero, invalid, clipped, callbacks, peak, rms = Math.Sqrt(squares / Math.Max(1, samples)), msSinceLast = Environment.TickCount64 - last, sha256 = Convert.ToHexString(hash.GetCurrentHash()) };
        }
        public long Samples { get { lock (gate) return samples; } }
        public long Nonzero { get { lock (gate) return nonzero; } }
        /// <summary>
        /// Once any nonfinite or clipped sample arrives, Valid stays false for this tally's
        /// lifetime.
        /// </summary>
        public bool Valid { get { lock (gate) return invalid == 0 && clipped == 0; } }
        public void Dispose() { hash.Dispose(); }
    }
    /// <summary>
    /// Maps test RPM and throttle onto an event's game-controlled parameters. rpms takes rpm,
    /// throttle takes throttle, speed and drivetrain_speed take rpm/100 (4000 becomes 40), and any
    /// other parameter takes its midpoint (0..10 becomes 5). Each value is clamped to its range.
    /// ToDictionary throws on a duplicate parameter name.
    /// </summary>
    internal static Dictionary<string, float> Parameters(DropFlip.Domain.SoundEvent sound, float rpm, float throttle)
        => sound.Parameters.Where(p => p.Type == "GAME_CONTROLLED").ToDictionary(p => p.Name, p => Math.Clamp(
            p.Name == "rpms" ? rpm : p.Name == "throttle" ? throttle : p.Name is "speed" or "drivetrain_speed" ? rpm / 100 : p.Minimum + (p.Maximum - p.Minimum) * .5f, p.Minimum, p.Maximum));
}
