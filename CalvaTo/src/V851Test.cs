/*
 * Runs self-checks against the settings window, the source-delay tap, the speaker keep-awake
 * signal and the Terms window, and writes one PASS, FAIL or SKIP line per check to a text report.
 * Run first sends settings storage to a fresh state folder and swaps the diagnostic player's
 * output factory for one that plays nothing. A finally block undoes both, whatever a check throws.
 * Private form members are reached by reflection through F and Call, so renaming those fields or
 * methods breaks the checks at run time rather than at compile time. The small IWavePlayer and
 * IEndpointVolume classes at the end let checks cause failed starts, late stop notices and dead
 * volume links on demand.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace CalvaTo;

/// <summary>Self-checks of the 8.5.1 changes.</summary>
internal static class V851Test
{
    /// <summary>
    /// Reads a non-public instance field by name through reflection and casts it to T. A wrong name
    /// ends in a NullReferenceException and a wrong T in an InvalidCastException. Private fields
    /// declared only on a base class are not found, because GetField does not return a base type's
    /// private members.
    /// </summary>
    private static T F<T>(object o, string name)
    {
        // A field holding null comes back as null for a reference T, which is why callers such as
        // the diagnosticPlayer read still check the result for null.
        return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;
    }

    /// <summary>
    /// Invokes a public or non-public instance method by name with the given arguments. An
    /// exception thrown inside the method arrives wrapped in TargetInvocationException. GetMethod
    /// throws AmbiguousMatchException if the name is overloaded.
    /// </summary>
    private static object Call(object o, string name, params object[] args)
    {
        // For void methods Invoke returns null. The trailing ! only silences the nullable warning,
        // and callers that invoke such methods ignore the value.
        return o.GetType().GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(o, args)!;
    }

    /// <summary>
    /// Returns 0 when no check failed and 1 otherwise. Skipped checks are not failures, so a PC
    /// without audio devices can still return 0.
    /// </summary>
    internal static int Run(string outDir)
    {
        Directory.CreateDirectory(outDir);
        // The report lines and the three counters are captured by the local Assert and Skip
        // functions, so every check below updates the same totals.
        var lines = new List<string>();
        var pass = 0;
        var fail = 0;
        var skip = 0;
        // Records one result. The detail text is added in brackets only when it is non-empty, so
        // Assert("x", false, "3 of 480") writes "FAIL x (3 of 480)" and Assert("x", true) writes
        // "PASS x".
        void Assert(string name, bool ok, string detail = "")
        {
            lines.Add((ok ? "PASS " : "FAIL ") + name + (detail.Length > 0 ? " (" + detail + ")" : ""));
            if (ok) pass++; else fail++;
        }

        void Skip(string name, string why)
        {
            lines.Add("SKIP " + name + " (" + why + ")");
            skip++;
        }

        // Each run starts from an empty state folder, so a settings file saved by an earlier run
        // cannot turn the first-run check below into a saved-settings case.
        var stateDir = Path.Combine(outDir, "state");
        if (Directory.Exists(stateDir)) Directory.Delete(stateDir, true);
        Directory.CreateDirectory(stateDir);
        // Every MainForm created after this point reads and writes its settings in this folder,
        // until the finally block clears the override.
        SettingsStore.DirectoryOverride = stateDir;
        // Diagnostic playback goes to an output that only tracks its PlaybackState, so the tone
        // check plays no sound.
        OutputDiagnosticPlayer.OutputFactory = (_, _) => new StandInOutput();

        // Devices first: several checks below depend on what this PC has.
        var devices = new List<MMDevice>();
        // Stays null when Windows reports no default render endpoint, because the lookup's
        // exception is swallowed. Later checks then fall back to the first active device.
        string? defaultId = null;
        using (var e = new MMDeviceEnumerator())
        {
            // Only active render endpoints are counted, and several checks are skipped when this
            // list is too short.
            devices = e.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active).ToList();
            try { defaultId = e.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia).ID; } catch { }
        }

        // The finally block at the end restores the two static overrides even when a check throws
        // past its own Assert.
        try
        {
            // A SYSTEM MASTER volume link that dies must not stop the TONE from sounding.
            if (devices.Count == 0) Skip("TONE starts after the source's volume link died", "no output devices on this PC");
            else
            {
                // Each check builds its own hidden settings window from the shared state folder,
                // loads the device lists and then reaches into private fields.
                var settings = new MainForm(null);
                settings.ShowInTaskbar = false;
                using (settings)
                {
                    Call(settings, "RefreshDevices");
                    settings.EnableSystemMaster();
                    // A working volume link is bound first and only then marked dead, so every
                    // later read or write of it throws COMException.
                    var volume = new DeadVolume();
                    settings.SystemMasterForTest.Bind(volume);
                    volume.Dead = true;

                    // 8.5.0: the error was swallowed by the page's error bridge and the tone never sounded.
                    Exception? thrown = null;
                    // Call wraps the exception, so InnerException is kept to report the real
                    // failure type and message in the detail.
                    try { Call(settings, "ToggleDiagnostic", DiagnosticMode.Tone); } catch (TargetInvocationException t) { thrown = t.InnerException; }
                    var player = F<OutputDiagnosticPlayer>(settings, "diagnosticPlayer");
                    Assert("TONE starts after the source's volume link died (8.5.0: threw, the page bridge swallowed it, nothing played)", thrown == null && player?.Mode == DiagnosticMode.Tone,
                        thrown != null ? thrown.GetType().Name + ": " + thrown.Message : player == null ? "no tone player" : "");
                    // Stopped before the slider check so that the diagnostic player is not left
                    // running while the window is disposed.
                    Call(settings, "StopDiagnostics");

                    // And unrelated controls on the tab are not poisoned by the dead device.
                    var master = F<TrackBar>(settings, "masterVolumeSlider");
                    thrown = null;
                    // Flips between 40 and 41 so the assignment is always a real change. For
                    // example, a knob at 40 is set to 41, and any other value is set to 40.
                    try { master.Value = master.Value == 40 ? 41 : 40; } catch (Exception ex) { thrown = ex; }
                    Assert("the Master knob can be turned while the link is dead (no error)", thrown == null, thrown?.Message ?? "");

                    // Release the handle before the settings window is disposed.
                    settings.SystemMasterForTest.Bind((IEndpointVolume?)null);
                }
            }

            // 8.5.0: a calibration whose Source device has gone left the Source empty. It now falls
            // back to the Windows default output instead.
            if (devices.Count == 0) Skip("Source stays filled when the calibration's Source device is missing", "no output devices on this PC");
            else
            {
                // The calibration file is written into outDir, beside the report, not into the
                // state folder.
                var mismatch = Path.Combine(outDir, "missing-source.calvato.json");
                var writer = new MainForm(null);
                writer.ShowInTaskbar = false;
                // RememberCalibrationForTest is set before WriteCalibration on the writer and
                // again on the reader before RestoreLastCalibration.
                writer.RememberCalibrationForTest = true;
                using (writer)
                {
                    Call(writer, "RefreshDevices");
                    Call(writer, "WriteCalibration", mismatch);
                }

                // The written file is edited as JSON so that only SourceDeviceId changes and every
                // other saved value stays as written.
                var obj = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(mismatch))!.AsObject();
                // The replacement is a fixed id that the check expects no active device to have.
                obj["SourceDeviceId"] = "{0.0.0.00000000}.{deadbeef-0000-4000-8000-000000000851}";
                File.WriteAllText(mismatch, obj.ToJsonString());

                var reader = new MainForm(null);
                reader.ShowInTaskbar = false;
                reader.RememberCalibrationForTest = true;
                using (reader)
                {
                    Call(reader, "RefreshDevices");
                    // RestoreLastCalibration reports whether the file was loaded. The first
                    // Assert's detail tells a load failure apart from an empty Source.
                    var restored = reader.RestoreLastCalibration();
                    var sourceNow = F<ComboBox>(reader, "sourceBox").SelectedItem as AudioEndpoint;
                    // The expected fallback is the Windows default output, or the first active
                    // device when the default could not be read above.
                    var expected = defaultId ?? devices[0].ID;
                    Assert("Source stays filled when the calibration's Source device is missing (8.5.0: empty)",
                        restored && sourceNow != null, restored ? (sourceNow == null ? "Source empty" : "") : "calibration not loaded");
                    Assert("...with the Windows default output", sourceNow?.Device.ID == expected, sourceNow?.Device.FriendlyName ?? "none");
                }
            }

            // A saved rear speaker that is missing shows NONE rather than a guessed device.
            if (devices.Count == 0) Skip("a missing saved rear speaker shows NONE", "no output devices on this PC");
            else
            {
                // The saved rear ids are fixed ids that the check expects no device to have. The
                // form built next loads them from the state folder.
                SettingsStore.SaveTo(Path.Combine(stateDir, "settings.json"), new UserSettings
                {
                    LeftDeviceId = "{0.0.0.00000000}.{deadbeef-0000-4000-8000-00000000000a}",
                    RightDeviceId = "{0.0.0.00000000}.{deadbeef-0000-4000-8000-00000000000b}"
                });
                var form = new MainForm(null);
                form.ShowInTaskbar = false;
                using (form)
                {
                    Call(form, "RefreshDevices");
                    var left = F<ComboBox>(form, "leftBox").SelectedItem;
                    var right = F<ComboBox>(form, "rightBox").SelectedItem;
                    // "is not AudioEndpoint" accepts both an empty selection and any non-device
                    // item such as a NONE entry, but rejects any real device.
                    Assert("a missing saved Rear Left / Rear Right shows NONE, never a guessed speaker",
                        left is not AudioEndpoint && right is not AudioEndpoint, $"left {left}, right {right}");
                }
            }

            // 8.5.0: the tap must not start by replaying audio written before it.
            using (var source = new FakeSourceDelayTapWriter($"Local\\CalvaTo851Tap{Environment.ProcessId}", 48_000, 2))
            using (var capture = new SourceDelayTapCapture(source.Name))
            {
                // Left-channel sample values serve as frame markers. Values from 1 up to
                // backlogEnd count as backlog, values at or above it count as fresh, and zero
                // padding falls in neither. backlogEnd is WriteRamp's return value plus the 3840
                // frames written, which is 80 ms at 48 kHz.
                var backlogEnd = source.WriteRamp(3840) + 3840;
                var got = new List<float>();
                var gate = new object();
                capture.DataAvailable += (_, e) =>
                {
                    // The buffer holds 32-bit floats, 4 bytes each, interleaved as stereo. Taking
                    // every second float keeps only the left-channel markers.
                    var floats = new float[e.BytesRecorded / 4];
                    Buffer.BlockCopy(e.Buffer, 0, floats, 0, e.BytesRecorded);
                    // The handler and the counting after StopRecording both touch got, so both
                    // take the gate lock.
                    lock (gate) for (var i = 0; i < floats.Length; i += 2) got.Add(floats[i]);
                };
                capture.StartRecording();
                // The 20 ms pause lets the capture start before fresh audio is written. The 480
                // fresh frames are 10 ms at 48 kHz, and the 40 ms pause gives them time to be
                // delivered before the stop.
                Thread.Sleep(20);
                source.WriteRamp(480);
                Thread.Sleep(40);
                capture.StopRecording();
                int backlog, fresh;
                lock (gate)
                {
                    // The detail converts frames to milliseconds by dividing by 48 frames per ms.
                    backlog = got.Count(v => v >= 1 && v < backlogEnd);
                    fresh = got.Count(v => v >= backlogEnd);
                }
                Assert("tap: audio written before recording started never reaches the rears (8.5.0: up to 100 ms of it did)",
                    backlog == 0, $"{backlog / 48.0:0.0} ms of backlog delivered");
                // Requires exactly 480 fresh frames. A lost or duplicated block fails this check.
                Assert("...and audio written after it is delivered", fresh == 480, $"{fresh} of 480 frames");
            }

            // And once the Source is idle the capture is kept awake with zeros.
            using (var source = new FakeSourceDelayTapWriter($"Local\\CalvaTo851Idle{Environment.ProcessId}", 48_000, 2))
            using (var tap = SourceDelayTap.TryOpen(source.Name)!)
            {
                // Time is simulated with Stopwatch ticks passed to Alive and Poll, so the loop
                // runs without waiting in real time.
                var freq = Stopwatch.Frequency;
                var t0 = Stopwatch.GetTimestamp();
                // The source is marked alive at every simulated step, which keeps the tap treating
                // it as present but silent.
                source.Alive(t0);
                var reader = new SourceDelayTapReader(tap, t0);
                var maxBlock = 0;
                long total = 0;
                // 150 polls, 2 ms apart, covering 300 ms of simulated time.
                for (var ms = 2L; ms <= 300; ms += 2)
                {
                    // Milliseconds to ticks. Multiplying before dividing keeps the sub-millisecond
                    // part of the tick rate.
                    var at = t0 + ms * freq / 1000;
                    source.Alive(at);
                    // Poll returns null when it has nothing to give. Each stereo float frame is 8
                    // bytes, so Length / 8 is a frame count.
                    if (reader.Poll(at) is { } z) { maxBlock = Math.Max(maxBlock, z.Length / 8); total += z.Length / 8; }
                }

                // 480 frames is 10 ms at 48 kHz.
                Assert("idle zeros come in pieces of at most 10 ms (8.5.0: one block per 40 ms+ gap)",
                    maxBlock <= 480, $"largest {maxBlock / 48.0:0.0} ms");
                // 300 ms at 48 kHz is 14,400 frames, and the tolerance of 12 * 48 = 576 frames is
                // 12 ms.
                Assert("...and still keep real-time pace (300 ms of silence = 300 ms of zeros, within 12 ms)",
                    Math.Abs(total - 300 * 48) <= 12 * 48, $"{total / 48.0:0.0} ms");
            }

            // Silence has to be delivered in full however late the poll comes, in pieces of at most 10 ms.
            foreach (var (name, polls) in new (string Name, int[] Polls)[]
            {
                ("20 ms polls", Enumerable.Repeat(20, 15).ToArray()),
                ("jittered 2-35 ms polls", new[] { 2, 35, 3, 17, 30, 2, 2, 25, 11, 33, 6, 28, 4, 21, 31, 2, 9, 26, 13 })
            })
            {
                // name.Length (11 or 22) keeps the shared-memory names of the two cases apart.
                using var source = new FakeSourceDelayTapWriter($"Local\\CalvaTo851Jit{name.Length}{Environment.ProcessId}", 48_000, 2);
                using var tap = SourceDelayTap.TryOpen(source.Name)!;
                var freq = Stopwatch.Frequency;
                var start = Stopwatch.GetTimestamp();
                source.Alive(start);
                var reader = new SourceDelayTapReader(tap, start);
                long total = 0;
                var maxBlock = 0;
                var elapsedMs = 0;

                // Both schedules add up to 300 ms: 15 × 20 ms, and the jittered list also sums to
                // 300. A 35 ms gap has to come out as at least four pieces.
                foreach (var step in polls)
                {
                    elapsedMs += step;
                    var now = start + elapsedMs * freq / 1000;
                    source.Alive(now);
                    // PollAll can yield several blocks in one poll, which is how one late poll
                    // still delivers all the silence it owes in pieces of 10 ms or less.
                    foreach (var block in reader.PollAll(now)) { maxBlock = Math.Max(maxBlock, block.Length / 8); total += block.Length / 8; }
                }
                // The tolerance of 48 frames is 1 ms at 48 kHz. For the 300 ms schedules the
                // expected total is 14,400 frames.
                Assert($"{name}: silence still delivered in full at each poll (Codex S2-1)", Math.Abs(total - 48L * elapsedMs) <= 48, $"{total / 48.0:0.0} ms for {elapsedMs} ms");
                Assert($"{name}: ...in pieces of at most 10 ms", maxBlock <= 480, $"largest {maxBlock / 48.0:0.0} ms");

                // And audio that resumes comes straight through, unpadded.
                source.WriteRamp(480);
                // Although 20 ms passes, only 10 ms of ramp was written. Exactly one block of 480
                // × 8 = 3840 bytes means the real audio came through with no zeros added to make
                // up the gap.
                elapsedMs += 20;
                var resume = start + elapsedMs * freq / 1000;
                source.Alive(resume);
                var blocks = reader.PollAll(resume).ToList();
                Assert($"{name}: when audio resumes it comes straight through, unpadded", blocks.Count == 1 && blocks[0].Length == 480 * 8,
                    $"{blocks.Count} blocks, {blocks.Sum(x => x.Length) / 8} frames");
            }

            // Frames written right after Start must arrive and the backlog before it must not, with and
            // without a header relock. The start gate holds the start open, so this is not left to timing.
            foreach (var mode in new[] { "plain", "relock", "format" })
            {
                // "plain" starts normally, "relock" rewrites the header with the same 48 kHz
                // stereo format, and "format" rewrites it to 44.1 kHz.
                using var source = new FakeSourceDelayTapWriter($"Local\\CalvaTo851Gate{mode}{Environment.ProcessId}", 48_000, 2);
                using var capture = new SourceDelayTapCapture(source.Name);

                // 2400 frames, 50 ms, of backlog is written before the capture exists.
                source.WriteRamp(2400);
                if (mode == "relock") source.Relock(48_000, 2);
                if (mode == "format") source.Relock(44_100, 2);

                var got = new List<float>();
                var gate = new object();
                // Read after any relock, so every marker written from here on counts as fresh.
                var backlogEnd = source.Pos;

                capture.DataAvailable += (_, e) =>
                {
                    var floats = new float[e.BytesRecorded / 4];
                    Buffer.BlockCopy(e.Buffer, 0, floats, 0, e.BytesRecorded);
                    lock (gate) for (var i = 0; i < floats.Length; i += 2) got.Add(floats[i]);
                };
                using var ready = new ManualResetEventSlim();
                // StartGateForTest is static and holds StartRecording open until ready is set.
                // Fresh audio is therefore written while the start is held, not left to thread
                // timing. The finally block clears the gate and sets ready so that a throw cannot
                // leave a later start blocked.
                SourceDelayTapCapture.StartGateForTest = ready;
                try
                {
                    capture.StartRecording();
                    source.WriteRamp(480);                               // fresh audio while the start is held
                    // The 60 ms pause gives the capture time to deliver the 480 fresh frames (10
                    // ms) after the gate opens.
                    ready.Set();
                    Thread.Sleep(60);
                }
                finally { SourceDelayTapCapture.StartGateForTest = null; ready.Set(); }
                // Stopped only after the gate is cleared, so StopRecording cannot wait on a held
                // start.
                capture.StopRecording();

                int stale, fresh;
                lock (gate)
                {
                    stale = got.Count(v => v >= 1 && v < backlogEnd);
                    fresh = got.Count(v => v >= backlogEnd);
                }

                // After a change to 44.1 kHz, nothing at all should be delivered, neither backlog
                // nor fresh markers, and the reader should flag the change.
                if (mode == "format")
                {
                    // A format change before Start is reported, and nothing is delivered in the old format.
                    Assert("format change before start: reported (the capture restarts in the new format), nothing delivered in the old one",
                        capture.Reader.FormatChanged && fresh == 0 && stale == 0, $"changed {capture.Reader.FormatChanged}, fresh {fresh}, stale {stale}");
                }
                else
                {
                    Assert($"{mode}: frames written right after start arrive, the backlog does not (Codex S2-2)",
                        fresh == 480 && stale == 0, $"fresh {fresh}/480, stale {stale}");
                }
            }

            // An hour of silence, polled every 2.003 ms, has to come out as an hour of zeros.
            using (var source = new FakeSourceDelayTapWriter($"Local\\CalvaTo851Hour{Environment.ProcessId}", 44_100, 2))
            using (var tap = SourceDelayTap.TryOpen(source.Name)!)
            {
                // Runs at 44.1 kHz for about 1.8 million simulated polls, 3600 s divided by 2.003
                // ms.
                var freq = Stopwatch.Frequency;
                var start = Stopwatch.GetTimestamp();
                source.Alive(start);
                var reader = new SourceDelayTapReader(tap, start);
                long total = 0;
                var now = start;
                // Integer division truncates the step to whole ticks, so the total elapsed time is
                // slightly less than steps × 2.003 ms. The expected value below uses the real tick
                // count, so this truncation does not count against the reader.
                var step = freq * 2003 / 1_000_000;
                var end = start + 3600 * freq;
                while (now < end)
                {
                    now += step;
                    source.Alive(now);
                    foreach (var block in reader.PollAll(now)) total += block.Length / 8;
                }
                // The expected frame count comes from the ticks actually elapsed, including the
                // last step past the hour.
                var expected = (now - start) * 44_100 / freq;
                // 44 frames is just under 1 ms at 44.1 kHz. The detail converts the difference to
                // milliseconds by dividing by 44.1.
                Assert("an hour of silence = an hour of zeros, to within 1 ms (Codex S2-3)", Math.Abs(total - expected) <= 44, $"{(total - expected) / 44.1:0.00} ms off");
            }

            // Keeping the speakers awake is a separate setting, off by default.
            Assert("keep speakers awake is off by default", !new UserSettings().KeepSpeakersAwake);

            // The keep-awake signal: quiet, low, one second long and without clicks.
            const int n = 48_000;
            // With n equal to the 48 kHz sample rate, n samples are one second of the signal.
            var all = Enumerable.Range(0, n).Select(i => SpeakerKeepAwake.Sample(i, 48_000)).ToArray();
            var energy = all.Sum(x => (double)x * x);
            double below40 = 0;
            // A direct DFT over the one-second window. With n equal to the sample rate, bin k is
            // exactly k Hz, so bins 0 to 40 cover 0 to 40 Hz.
            for (var k = 0; k <= 40; k++)
            {
                double re = 0, im = 0;
                for (var i = 0; i < n; i++)
                {
                    re += all[i] * Math.Cos(2 * Math.PI * k * i / n);
                    im += all[i] * Math.Sin(2 * Math.PI * k * i / n);
                }
                // Bins above 0 are counted twice, because a real signal's negative-frequency bins
                // mirror the positive ones.
                below40 += (k == 0 ? 1 : 2) * (re * re + im * im);
            }
            // By Parseval's relation the sum of |X_k|² over all bins equals n times the
            // time-domain energy, so this is the share of energy at or below 40 Hz.
            var share = below40 / (n * energy);
            // -40 dBFS is an amplitude of 0.01. The extra 1e-7 allows for float rounding.
            Assert("signal: never above -40 dBFS", all.Max(MathF.Abs) <= 0.0100001f, $"peak {all.Max(MathF.Abs):0.00000}");
            // The first sample, the first step and the last sample must all be near zero, so the
            // burst has no jump at either edge.
            Assert("signal: starts and ends at silence (no click)", Math.Abs(all[0]) < 1e-6 && Math.Abs(all[^1]) < 1e-5 && Math.Abs(all[1] - all[0]) < 1e-5, $"{all[0]} {all[1]} {all[^1]}");
            Assert("signal: 25 Hz, below what small speakers play (>= 99 % of its energy below 40 Hz)", share >= 0.99, $"{share:P2}");
            // The sample at index n, one sample past the first second, must be exactly zero. The n
            // == 48_000 term only confirms the constant.
            Assert("signal: one second, then nothing", (SpeakerKeepAwake.Sample(n, 48_000) == 0f) && (n == 48_000), "");

            // Kept to destinations that physically push air: never the Source, page Channel
            // 04, an Additional row, or an empty / disabled row.
            Assert("never the Source, the under row, page Channel 04 Bass Shaker (any Location), a Lower row, a NONE or a disabled row; a rear speaker yes",
                !SpeakerKeepAwake.Eligible(new PhysicalOutputSetting { Id = "front-stereo", EndpointId = "x", Enabled = true, IsSource = true }, false) &&
                !SpeakerKeepAwake.Eligible(new PhysicalOutputSetting { Id = "under", EndpointId = "x", Enabled = true, DefaultMix = DefaultMixRoute.Mono }, false) &&
                !SpeakerKeepAwake.Eligible(new PhysicalOutputSetting { Id = "additional-1", EndpointId = "x", Enabled = true, DefaultMix = DefaultMixRoute.Mono }, false) &&
                !SpeakerKeepAwake.Eligible(new PhysicalOutputSetting { Id = "additional-1", EndpointId = "x", Enabled = true, DefaultMix = DefaultMixRoute.Mono, Location = SpeakerLocation.Centre }, false) &&
                !SpeakerKeepAwake.Eligible(new PhysicalOutputSetting { Id = "rear-left", EndpointId = "x", Enabled = true, DefaultMix = DefaultMixRoute.Mono, Location = SpeakerLocation.Lower }, false) &&
                !SpeakerKeepAwake.Eligible(new PhysicalOutputSetting { Id = "rear-left", EndpointId = "NONE", Enabled = true }, false) &&
                !SpeakerKeepAwake.Eligible(new PhysicalOutputSetting { Id = "rear-left", EndpointId = "x", Enabled = false }, false) &&
                SpeakerKeepAwake.Eligible(new PhysicalOutputSetting { Id = "rear-left", EndpointId = "x", Enabled = true }, false),
                "");

            // The Source plus three other devices are needed, because the rear left, rear right
            // and under-seat rows each take a different non-Source device.
            if (devices.Count < 4) Skip("keep awake: one signal per rear speaker, none to the shaker", "needs 4 output devices (3 besides the Source)");
            else
            {
                var opened = new List<string>();
                // Records each device id that the keep-awake signal tries to open.
                SpeakerKeepAwake.OutputFactory = d => { opened.Add(d.ID); return new StandInOutput(); };
                try
                {
                    // Off by default, so the timer does not run; a tick by hand still sends the signal.
                    SettingsStore.SaveTo(Path.Combine(stateDir, "settings.json"), new UserSettings());
                    // Built from default settings, so the keep-awake setting starts off.
                    var form = new MainForm(null);
                    form.ShowInTaskbar = false;
                    using (form)
                    {
                        Call(form, "RefreshDevices");
                        var rearLeft = F<ComboBox>(form, "leftBox");
                        var rearRight = F<ComboBox>(form, "rightBox");
                        var under = F<ComboBox>(form, "underseatBox");
                        var source = F<ComboBox>(form, "sourceBox");
                        var sourceId = (source.SelectedItem as AudioEndpoint)?.Device.ID;
                        // Candidates exclude the Source's device. picks[0..2] become the rear
                        // left, rear right and under-seat devices in that order.
                        var picks = rearLeft.Items.OfType<AudioEndpoint>().Where(e => e.Device.ID != sourceId).ToList();
                        (string LeftId, string RightId, string UnderId) = (picks[0].Device.ID, picks[1].Device.ID, picks[2].Device.ID);
                        rearLeft.SelectedItem = ItemFor(rearLeft, LeftId);
                        rearRight.SelectedItem = ItemFor(rearRight, RightId);
                        under.SelectedItem = ItemFor(under, UnderId);

                        // A rear row set to Lower is a shaker, not a speaker, and gets nothing.
                        var rearLeftLocation = F<ComboBox>(form, "rearLeftLocationBox");
                        // EnableKeepAwake creates the keep-awake object but, with the setting off,
                        // its timer stays off. The manual Tick below still sends one signal.
                        form.EnableKeepAwake();
                        Assert("keep awake: the timer is off while the setting is off", form.KeepAwakeForTest is { On: false });

                        form.KeepAwakeForTest!.Tick();
                        Assert("keep awake: one signal to each rear speaker, none to the under-seat speaker (page Channel 03) or the Source",
                            opened.Contains(LeftId) && opened.Contains(RightId) && !opened.Contains(UnderId) && (sourceId == null || !opened.Contains(sourceId)),
                            $"{opened.Count} opened");

                        opened.Clear();
                        // Sets the rear-left Location to Lower. The rear-right speaker must still
                        // get its signal. The Location is set back to Original afterwards.
                        SetLocation(rearLeftLocation, SpeakerLocation.Lower);
                        form.KeepAwakeForTest.Tick();
                        Assert("keep awake: a rear row set to Lower (a shaker) gets nothing (Codex 8.6.0)",
                            !opened.Contains(LeftId) && opened.Contains(RightId), $"{opened.Count} opened, left {(opened.Contains(LeftId) ? "OPENED" : "skipped")}");
                        SetLocation(rearLeftLocation, SpeakerLocation.Original);

                        // And a rear row cannot be pointed at the shaker row's own device to get the same effect.
                        opened.Clear();
                        // Points the rear-left row at the under-seat row's device. Only the
                        // absence of that id is checked here.
                        rearLeft.SelectedItem = ItemFor(rearLeft, UnderId);
                        form.KeepAwakeForTest.Tick();
                        Assert("keep awake: a speaker that is also the shaker row's device gets nothing (Codex 8.6.0)", !opened.Contains(UnderId), $"{opened.Count} opened");

                        // Nor at the Source.
                        if (sourceId != null)
                        {
                            opened.Clear();
                            rearLeft.SelectedItem = ItemFor(rearLeft, sourceId);
                            form.KeepAwakeForTest.Tick();
                            Assert("keep awake: a speaker that is also the Source gets nothing (Codex 8.6.0)", !opened.Contains(sourceId), $"{opened.Count} opened");
                        }

                        // Restores the original rear-left device before the setting is turned on.
                        rearLeft.SelectedItem = ItemFor(rearLeft, LeftId);
                        form.KeepSpeakersAwake = true;
                        Assert("keep awake: turning it on starts the 4-minute timer", form.KeepAwakeForTest.On);
                    }

                    // A new form re-reads the setting: the choice survives a quit.
                    var again = new MainForm(null);
                    again.ShowInTaskbar = false;
                    using (again)
                    {
                        Assert("keep awake: the setting survives a restart", again.KeepSpeakersAwake);
                        again.EnableKeepAwake();
                        Assert("...and starts again by itself", again.KeepAwakeForTest is { On: true });
                        // Switched back off so that later checks start from the default.
                        again.KeepSpeakersAwake = false;
                    }

                    // A stop notice that arrives late must never stop or dispose an output a second time.
                    var late = new List<TrackingOutput>();
                    // Deferred outputs hold their stop notices until DeliverQueued, which lets a
                    // notice arrive after the output was already stopped or disposed.
                    SpeakerKeepAwake.OutputFactory = d => { var o = new TrackingOutput { Deferred = true }; late.Add(o); return o; };
                    // Two devices, each ticked twice, give four outputs. Every one must end with
                    // exactly one Stop and one Dispose, even after queued notices are delivered
                    // late.
                    using (var guard = new SpeakerKeepAwake(() => [.. devices.Take(2)]))
                    {
                        guard.Tick();               // opens two outputs
                        guard.Set(true);
                        guard.Set(false);
                        foreach (var pending in late.ToList()) pending.DeliverQueued();
                        guard.Tick();
                        foreach (var pending in late.ToList()) pending.DeliverQueued();
                        guard.Set(false);
                        foreach (var pending in late.ToList()) pending.DeliverQueued();

                        Assert("keep awake: a late stop notice never stops or disposes an output twice (Codex 8.6.0 R2)",
                            late.Count == 4 && late.All(o => o.Disposed == 1 && o.Stops == 1),
                            string.Join(",", late.Select(o => $"s{o.Stops}d{o.Disposed}")));
                    }

                    // And: one output that fails on Play is disposed, and the others still play.
                    var made = new List<TrackingOutput>();
                    var counter = 0;
                    // counter++ == 0 is true only for the first output created, so only that one
                    // throws on Play.
                    SpeakerKeepAwake.OutputFactory = d => { var o = new TrackingOutput { ThrowOnPlay = counter++ == 0 }; made.Add(o); return o; };
                    using (var one = new SpeakerKeepAwake(() => [.. devices.Take(3)]))
                    {
                        // The first output fails on Play. Two remain playing, and the failed one
                        // must have been disposed once.
                        one.Tick();
                        Assert("keep awake: a speaker that fails is disposed, the others still play",
                            made.Count == 3 && made[0].Disposed == 1 && made.Skip(1).All(o => o.Playing) && one.PlayingCount == 2,
                            string.Join(",", made.Select(o => $"{(o.Playing ? "P" : "-")}{o.Disposed}")) + $" in flight {one.PlayingCount}");

                        // Finish raises the stop notice at once, as a signal that ends by itself
                        // would.
                        made[1].Finish();
                        Assert("keep awake: a finished signal lets its output go (disposed once)",
                            made[1].Disposed == 1 && one.PlayingCount == 1, $"disposed {made[1].Disposed}, in flight {one.PlayingCount}");
                        // Turning the setting on and then off must stop and dispose the one output
                        // still playing.
                        one.Set(true);
                        one.Set(false);
                        Assert("keep awake: switching off mid-signal stops and disposes the rest, once each",
                            made[2].Disposed == 1 && !made[2].Playing && one.PlayingCount == 0 && made.All(o => o.Disposed == 1),
                            string.Join(",", made.Select(o => o.Disposed)));
                    }
                }
                finally { SpeakerKeepAwake.OutputFactory = null; }
            }

            // The first-run 50 % cap applies even when the Source volume opens late; with saved
            // settings the level is left alone.
            foreach (var first in new[] { true, false })
            {
                // first = true deletes the settings file to simulate a first run. first = false
                // saves MasterLevel 80 to simulate an existing install.
                var path = Path.Combine(stateDir, "settings.json");
                if (first) { if (File.Exists(path)) File.Delete(path); }
                else SettingsStore.SaveTo(path, new UserSettings { MasterLevel = 80 });

                var form = new MainForm(null);
                form.ShowInTaskbar = false;
                using (form)
                {
                    // The Source volume is not there at first and appears only after the cap was asked for.
                    form.EnableSystemMaster();
                    // The volume provider returns null until late is assigned, so the link is not
                    // yet bound when the 50 % cap is requested.
                    DeadVolume? late = null;
                    form.SystemMasterForTest.Bind(null, () => late);
                    Call(form, "ApplySafeStartMaster");
                    // The volume appears only after ApplySafeStartMaster ran, with Windows at 100
                    // %.
                    late = new DeadVolume(1f);
                    // Pumps window messages for up to 3 seconds until the link binds, so any work
                    // the form queues can run.
                    var deadline = Environment.TickCount64 + 3000;
                    while (Environment.TickCount64 < deadline && !form.SystemMasterForTest.Bound)
                    {
                        Application.DoEvents();
                        Thread.Sleep(20);
                    }
                    // One more pass for anything still queued.
                    Application.DoEvents();
                    // On a first run the knob and the Windows volume must both end at 50 %. With
                    // saved settings both stay at 100 %.
                    var slider = F<TrackBar>(form, "masterVolumeSlider").Value;
                    if (first)
                        Assert($"first run, Source volume opens late at 100 %: still capped to 50 % (Codex 8.6.0)",
                            form.SystemMasterForTest.Bound && slider == 50 && Math.Abs(late.Scalar - 0.5f) < 1e-6,
                            $"bound {form.SystemMasterForTest.Bound}, knob {slider}, Windows {late.Scalar:0.00}");
                    else
                        Assert($"saved settings, Source volume opens late at 100 %: left at 100 % (no cap after the first run)",
                            form.SystemMasterForTest.Bound && slider == 100 && Math.Abs(late.Scalar - 1f) < 1e-6,
                            $"knob {slider}, Windows {late.Scalar:0.00}");

                    // Release the handle before the form is disposed.
                    form.SystemMasterForTest.Bind((IEndpointVolume?)null);
                }
            }

            // Scaled display settings: the Terms window must show all its text at 150 % and 200 %.
            // This checks text too tall for its control and any control placed outside the window's
            // client area.
            foreach (var scale in new[] { 1f, 1.5f, 2f })
            {
                // TestFontScale is static. The finally block resets it to 1 so that a failure at
                // one scale cannot affect later scales.
                TermsForm.TestFontScale = scale;
                try
                {
                    var terms = new TermsForm();
                    terms.ShowInTaskbar = false;
                    // Opacity 0 keeps the window invisible while Show creates real handles and
                    // runs layout. Both are needed for sizes and screen positions to be
                    // meaningful.
                    terms.Opacity = 0;
                    using (terms)
                    {
                        terms.Show();
                        Application.DoEvents();
                        terms.PerformLayout();
                        Application.DoEvents();

                        var problems = new List<string>();
                        // Screen coordinates are used so controls at any nesting depth can be
                        // compared with the window's client area.
                        var client = terms.RectangleToScreen(terms.ClientRectangle);
                        // Walks the control tree. scrolls becomes true inside any AutoScroll
                        // container, and below that point vertical overflow is allowed but
                        // horizontal overflow still counts.
                        void Measure(Control.ControlCollection cs, bool scrolls)
                        {
                            foreach (Control c in cs)
                            {
                                if (!c.Visible) continue;
                                var r = c.RectangleToScreen(c.ClientRectangle);
                                if ((c is Label || c is CheckBox || c is Button) && c.Text.Length > 0)
                                {
                                    // The preferred size is measured at the control's current
                                    // width. Labels are checked only for height because they wrap,
                                    // and one pixel of rounding is allowed each way.
                                    var need = c.GetPreferredSize(new Size(c.Width, 0));
                                    if (need.Height > c.Height + 1 || (c is not Label && need.Width > c.Width + 1))
                                        problems.Add($"'{Short(c.Text)}' cut ({c.Width}x{c.Height}, needs {need.Width}x{need.Height})");
                                    if (r.Right > client.Right + 1 || r.Left < client.Left - 1 || (!scrolls && (r.Bottom > client.Bottom + 1 || r.Top < client.Top - 1)))
                                        problems.Add($"'{Short(c.Text)}' outside the window");
                                }
                                Measure(c.Controls, scrolls || (c is ScrollableControl s && s.AutoScroll));
                            }
                        }
                        Measure(terms.Controls, false);
                        // The tick box must lie fully inside the client area, even when it sits
                        // inside a scrolling panel.
                        if (!terms.Controls.OfType<Control>().SelectMany(AllDescendants).OfType<CheckBox>()
                                .Any(box => box.Visible && client.Contains(box.RectangleToScreen(box.ClientRectangle))))
                            problems.Add("the tick box is not in view");

                        // And the window never exceeds the working area.
                        var area = Screen.FromControl(terms).WorkingArea;
                        // The whole window, not just its client area, must fit the working area of
                        // the screen it is on.
                        var bounded = terms.Height <= area.Height && terms.Width <= area.Width;
                        Assert($"terms window at {scale:P0} text: nothing cut off or outside the window, and it fits the screen",
                            problems.Count == 0 && bounded, problems.Count > 0 ? string.Join("; ", problems.Take(4)) : bounded ? "" : $"{terms.Width}x{terms.Height} on {area.Width}x{area.Height}");
                    }
                }
                finally { TermsForm.TestFontScale = 1f; }
            }
        }
        finally
        {
            // Runs even when a check throws, so later code in the process sees normal output and
            // settings paths.
            OutputDiagnosticPlayer.OutputFactory = null;
            SettingsStore.DirectoryOverride = null;
        }

        // Inserted first so the report opens with passes over non-skipped checks, for example
        // "40/42 (3 skipped)".
        lines.Insert(0, $"CalvaTo 8.6.0 self-test: {pass}/{pass + fail}" + (skip > 0 ? $" ({skip} skipped)" : ""));
        File.WriteAllLines(Path.Combine(outDir, "v851-test.txt"), lines);
        return fail == 0 ? 0 : 1;
    }

    /// <summary>An output that plays nothing.</summary>
    private sealed class StandInOutput : IWavePlayer
    {
        public PlaybackState PlaybackState { get; private set; }
        public float Volume { get; set; } = 1f;
        public WaveFormat OutputWaveFormat => WaveFormat.CreateIeeeFloatWaveFormat(48_000, 2);
        /// <summary>
        /// Subscribers are dropped, so this output never raises a stop notice.
        /// </summary>
        public event EventHandler<StoppedEventArgs>? PlaybackStopped { add { } remove { } }
        public void Init(IWaveProvider waveProvider) { }
        public void Play() => PlaybackState = PlaybackState.Playing;
        public void Stop() => PlaybackState = PlaybackState.Stopped;
        public void Pause() => PlaybackState = PlaybackState.Paused;
        public void Dispose() => PlaybackState = PlaybackState.Stopped;
    }

    /// <summary>An output that records whether Stop/Dispose ran and fires its end notice on demand,
    /// optionally failing to start or holding the end notice back.</summary>
    private sealed class TrackingOutput : IWavePlayer
    {
        /// <summary>
        /// Public fields let checks set behaviour before use and read counts afterwards. Disposed
        /// and Stops count calls rather than recording only whether one happened.
        /// </summary>
        public bool ThrowOnPlay;
        public bool Playing;
        public bool Deferred;
        public int Disposed;
        public int Stops;
        /// <summary>
        /// The number of stop notices held back while Deferred is set.
        /// </summary>
        private int queued;
        public void DeliverQueued()
        {
            // queued is cleared before the notices are raised, so a handler that calls
            // DeliverQueued again cannot deliver the same notices twice.
            var n = queued;
            queued = 0;
            for (var k = 0; k < n; k++)
                PlaybackStopped?.Invoke(this, new StoppedEventArgs());
        }
        public PlaybackState PlaybackState => Playing ? PlaybackState.Playing : PlaybackState.Stopped;
        public float Volume { get; set; } = 1f;
        public WaveFormat OutputWaveFormat => WaveFormat.CreateIeeeFloatWaveFormat(48_000, 2);
        public event EventHandler<StoppedEventArgs>? PlaybackStopped;
        public void Init(IWaveProvider waveProvider) { }
        public void Play()
        {
            if (ThrowOnPlay) throw new InvalidOperationException("device gone");
            Playing = true;
        }
        public void Stop()
        {
            // Every call is counted, even when nothing is playing, so a second Stop shows as Stops
            // == 2.
            Stops++;
            if (!Playing) return;
            Playing = false;
            if (Deferred) { queued++; return; }                 // the end notice arrives on its own schedule
            PlaybackStopped?.Invoke(this, new StoppedEventArgs());
        }
        public void Pause() { }
        /// <summary>
        /// Raises the notice immediately, whether or not Deferred is set.
        /// </summary>
        public void Finish()
        {
            Playing = false;
            PlaybackStopped?.Invoke(this, new StoppedEventArgs());
        }
        public void Dispose()
        {
            // Counts each call without guarding, so a double dispose shows as 2.
            Disposed++;
            Playing = false;
        }
    }

    /// <summary>An endpoint volume whose link dies, as the actual failure mode is a property read throwing.</summary>
    private sealed class DeadVolume : IEndpointVolume
    {
        /// <summary>
        /// Once set, every property read or write throws, including the Scalar setter.
        /// </summary>
        public bool Dead;
        private float scalar;
        private void Alive()
        {
            if (Dead) throw new COMException("device invalidated", unchecked((int)0x88890004));
        }
        /// <summary>
        /// Starts at 0.6 unless a level is given. The late-volume check passes 1 for 100 %.
        /// </summary>
        public DeadVolume(float scalar = 0.6f) { this.scalar = scalar; }
        public float Scalar { get { Alive(); return scalar; } set { Alive(); scalar = value; } }
        /// <summary>
        /// For example, a scalar of 0.5 gives 20 · log10(0.5) ≈ -6.02 dB.
        /// </summary>
        public float Db { get { Alive(); return (float)(20 * Math.Log10(scalar)); } }
        public bool Mute { get { Alive(); return false; } }
        public bool HardwareVolume { get { Alive(); return false; } }
        public void Dispose() { }
    }

    /// <summary>
    /// First throws InvalidOperationException when no item has that device id.
    /// </summary>
    internal static AudioEndpoint ItemFor(ComboBox box, string id) => box.Items.OfType<AudioEndpoint>().First(e => e.Device.ID == id);

    /// <summary>Selects one specific SpeakerLocations entry in a row's Location box.</summary>
    internal static void SetLocation(ComboBox box, SpeakerLocation loc) => box.SelectedIndex = Array.IndexOf(SpeakerLocations.All, loc);

    /// <summary>
    /// Shortens text to its first 24 characters plus an ellipsis, so report lines stay readable.
    /// </summary>
    internal static string Short(string s) => s.Length <= 24 ? s : s[..24] + "…";

    /// <summary>Every control in the tree, the control itself first.</summary>
    internal static IEnumerable<Control> AllDescendants(Control c) => [c, .. c.Controls.OfType<Control>().SelectMany(AllDescendants)];
}
