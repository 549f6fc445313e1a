using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Dmo;
using CalvaTo.Live;

namespace CalvaTo;

/// <summary>
/// Acceptance harness for Lite + Spatial coexistence: signal processes (tones and clicks), loopback and microphone
/// recorders, and checks of process versus endpoint capture, per-output delays, the click calibration and the
/// MainForm ownership paths. Every check writes its results to a report file in the given folder.
/// </summary>
static class CoexistenceAcceptance
{
    /// <summary>
    /// Two different tone frequencies, so Goertzel can measure the native and the spatial source
    /// separately in the same recording.
    /// </summary>
    const double NativeHz = 431, SpatialHz = 997;
    /// <summary>
    /// Linear gain: 0.015 is about -36.5 dBFS.
    /// </summary>
    const double ToneGain = 0.015;
    /// <summary>
    /// At 48 kHz a 2 ms burst is 96 samples; gain 0.1 is -20 dBFS.
    /// </summary>
    const double ClickHz = 2000, ClickGain = 0.1, ClickBurstMs = 2;
    /// <summary>
    /// 24000 samples at 48 kHz. It is also used as a short settle wait elsewhere.
    /// </summary>
    const int ClickPeriodMs = 500;

    /// <summary>Plays a tone or a click train on a chosen WASAPI endpoint.</summary>
    internal static int Signal(string[] args)
    {
        // args: <flag> <endpoint id> <tone hz | click gain> <seconds> <0 tone | 1 gated tone (40 ms every 200 ms) | 2 clicks (2 ms at 2 kHz every 500 ms)>
        using var devices = new MMDeviceEnumerator();
        using var device = devices.GetDevice(args[1]);
        ISampleProvider source = args[4] == "2"
            ? new Clicks(48000, ClickHz, double.Parse(args[2], CultureInfo.InvariantCulture))
            : new GatedTone(48000, double.Parse(args[2]), ToneGain, gated: args[4] == "1");
        // Shared mode with event sync and 20 ms latency. Play runs until the sleep below ends,
        // then the process exits.
        using var output = new WasapiOut(device, AudioClientShareMode.Shared, true, 20);
        output.Init(source); output.Play();
        Thread.Sleep(int.Parse(args[3]) * 1000);
        output.Stop();
        return 0;
    }

    /// <summary>Goertzel level of a Hann-windowed block in dBFS.</summary>
    static double ToneDb(float[] x, int rate, double hz)
    {
        // Blocks shorter than 100 ms (4800 samples at 48 kHz) give negative infinity. This also
        // keeps x.Length - 1 in the window above zero, and any "> threshold" presence check fails
        // for such blocks.
        if (x.Length < rate / 10)
        {
            return double.NegativeInfinity;
        }

        // Goertzel coefficient 2cos(2πf/fs). The target frequency does not have to sit on an FFT
        // bin centre.
        var omega = 2 * Math.Cos(2 * Math.PI * hz / rate);
        double q1 = 0, q2 = 0;
        for (var i = 0; i < x.Length; i++)
        {
            var w = 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (x.Length - 1));
            var q0 = x[i] * w + omega * q1 - q2;
            q2 = q1;
            q1 = q0;
        }

        var power = q1 * q1 + q2 * q2 - omega * q1 * q2;
        // Factor 2 turns the one-sided bin into a peak amplitude and N * 0.5 removes the Hann
        // coherent gain, so a full-scale sine reads about 0 dBFS and a ToneGain tone about -36.5
        // dBFS.
        var amp = 2 * Math.Sqrt(Math.Max(power, 0)) / (x.Length * 0.5);
        // An exactly silent block gives a finite -180 floor instead of negative infinity.
        return amp > 1e-9 ? 20 * Math.Log10(amp) : -180;
    }

    /// <summary>Lag of envelope b behind envelope a (one bin per ms) that maximizes their mean-removed cross-correlation.</summary>
    static double LagMs(double[] a, double[] b, int maxMs)
    {
        var best = double.MinValue;
        int bestIndex = 0;
        // Average throws on an empty envelope, which happens when the window is shorter than one 1
        // ms bin.
        var meanA = a.Average();
        var meanB = b.Average();
        // Only lags 0..maxMs are tried, so b is assumed to trail a. If b leads, the result stays
        // near 0 instead of going negative.
        for (var lag = 0; lag <= maxMs; lag++)
        {
            double correlation = 0;
            // The overlap shrinks as the lag grows and the sum is not normalised, so long lags are
            // scored on fewer bins.
            for (var i = 0; i + lag < b.Length && i < a.Length; i++)
            {
                correlation += (a[i] - meanA) * (b[i + lag] - meanB);
            }

            // Strict comparison keeps the smallest lag on ties. The result is a whole number of 1
            // ms bins.
            if (correlation > best)
            {
                best = correlation;
                bestIndex = lag;
            }
        }

        return bestIndex;
    }

    /// <summary>
    /// Rear Left lag behind Front, measured from the loopback envelopes, alternating endpoint and process capture.
    /// </summary>
    internal static int Latency(string settingsPath, string folder)
    {
        folder = Path.GetFullPath(folder);
        Directory.CreateDirectory(folder);
        var lines = new List<string>();
        var settings = SettingsStore.LoadFrom(settingsPath);
        using var devices = new MMDeviceEnumerator();
        var layout = SpeakerLayouts.FromSettings(settings);
        // Non-front rows get the mix and gain computed from their location and the saved levels,
        // so the test does not use the values stored in the rows.
        foreach (var row in layout.Where(x => x.Location != SpeakerLocation.Original))
        {
            row.DefaultMix = SpeakerLocations.Mix(row.Location);
            row.GainPercent = SpeakerLocations.GainPercent(row.Location, settings.RearLevel, settings.RearBalance,
                settings.VerticalLevel);
        }

        var source = layout.Single(x => x.IsSource);
        using var sourceDevice = devices.GetDevice(source.EndpointId);
        // Excludes the source, disabled and muted rows and the "DISABLED" endpoint id.
        var targets = layout.Where(x => !x.IsSource && x.Enabled && !x.Muted && x.EndpointId != "DISABLED")
            .Select(x => new PhysicalOutputTarget(x, devices.GetDevice(x.EndpointId))).ToArray();

        // A separate signal process stands in for the game so process capture has a target.
        var native = Process.Start(new ProcessStartInfo(Environment.ProcessPath!)
        {
            UseShellExecute = false, CreateNoWindow = true,
            ArgumentList = { "--coexistence-signal", sourceDevice.ID, "0.1", "120", "2" }
        })!;
        // Gives the signal process time to open its stream before the recorders and the router
        // start.
        Thread.Sleep(800);
        var frontRec = new Recorder("Front", sourceDevice);
        // Needs at least one target, and the first one is reported as Rear Left.
        var rearRec = new Recorder("Rear Left", targets[0].Device);

        using var router = new AudioRouter();
        try
        {
            // Eight runs alternating endpoint (even) and process (odd), four of each.
            for (var run = 0; run < 8; run++)
            {
                var processMode = run % 2 == 1;
                router.SetLevels(settings.MasterLevel, settings.RearLevel, settings.RearBalance, settings.VerticalLevel);
                // null captures the source endpoint; a pid captures only that process.
                router.Start(sourceDevice, targets, settings.OutputBuffer, processMode ? native.Id : null, false);
                Thread.Sleep(800);
                var from = Now100ns();
                Thread.Sleep(3000);
                var to = Now100ns();
                router.Stop();
                lines.Add($"{(processMode ? "process" : "endpoint"),-10} Rear Left lag behind Front: {LagMs(frontRec.Envelope(from, to), rearRec.Envelope(from, to), 190)} ms");
            }
        }
        finally
        {
            // Stop runs again here after each run's own Stop, so it must tolerate an already
            // stopped router.
            router.Stop();
            try
            {
                // The signal process may already have exited after its 120 s, so a failing Kill is
                // ignored.
                native.Kill();
            }
            catch
            {
            }

            frontRec.Dispose();
            rearRec.Dispose();
            foreach (var target in targets)
            {
                target.Device.Dispose();
            }
        }

        File.WriteAllLines(Path.Combine(folder, "latency.txt"), lines);
        return 0;
    }

    /// <summary>
    /// Drives MainForm through its coexistence test hook and checks idle, Spatial Live start, ownership tick,
    /// Spatial end, user stop and restart, with a simulated Spatial session via SpatialControlChannel.
    /// </summary>
    internal static int UiPath(string folder)
    {
        folder = Path.GetFullPath(folder);
        Directory.CreateDirectory(folder);
        var lines = new List<string>();
        var pass = true;
        void Check(string name, bool ok, string detail) { pass &= ok; lines.Add($"{(ok ? "PASS" : "FAIL")}: {name} | {detail}"); }

        // 0 means no process named acs runs.
        var acsPid = Process.GetProcessesByName("acs").Select(p => p.Id).FirstOrDefault();
        if (acsPid == 0)
        {
            File.WriteAllText(Path.Combine(folder, "ui-results.txt"), "BLOCKED: acs.exe is not running");
            // Exit code 2 marks a blocked run, distinct from 1 for failed checks.
            return 2;
        }

        // A fresh GUID per run keeps this channel apart from any other channel left in the
        // session's Local namespace.
        var session = new SpatialControlChannel($@"Local\CalvaToCoexistence_{Guid.NewGuid():N}");
        using var form = new MainForm(null, true, session, null);
        // Reading Handle creates the window handle without showing the form, which the test hooks
        // need.
        _ = form.Handle;

        // 1. Idle: nothing running.
        var idle = form.VerifyIntegratedNativeForTest("devices");
        Check("Idle: Lite not running", !idle.Item1, $"{idle}");

        // 2. Spatial Live becomes active -> Lite runs Assetto-only beside it.
        using (session.Acquire(new SpatialControlSnapshot(100, 100, 0, 100, 0, 0, 0)))
        {
            var attach = form.VerifyIntegratedNativeForTest("live");
            Check("Spatial Live starts -> Lite runs Assetto-only beside it", attach.Item1 && attach.Item2 == acsPid,
                $"{attach}, acs pid {acsPid}");
            var tick = form.VerifyIntegratedNativeForTest("tick");
            Check("Ownership timer keeps the process capture while Spatial is active", tick.Item1 && tick.Item2 == acsPid,
                $"{tick}");
        }

        // 3. Spatial Live ends while the game is still running -> Lite stays up (process capture).
        var survived = form.VerifyIntegratedNativeForTest("live-ended");
        Check("Spatial Live ends while the game runs -> Assetto-only Lite stays", survived.Item1 && survived.Item2 == acsPid,
            $"{survived}");

        // 4. User presses stop -> Lite stops and the request is cleared.
        var stopped = form.VerifyIntegratedNativeForTest("stop");
        Check("User stop -> Lite stopped, request cleared", !stopped.Item1 && !stopped.Item3, $"{stopped}");

        // 5. Restart: Spatial Live again -> attaches again.
        var restart = form.VerifyIntegratedNativeForTest("live");
        Check("Restart: Spatial Live again -> Lite re-attaches", restart.Item1 && restart.Item2 == acsPid, $"{restart}");
        var finalStop = form.VerifyIntegratedNativeForTest("stop");
        Check("Final stop", !finalStop.Item1, $"{finalStop}");
        lines.Insert(0, $"V6 coexistence MainForm path {DateTime.Now:yyyy-MM-dd HH:mm:ss}\nRESULT: {(pass ? "PASS" : "FAIL")}");
        File.WriteAllLines(Path.Combine(folder, "ui-results.txt"), lines);
        return pass ? 0 : 1;
    }

    static List<long> Onsets(Stream s, long from, long to)
    {
        var onsets = new List<long>();
        lock (s)
        {
            // T must be ascending; a window entirely before the first sample gives an empty list.
            var start = s.T.FindIndex(t => t >= from);
            if (start < 0)
            {
                return onsets;
            }

            // Peak |value| inside the window; an onset is the first sample above 30 % of that peak after a quiet run
            var peak = 0f;
            for (var i = start; i < s.T.Count && s.T[i] < to; i++)
            {
                peak = Math.Max(peak, Math.Abs(s.X[i]));
            }

            // The threshold is relative to the window peak, so onsets do not depend on the
            // recording level.
            var threshold = peak * 0.3f;
            // The quiet run is counted in samples: 960 is 20 ms only at 48 kHz (about 21.8 ms at
            // 44.1 kHz). A burst within the first 20 ms of the window is never reported, because
            // the count starts at zero.
            var required = 960;  // 20 ms of quiet samples at 48 kHz
            var run = 0;
            for (var i = start; i < s.T.Count && s.T[i] < to; i++)
            {
                if (Math.Abs(s.X[i]) > threshold)
                {
                    // The peak floor rejects silent windows, where a threshold near zero would
                    // turn noise into onsets.
                    if (run >= required && peak > 1e-5)
                    {
                        onsets.Add(s.T[i]);
                    }

                    // Any loud sample resets the run, so each burst yields only its first loud
                    // sample. A gated tone (160 ms off) and clicks (498 ms off) both leave enough
                    // quiet between bursts.
                    run = 0;
                }
                else
                {
                    run++;
                }
            }
        }

        return onsets;
    }

    static double MedianMs(IEnumerable<long> deltas100ns)
    {
        var values = deltas100ns.OrderBy(x => x).ToArray();
        // With an even count this takes the upper of the two middle values. Conversion: 10000
        // ticks of 100 ns make 1 ms.
        return values.Length == 0 ? double.NaN : values[values.Length / 2] / 10000.0;
    }

    /// <summary>
    /// Per-burst timing of the Lite path: T0 front loopback onset, T1 capture arrival, T2 queued for output,
    /// T3 rear loopback onset, plus a raw QPC-stamped process loopback client. Also dispatches the other sub-tests
    /// selected on the command line.
    /// </summary>
    internal static int Timing(string settingsPath, string folder)
    {
        var args = Environment.GetCommandLineArgs();
        if (args.Contains("acoustic-dry"))
        {
            return Acoustic(settingsPath, folder, false);
        }

        if (args.Contains("acoustic"))
        {
            return Acoustic(settingsPath, folder, true);
        }

        if (args.Contains("click-cal"))
        {
            return ClickCalibration(folder);
        }

        if (args.Contains("delay-accuracy"))
        {
            return DelayAccuracy(settingsPath, folder);
        }

        if (args.Contains("click-reload"))
        {
            return ClickReload(folder);
        }

        if (args.Contains("capture-coexist-ui"))
        {
            return CaptureCoexistUi(folder, args.Contains("expect-conflict"));
        }

        if (args.Contains("fmod-silence"))
        {
            var index = Array.IndexOf(args, "fmod-silence");
            // fmod-silence must be followed by the runtime pid and the number of seconds.
            return FmodSilence(settingsPath, folder, int.Parse(args[index + 1]), int.Parse(args[index + 2]));
        }

        folder = Path.GetFullPath(folder);
        Directory.CreateDirectory(folder);
        var lines = new List<string>();
        var settings = SettingsStore.LoadFrom(settingsPath);
        using var devices = new MMDeviceEnumerator();
        var layout = SpeakerLayouts.FromSettings(settings);
        foreach (var row in layout.Where(x => x.Location != SpeakerLocation.Original))
        {
            row.DefaultMix = SpeakerLocations.Mix(row.Location);
            row.GainPercent = SpeakerLocations.GainPercent(row.Location, settings.RearLevel, settings.RearBalance,
                settings.VerticalLevel);
        }

        using var sourceDevice = devices.GetDevice(layout.Single(x => x.IsSource).EndpointId);
        var targets = layout.Where(x => !x.IsSource && x.Enabled && !x.Muted && x.EndpointId != "DISABLED")
            .Select(x => new PhysicalOutputTarget(x, devices.GetDevice(x.EndpointId))).ToArray();

        // A separate signal process stands in for the game so process capture has a target.
        var native = Process.Start(new ProcessStartInfo(Environment.ProcessPath!)
        {
            UseShellExecute = false, CreateNoWindow = true,
            ArgumentList = { "--coexistence-signal", sourceDevice.ID, "431", "120", "1" }
        })!;
        Thread.Sleep(800);
        var frontRec = new Recorder("Front", sourceDevice);
        var rearRec = new Recorder("Rear Left", targets[0].Device);

        // Raw ProcessLoopback client (QPC-stamped) as an additional measurement path.
        var toQpc100 = 10_000_000d / Stopwatch.Frequency;  // QPC -> 100 ns
        var rawStamp = new Stream();   // Windows capture stamp
        var rawArrival = new Stream(); // when the packet reached our thread, mapped onto the QPC axis
        var rawStop = false;
        var rawInfo = "";
        var rawThread = new Thread(() =>
        {
            // ProcessLoopbackCapture.Activate is reached by reflection, so renaming it or changing
            // its parameters fails only at runtime, when the thread starts.
            var activate = typeof(ProcessLoopbackCapture).GetMethod("Activate", BindingFlags.NonPublic | BindingFlags.Static)!;
            // This blocks the raw thread until activation for the signal process completes.
            using var client = ((Task<AudioClient>)activate.Invoke(null, new object[] { native.Id })!).GetAwaiter().GetResult();
            var format = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
            // AutoConvertPcm lets the client request 48 kHz stereo float whatever the endpoint mix
            // format is.
            client.Initialize(AudioClientShareMode.Shared,
                AudioClientStreamFlags.Loopback | AudioClientStreamFlags.EventCallback | AudioClientStreamFlags.AutoConvertPcm,
                0, 0, format, Guid.Empty);
            using var evt = new AutoResetEvent(false);
            client.SetEventHandle(evt.SafeWaitHandle.DangerousGetHandle());
            var capture = client.AudioCaptureClient;
            client.Start();
            long packets = 0, maxFrames = 0, noStamp = 0;
            while (!rawStop)
            {
                // The 50 ms timeout lets the loop see rawStop even when no events arrive.
                evt.WaitOne(50);
                while (capture.GetNextPacketSize() > 0)
                {
                    // WASAPI hands the QPC position already converted to 100 ns units, so it is on
                    // the same axis as arrival once arrival is converted with toQpc100.
                    var buffer = capture.GetBuffer(out var frames, out var flags, out _, out var qpc);
                    var arrival = (long)(Stopwatch.GetTimestamp() * toQpc100);
                    // Silent packets still add zero samples, so the timeline has no gaps.
                    var floats = new float[frames * 2];
                    if ((flags & AudioClientBufferFlags.Silent) == 0)
                    {
                        System.Runtime.InteropServices.Marshal.Copy(buffer, floats, 0, floats.Length);
                    }

                    // A packet with no stamp puts its frames near time zero, outside any
                    // measurement window, so it is only counted here.
                    if (qpc == 0)
                    {
                        noStamp++;
                    }

                    for (var i = 0; i < frames; i++)
                    {
                        // Frame i of a packet is stamped i / 48000 s after the packet stamp.
                        // Example: frame 480 gets +100000, i.e. +10 ms. Only the first channel is
                        // kept.
                        rawStamp.Add(qpc + (long)(i * 1e7 / 48000.0), floats[i * 2]);
                        // Every frame of a packet shares one arrival time, so onsets on this
                        // stream resolve only to packet granularity.
                        rawArrival.Add(arrival, floats[i * 2]);
                    }

                    packets++;
                    maxFrames = Math.Max(maxFrames, frames);
                    capture.ReleaseBuffer(frames);
                }
            }

            client.Stop();
            rawInfo = $"raw process client packets {packets}, max frames {maxFrames}, packets with no QPC stamp {noStamp}";
        })
        { IsBackground = true };
        rawThread.Start();

        using var router = new AudioRouter();
        try
        {
            // Modes alternate, so slow drift over the run affects endpoint and process capture
            // alike.
            var variants = new[] { false, true, false, true };
            foreach (var process in variants)
            {
                var arrival = new Stream();
                var queued = new Stream();
                // t1 and t2 arrive in QPC ticks and are mapped to 100 ns here.
                router.TimingProbe = (t1, t2, bytes, count, format) =>
                {
                    // The probe passes a byte count, so frames = bytes / BlockAlign (8 for stereo
                    // float32).
                    var frames = count / format.BlockAlign;
                    var a = (long)(t1 * toQpc100);
                    var q = (long)(t2 * toQpc100);
                    for (var i = 0; i < frames; i++)
                    {
                        // Only the first 32-bit float of each frame is read. Any other format
                        // gives zeros, and Onsets then finds nothing for T1/T2.
                        var value = format.BitsPerSample == 32 && format.Encoding != WaveFormatEncoding.Pcm
                            ? BitConverter.ToSingle(bytes, i * format.BlockAlign) : 0f;
                        arrival.Add(a, value);
                        queued.Add(q, value);
                    }
                };
                router.SetLevels(settings.MasterLevel, settings.RearLevel, settings.RearBalance, settings.VerticalLevel);
                router.Start(sourceDevice, targets, settings.OutputBuffer, process ? native.Id : null, false);
                Thread.Sleep(800);
                var t0a = Now100ns();
                Thread.Sleep(5000);
                var t0b = Now100ns();
                router.Stop();
                // Cleared after Stop so the next iteration installs fresh arrival and queued
                // streams.
                router.TimingProbe = null;

                // Per burst: T0 from the front loopback; the other markers are matched to it burst by burst.
                var t0 = Onsets(ToStream(frontRec, t0a, t0b), t0a, t0b);
                // Each T0 takes the first onset from 20 ms before to 150 ms after it. Missing
                // matches become long.MinValue and are dropped by Deltas.
                List<long> Match(List<long> other) =>
                    t0.Select(t => other.Where(o => o >= t - 200000 && o <= t + 1500000).DefaultIfEmpty(long.MinValue).First()).ToList();
                var t1s = Match(Onsets(arrival, t0a, t0b));
                var t2s = Match(Onsets(queued, t0a, t0b));
                var rearFrame = Match(Onsets(ToStream(rearRec, t0a, t0b), t0a, t0b));
                var rawFrame = Match(Onsets(rawStamp, t0a, t0b));
                var rawArrive = Match(Onsets(rawArrival, t0a, t0b));

                lines.Add($"{(process ? "PROCESS " : "ENDPOINT")}  bursts {t0.Count}  T0->T1 capture arrival {MedianMs(Deltas(t0, t1s)),6:F1} ms | T1->T2 Lite processing {MedianMs(Deltas(t1s, t2s)),5:F2} ms | T2->T3 queue+rear output {MedianMs(Deltas(t2s, rearFrame)),6:F1} ms | T0->T3 total {MedianMs(Deltas(t0, rearFrame)),6:F1} ms" +
                    $" || raw process loopback: Windows stamp {MedianMs(Deltas(t0, rawFrame)),6:F1} ms, arrival {MedianMs(Deltas(t0, rawArrive)),6:F1} ms after T0");
            }
        }
        finally
        {
            rawStop = true;
            // After a timed-out Join, rawInfo can still be empty when it is written.
            rawThread.Join(2000);
            router.Stop();
            try
            {
                native.Kill();
            }
            catch
            {
            }

            frontRec.Dispose();
            rearRec.Dispose();
            foreach (var target in targets)
            {
                target.Device.Dispose();
            }
        }

        lines.Add(rawInfo);
        lines.Add("T0 = burst onset at the Front endpoint (loopback QPC); T3 = same burst at the Rear Left endpoint (loopback QPC). Both endpoints measured identically in both modes; speaker/acoustic latency (T4) is the same device in both modes and not measured.");
        File.WriteAllLines(Path.Combine(folder, "timing.txt"), lines);
        return 0;

        // Pairs are matched by index, and a pair is dropped when either side is missing, so each
        // median may use a different number of bursts.
        static IEnumerable<long> Deltas(List<long> by, List<long> other) =>
            by.Zip(other, (a, b) => a == long.MinValue || b == long.MinValue ? long.MinValue : b - a).Where(x => x != long.MinValue);
    }

    /// <summary>
    /// 2 kHz envelope: Hann-windowed quadrature correlation over a 2 ms block (the click burst length),
    /// one value per block start.
    /// </summary>
    static (long[] times, double[] envelope) ClickEnvelope(long[] t, float[] x, int rate)
    {
        // One block is 2 ms, matching the click burst: 96 samples at 48 kHz. The minimum of 4
        // keeps block - 1 above zero in the window.
        var block = Math.Max(4, (int)(rate * 2 / 1000.0));
        var sine = new double[block];
        var cosine = new double[block];
        for (var i = 0; i < block; i++)
        {
            var w = 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (block - 1));
            sine[i] = w * Math.Sin(2 * Math.PI * ClickHz * i / rate);
            cosine[i] = w * Math.Cos(2 * Math.PI * ClickHz * i / rate);
        }

        // One value per sample start. The last block samples get none, and input shorter than a
        // block gives empty arrays.
        var count = Math.Max(0, x.Length - block);
        var env = new double[count];
        var times = new long[count];
        for (var i = 0; i < count; i++)
        {
            double c = 0;
            double s2 = 0;
            for (var k = 0; k < block; k++)
            {
                c += x[i + k] * sine[k];
                s2 += x[i + k] * cosine[k];
            }

            // The quadrature magnitude does not depend on the burst phase relative to the block.
            env[i] = Math.Sqrt(c * c + s2 * s2);
            // Stamped at the block start, so a burst's envelope peaks near the burst's first
            // sample.
            times[i] = t[i];
        }

        return (times, env);
    }

    /// <summary>Local maxima of the envelope well above the quiet window before <paramref name="start"/>, with a 3 ms refractory period, each moved back to the start of its ramp.</summary>
    static List<Arrival> Arrivals(long[] t, double[] env, long start, long end)
    {
        var quiet = new List<double>();
        for (var i = 0; i < t.Length; i++)
        {
            // The noise floor comes from 60 ms to 5 ms before start, so each window needs audio
            // recorded before it.
            if (t[i] >= start - 600000 && t[i] < start - 50000)
            {
                quiet.Add(env[i]);
            }
        }

        quiet.Sort();
        // With no quiet samples the median is 0, and the threshold then rests on 20 % of the peak
        // alone.
        var median = quiet.Count > 0 ? quiet[quiet.Count / 2] : 0.0;
        var peak = 0.0;
        var first = Array.FindIndex(t, x => x >= start);
        if (first < 0)
        {
            return new List<Arrival>();
        }

        for (var i = first; i < t.Length && t[i] < end; i++)
        {
            peak = Math.Max(peak, env[i]);
        }

        // An arrival must be at least 8 times the noise floor and 20 % of the strongest envelope
        // value in the window.
        var threshold = Math.Max(8 * median, 0.2 * peak);
        var arrivals = new List<Arrival>();
        // 3 ms refractory period: within it a stronger peak replaces the previous one, so a burst
        // and its ringing count once.
        var refractory = 30000L;
        // Starting at index 1 and stopping one short of the end keeps env[i - 1] and env[i + 1] in
        // range.
        for (var i = Math.Max(first, 1); i + 1 < t.Length && t[i] < end; i++)
        {
            // On a flat top this picks its last sample, because the next value must be strictly
            // lower.
            if (env[i] >= threshold && env[i] >= env[i - 1] && env[i] > env[i + 1])
            {
                if (arrivals.Count > 0 && t[i] - arrivals[^1].Time < refractory)
                {
                    if (env[i] > arrivals[^1].Amp)
                    {
                        arrivals[^1] = new Arrival(t[i], env[i]);
                    }
                }
                else
                {
                    arrivals.Add(new Arrival(t[i], env[i]));
                }
            }
        }

        // Align each arrival to the earliest point within 5 ms before it that reaches half its amplitude.
        return arrivals.Select(a =>
        {
            // BinarySearch needs t in ascending order, which recorder stamps give.
            var j = Array.BinarySearch(t, a.Time);
            if (j < 0)
            {
                j = ~j;
            }

            var start2 = j;
            // Any sample within 5 ms that reaches half the amplitude moves the start back, even if
            // lower values lie between.
            for (var k = j; k > 0 && a.Time - t[k - 1] <= 50000; k--)
            {
                if (env[k - 1] >= 0.5 * a.Amp)
                {
                    start2 = k - 1;
                }
            }

            // Only the time moves to the ramp start; the amplitude stays the peak's.
            return new Arrival(t[start2], a.Amp);
        }).ToList();
    }

    static double Ms(long ticks100ns) => ticks100ns / 10000.0;

    static string Stats(IEnumerable<double> v)
    {
        var values = v.Where(double.IsFinite).OrderBy(x => x).ToArray();
        if (values.Length == 0)
        {
            return "n/a";
        }

        var mean = values.Average();
        // Sample standard deviation (n - 1). A single value gives 0 rather than dividing by zero.
        var sd = Math.Sqrt(values.Sum(x => (x - mean) * (x - mean)) / Math.Max(1, values.Length - 1));
        return $"median {values[values.Length / 2]:F1} ms (sd {sd:F1}, n={values.Length})";
    }

    /// <summary>(front lag ms, rear lag ms, dip ratio) for the first arrival and the first later one at least 5 ms apart with a clear dip between them, or <c>null</c>.</summary>
    static (double front, double rear, double dip)? TwoArrivals(long[] t, double[] env,
        List<Arrival> peaks, long click)
    {
        if (peaks.Count < 2)
        {
            return null;
        }

        // The first peak is taken as the front arrival, and later peaks are tried in order as the
        // rear.
        var a = peaks[0];
        foreach (var b in peaks.Skip(1))
        {
            // Candidates closer than 5 ms to the front cannot be told apart and are skipped.
            if (b.Time - a.Time < 50000)
            {
                continue;
            }

            // With no envelope sample strictly between the two peaks, dip stays at MaxValue and
            // the pair is rejected.
            double dip = double.MaxValue;
            for (var i = 0; i < t.Length; i++)
            {
                if (t[i] > a.Time && t[i] < b.Time)
                {
                    dip = Math.Min(dip, env[i]);
                }
            }

            // Dip relative to the weaker peak: below 0.5 means the envelope falls to under half
            // between them.
            var ratio = dip / Math.Min(a.Amp, b.Amp);
            if (ratio < 0.5)
            {
                return (Ms(a.Time - click), Ms(b.Time - click), ratio);
            }
        }

        return null;
    }

    /// <summary>
    /// Stage A: acoustic check at the seat with the headset microphone. A detector self-test and a microphone
    /// check run silently; the audible run measures front and rear acoustic lags and the rear-front gap with
    /// endpoint and process capture, and compares it with the prediction from the separate paths.
    /// </summary>
    static int Acoustic(string settingsPath, string folder, bool audible)
    {
        folder = Path.GetFullPath(folder);
        Directory.CreateDirectory(folder);
        var lines = new List<string>();
        // The file is rewritten on every note, so a crash or BLOCKED exit still leaves everything
        // noted so far.
        void Note(string s) { lines.Add(s); File.WriteAllLines(Path.Combine(folder, audible ? "stageA-results.txt" : "stageA-preparation.txt"), lines); }
        var pass = true;
        var settings = SettingsStore.LoadFrom(settingsPath);
        using var devices = new MMDeviceEnumerator();
        var layout = SpeakerLayouts.FromSettings(settings);
        foreach (var row in layout.Where(x => x.Location != SpeakerLocation.Original))
        {
            row.DefaultMix = SpeakerLocations.Mix(row.Location);
            row.GainPercent = SpeakerLocations.GainPercent(row.Location, settings.RearLevel, settings.RearBalance,
                settings.VerticalLevel);
        }

        var source = layout.Single(x => x.IsSource);
        using var sourceDevice = devices.GetDevice(source.EndpointId);
        var targets = layout.Where(x => !x.IsSource && x.Enabled && !x.Muted && x.EndpointId != "DISABLED")
            .Select(x => new PhysicalOutputTarget(x, devices.GetDevice(x.EndpointId))).ToArray();
        var headset = devices.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active)
            .FirstOrDefault(d => d.FriendlyName.Contains("Wireless Stereo Headset"));
        Note($"Stage A {(audible ? "AUDIBLE RUN" : "PREPARATION (silent)")} {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        Note($"Front: {sourceDevice.FriendlyName} (Marantz delay 10 ms, external, unchanged) | Lite: " +
             $"{string.Join(", ", targets.Select(t => $"{t.Setting.Name}={t.Device.FriendlyName} gain {t.Setting.GainPercent}% mix {t.Setting.DefaultMix}"))} | master {settings.MasterLevel}% | buffer {settings.OutputBuffer} ms");
        if (headset == null)
        {
            Note("BLOCKED: headset microphone 'Wireless Stereo Headset' is not active.");
            return 2;
        }

        Note($"Microphone: {headset.FriendlyName}, mix format {headset.AudioClient.MixFormat}");

        // ---- Detector self-test (silent): a click 20 ms after the window start and an overlapping pair 45/47 ms later ----
        var rate = headset.AudioClient.MixFormat.SampleRate;
        // Fixed seed so the self-test signal, including the noise tails, is the same on every run.
        var rnd = new Random(7);
        var length = rate;  // 1 s
        var noise = new float[length];
        var stamps = new long[length];
        for (var i = 0; i < length; i++)
        {
            // The synthetic stamps start at 0 and step by 1 / rate in 100 ns units.
            stamps[i] = (long)i * 10000000 / rate;
            noise[i] = (float)((rnd.NextDouble() * 2 - 1) * 0.0005);
        }

        void AddClick(double atMs, double amp)
        {
            // 2 ms Hann burst at 2 kHz, followed by a 50 ms decaying noise tail at 8 %
            var s = (int)(atMs * rate / 1000.0);
            var len = (int)(rate * 2 / 1000.0);
            for (var i = 0; i < len && s + i < length; i++)
            {
                noise[s + i] += (float)(amp * (0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (len - 1))) *
                                        Math.Sin(2 * Math.PI * ClickHz * i / rate));
            }

            for (var i = 0; i < rate / 20 && s + len + i < length; i++)
            {
                // The tail decays with a 10 ms time constant and lasts 50 ms (rate / 20 samples).
                noise[s + len + i] += (float)(amp * 0.08 * Math.Exp(-i / (rate * 0.01)) * (rnd.NextDouble() * 2 - 1));
            }
        }

        // Clicks at 300, 345 and 347 ms. With the window starting at 280 ms, front is expected at
        // 20 ms and rear 45 ms later.
        AddClick(300, 0.05);
        AddClick(345, 0.02);
        // 2 ms apart, inside the 3 ms refractory period, so the pair must come out as one rear
        // arrival.
        AddClick(347, 0.02);  // the pair overlaps
        var (times, env) = ClickEnvelope(stamps, noise, rate);
        // 280 ms, so the quiet window (220 to 275 ms) lies before all three clicks.
        var quietStart = 2800000L;
        var selfTest = TwoArrivals(times, env, Arrivals(times, env, quietStart, quietStart + 3000000), quietStart);
        // Passes only if a pair was found, with the front within 1 ms of 20 and the gap within 1
        // ms of 45.
        var selfPass = selfTest is { } f && Math.Abs(f.front - 20) < 1 && Math.Abs(f.rear - f.front - 45) < 1;
        pass &= selfPass;
        Note($"{(selfPass ? "PASS" : "FAIL")}: detector self-test at {rate} Hz (front at 20 ms, two overlapping rear clicks 45/47 ms later): " +
             (selfTest is { } st ? $"front {st.front:F2} ms, rear-front gap {st.rear - st.front:F2} ms (expected 45), dip {st.dip:F2}" :
                 "not separated"));

        using var micRec = new Recorder("Mic", headset, loopback: false);
        var frontRec = new Recorder("Front", sourceDevice);
        var rears = targets.Select(t => new Recorder(t.Setting.Name, t.Device)).ToList();
        var exe = Environment.ProcessPath!;
        var results = new Dictionary<string, List<double>>();

        Process StartTone(MMDevice device, double gain, int seconds) => Process.Start(new ProcessStartInfo(exe)
        {
            UseShellExecute = false, CreateNoWindow = true,
            ArgumentList = { "--coexistence-signal", device.ID, gain.ToString(CultureInfo.InvariantCulture), seconds.ToString(), "2" }
        })!;

        (long[] times, double[] env) MicEnvelope(long from, long to)
        {
            // 100 ms before and 500 ms after, so Arrivals' 60 ms quiet window and its 300 ms
            // search after each click are covered.
            var stream = ToStream(micRec, from - 1000000, to + 5000000);
            lock (stream)
            {
                return ClickEnvelope(stream.T.ToArray(), stream.X.ToArray(), micRec.Rate);
            }
        }

        void Record(string key, double value)
        {
            if (!results.TryGetValue(key, out var list))
            {
                results[key] = list = new List<double>();
            }

            list.Add(value);
        }

        double Median(string key)
        {
            var values = results.GetValueOrDefault(key, new List<double>()).OrderBy(v => v).ToArray();
            return values.Length == 0 ? double.NaN : values[values.Length / 2];
        }

        using var router = new AudioRouter();
        try
        {
            // Microphone delivery (ambient quiet window)
            Thread.Sleep(ClickPeriodMs);
            var a0 = Now100ns();
            Thread.Sleep(3000);
            var a1 = Now100ns();
            var amb = ToStream(micRec, a0, a1);
            float[] window;
            lock (amb)
            {
                // ToStream pads by 200 ms on each side, so the samples are trimmed back to the
                // exact window here.
                window = amb.X.Where((v, i) => amb.T[i] >= a0 && amb.T[i] < a1).ToArray();
            }

            var rms = window.Length == 0 ? 0 : Math.Sqrt(window.Average(v => (double)v * v));
            // Needs more than 1 s worth of samples in 3 s and a non-zero RMS; an all-zero stream
            // fails.
            var micDelivering = window.Length > micRec.Rate && rms > 1e-7;
            pass &= micDelivering;
            Note($"{(micDelivering ? "PASS" : "FAIL")}: microphone delivers audio: {window.Length} samples in 3 s, " +
                 $"ambient {(rms > 0 ? 20 * Math.Log10(rms) : double.NegativeInfinity):F1} dBFS" +
                 (window.Length > 0 && rms <= 1e-7 ? " (all-zero: check the headset is switched on, awake and " +
                     "not hardware-muted; Windows microphone privacy may also block desktop apps)" : ""));
            Note($"PASS: endpoints open: Front loopback {frontRec.Rate} Hz, " +
                 string.Join(", ", rears.Select(j => $"{j.Name} loopback {j.Rate} Hz")));
            // The silent run ends here, before any signal process is started.
            if (!audible)
            {
                Note(pass ? "READY: run with 'acoustic' once the user confirms availability. Nothing was played." :
                    "NOT READY: see failures above. Nothing was played.");
                return pass ? 0 : 1;
            }

            // ---- Front only: acoustic lag and how often reflections fake a second arrival ----
            var signal = StartTone(sourceDevice, ClickGain, 9);
            Thread.Sleep(1200);
            var frontStart = Now100ns();
            Thread.Sleep(6000);
            var frontEnd = Now100ns();
            // The signal runs 9 s and 7.2 s have passed, so this waits for it to end before the
            // next endpoint plays.
            signal.WaitForExit(5000);
            var (frontTimes, frontEnv) = MicEnvelope(frontStart, frontEnd);
            // Click times come from the front loopback, not the microphone, so acoustic lags are
            // measured from the electrical onset.
            var clickTimes = OnsetsOf(frontRec, frontStart, frontEnd);
            var falseSecond = 0;
            foreach (var c in clickTimes)
            {
                var found = Arrivals(frontTimes, frontEnv, c, c + 3000000);
                if (found.Count > 0)
                {
                    Record("front acoustic", Ms(found[0].Time - c));
                }

                // With only the front playing, any second separated arrival can only be a
                // reflection.
                if (TwoArrivals(frontTimes, frontEnv, found, c) is { } z)
                {
                    falseSecond++;
                    Record("front-only false 2nd arrival ms", z.rear - z.front);
                }
            }

            Record("front-only false 2nd arrival %", clickTimes.Count == 0 ? 0 : 100.0 * falseSecond / clickTimes.Count);

            // ---- Each rear alone: acoustic lag ----
            foreach (var (target, rec) in targets.Zip(rears))
            {
                // The rear clicks are scaled by the master percentage. Example: master 80 gives
                // gain 0.08.
                var tone = StartTone(target.Device, ClickGain * settings.MasterLevel / 100.0, 6);
                Thread.Sleep(1200);
                var rearStart = Now100ns();
                Thread.Sleep(4000);
                var rearEnd = Now100ns();
                tone.WaitForExit(5000);
                var (rearTimes, rearEnv) = MicEnvelope(rearStart, rearEnd);
                foreach (var c in OnsetsOf(rec, rearStart, rearEnd))
                {
                    var found = Arrivals(rearTimes, rearEnv, c, c + 3000000);
                    if (found.Count > 0)
                    {
                        Record(target.Setting.Name + " acoustic", Ms(found[0].Time - c));
                    }
                }
            }

            // ---- Front clicks copied by Lite, endpoint and process capture alternating ----
            signal = StartTone(sourceDevice, ClickGain, 45);
            Thread.Sleep(1200);
            foreach (var processMode in new[] { false, true, false, true })
            {
                var mode = processMode ? "V6 process" : "V5 endpoint";
                router.SetLevels(settings.MasterLevel, settings.RearLevel, settings.RearBalance, settings.VerticalLevel);
                // Process mode captures the clicking signal process itself.
                router.Start(sourceDevice, targets, settings.OutputBuffer, processMode ? signal.Id : null, false);
                Thread.Sleep(1000);
                var runStart = Now100ns();
                Thread.Sleep(6000);
                var runEnd = Now100ns();
                router.Stop();
                Thread.Sleep(300);
                var (runTimes, runEnv) = MicEnvelope(runStart, runEnd);
                var frontClicks = OnsetsOf(frontRec, runStart, runEnd);
                var separated = 0;
                foreach (var c in frontClicks)
                {
                    // Each rear's first onset from 10 ms before to 300 ms after the front click.
                    // FirstOrDefault gives 0 when none, removed by the v > 0 filter.
                    var rearLags = rears.Select(j => OnsetsOf(j, c - 100000, c + 3000000).FirstOrDefault())
                        .Where(v => v > 0).Select(v => Ms(v - c)).ToList();
                    if (rearLags.Count > 0)
                    {
                        // The earliest rear is kept, since the microphone hears the first rear
                        // arrival.
                        Record(mode + " electrical rear-front", rearLags.Min());
                    }

                    if (TwoArrivals(runTimes, runEnv, Arrivals(runTimes, runEnv, c, c + 3000000), c) is { } two)
                    {
                        separated++;
                        Record(mode + " acoustic rear-front", two.rear - two.front);
                        Record(mode + " dip", two.dip);
                    }
                }

                Record(mode + " separated %", frontClicks.Count == 0 ? 0 : 100.0 * separated / frontClicks.Count);
            }

            try
            {
                signal.Kill();
            }
            catch
            {
            }

            Note("");
            foreach (var (key, values) in results)
            {
                Note($"{key,-36} {Stats(values)}");
            }

            var v5 = Median("V5 endpoint acoustic rear-front");
            var v6 = Median("V6 process acoustic rear-front");
            // The smallest median over the rears is taken as the rear acoustic lag; NaN if no rear
            // was measured.
            var rearAcoustic = targets.Select(t => Median(t.Setting.Name + " acoustic")).Where(double.IsFinite)
                .DefaultIfEmpty(double.NaN).Min();
            // Predicted gap = electrical rear-front + rear acoustic - front acoustic. Example: 30
            // + 8 - 5 = 33 ms.
            var predictedV5 = Median("V5 endpoint electrical rear-front") + rearAcoustic - Median("front acoustic");
            var predictedV6 = Median("V6 process electrical rear-front") + rearAcoustic - Median("front acoustic");
            Note("");
            Note($"Predicted from separate paths: V5 {predictedV5:F1} ms, V6 {predictedV6:F1} ms (electrical rear-front + rear acoustic - front acoustic)");
            Note($"MEASURED at the seat (rear arrives after front, + = rear later): V5 {v5:F1} ms, V6 {v6:F1} ms, difference V6-V5 {v6 - v5:F1} ms");
            var separates = Median("V5 endpoint separated %") >= 80 && Median("V6 process separated %") >= 80 &&
                            Median("front-only false 2nd arrival %") <= 20;
            Note($"{(separates ? "PASS" : "FAIL")}: microphone separates the two arrivals in >=80% of clicks (V5 {Median("V5 endpoint separated %"):F0}%, V6 {Median("V6 process separated %"):F0}%) and reflections alone fake a second arrival in <=20% (front-only {Median("front-only false 2nd arrival %"):F0}%)");
            // A NaN median makes a comparison false, so a missing measurement shows CHECK.
            var agrees = Math.Abs(v5 - predictedV5) <= 5 && Math.Abs(v6 - predictedV6) <= 5;
            Note((agrees ? "PASS" : "CHECK") + ": direct two-arrival measurement agrees with the separate-path prediction within 5 ms");
            // The audible run's exit code depends only on the separation and agreement results.
            separates &= agrees;
            return separates ? 0 : 1;
        }
        catch (Exception ex)
        {
            Note("FAIL: " + ex);
            return 1;
        }
        finally
        {
            router.Stop();
            micRec.Dispose();
            frontRec.Dispose();
            foreach (var rec in rears)
            {
                rec.Dispose();
            }

            foreach (var target in targets)
            {
                target.Device.Dispose();
            }
        }
    }

    /// <summary>
    /// Click calibration through MainForm: the click starts its own Lite, rear delays move only their output,
    /// Solo works, stopping the click leaves Wired Stereo alone, and Spatial refuses or stops the click.
    /// </summary>
    static int ClickCalibration(string folder)
    {
        folder = Path.GetFullPath(folder);
        Directory.CreateDirectory(folder);
        var lines = new List<string>();
        var pass = true;
        void Note(string s) { lines.Add(s); File.WriteAllLines(Path.Combine(folder, "click-calibration-results.txt"), lines); }
        void Check(string name, bool ok, string detail) { pass &= ok; Note($"{(ok ? "PASS" : "FAIL")}: {name} | {detail}"); }
        var settings = SettingsStore.Load();
        using var devices = new MMDeviceEnumerator();
        var layout = SpeakerLayouts.FromSettings(settings);
        using var frontDevice = devices.GetDevice(layout.Single(x => x.Id == "front-stereo").EndpointId);
        var rows = new[] { "rear-left", "rear-right", "under" }.Select(id => layout.Single(x => x.Id == id)).ToArray();
        var frontRec = new Recorder("Front", frontDevice);
        var recs = rows.Select(r => new Recorder(r.Name, devices.GetDevice(r.EndpointId))).ToArray();
        Note($"V6 CLICK through Lite, endpoint checks {DateTime.Now:yyyy-MM-dd HH:mm:ss} | saved delays L/R/Lower {settings.LeftDelay}/{settings.RightDelay}/{settings.VerticalDelay} ms, buffer {settings.OutputBuffer} ms");
        var channel = new SpatialControlChannel($@"Local\CalvaToClickCal_{Guid.NewGuid():N}");
        using var core = new MainForm(null, true, channel, null);
        _ = core.Handle;

        (bool, bool, bool, string, string) Step(string s)
        {
            // Tuple: router running, calibration Lite running, clicking, button text, refusal
            // reason (null when not refused).
            var state = core.ClickCalibrationForTest(s);
            Note($"     step {s,-22} -> router {state.Item1}, calibration-Lite {state.Item2}, clicking {state.Item3}, button '{state.Item4}'{(state.Item5 == null ? "" : ", refused: " + state.Item5)}");
            return state;
        }

        (int fronts, double[] lag, int[] count, int[] extra) Measure(string name, int ms)
        {
            // Pumped rather than slept, so the form's timers and handlers keep running while audio
            // is recorded.
            Pump(800);
            var from = Now100ns();
            Pump(ms);
            var to = Now100ns();
            var t0 = Onsets(ToStream(frontRec, from, to), from, to);
            var lag = new double[recs.Length];
            var count = new int[recs.Length];
            var extra = new int[recs.Length];
            for (var k = 0; k < recs.Length; k++)
            {
                // Rear onsets are searched up to 300 ms past the window, and those before the
                // first front click are dropped.
                var on = Onsets(ToStream(recs[k], from - 3000000, to + 3000000), from, to + 3000000)
                    .Where(o => t0.Count == 0 || o >= t0[0]).ToList();
                count[k] = on.Count;
                // The first rear onset within 300 ms after each front click; -1 marks a miss.
                var matched = t0.Select(t => on.Where(o => o >= t && o <= t + 3000000).DefaultIfEmpty(-1L).First()).ToList();
                var lags = t0.Zip(matched, (t, o) => o > 0 ? Ms(o - t) : double.NaN).Where(double.IsFinite).OrderBy(v => v).ToArray();
                lag[k] = lags.Length == 0 ? double.NaN : lags[lags.Length / 2];
                // Onsets not matched to any front click count as extra. Distinct stops one onset
                // matched by two front clicks from counting twice.
                extra[k] = Math.Max(0, on.Count - matched.Where(o => o > 0).Distinct().Count());
            }

            Note($"     {name,-34} front clicks {t0.Count} | " +
                 string.Join(" | ", rows.Select((r, i) => $"{r.Name}: {count[i]} clicks, lag {lag[i]:F1} ms, extra {extra[i]}")));
            return (t0.Count, lag, count, extra);
        }

        try
        {
            Step("devices");
            var state = Step("click");
            Check("CLICK starts Lite itself (no Wired Stereo), button unchanged",
                state.Item1 && state.Item2 && state.Item3 && state.Item4 == "START WIRED STEREO", $"{state}");
            var all = Measure("no Solo (all outputs)", 4000);
            // Counts may differ by one from the front count, because a window edge can cut a click
            // or its copy.
            Check("all outputs: every rear gets one copy per front click, no duplicates",
                all.fronts >= 3 && all.count.All(c => c >= all.fronts - 1 && c <= all.fronts + 1) && all.extra.All(e => e == 0),
                $"front {all.fronts}, rears {string.Join("/", all.count)}, extra {string.Join("/", all.extra)}");
            foreach (var delay in new[] { 10, 25, 40, 50, 100, 200 })
            {
                state = Step($"rear-left-delay:{delay}");
                var moved = Measure($"Rear Left delay {delay} ms", 4000);
                // Shift of Rear Left relative to Lower, minus the same difference in the baseline
                // taken at the saved Rear Left delay, plus that saved delay. Example: saved 0,
                // baseline 40 - 30 = 10, now 95 - 35 = 60, so added 50 ms.
                var left = moved.lag[0] - moved.lag[2] - (all.lag[0] - all.lag[2]) + settings.LeftDelay;
                var right = moved.lag[1] - moved.lag[2] - (all.lag[1] - all.lag[2]);
                Check($"Rear Left delay {delay} ms moves only Rear Left by {delay} ms (±3, relative to Lower), no duplicates",
                    Math.Abs(left - delay) <= 3 && Math.Abs(right) <= 3 && moved.extra.All(e => e == 0) && state.Item2,
                    $"Rear Left +{left:F1} ms, Rear Right {right:+0.0;-0.0} ms (relative to Lower); common shift of all outputs this start {moved.lag[2] - all.lag[2]:+0.0;-0.0} ms");
            }

            // Restores the saved Rear Left delay before the Solo steps.
            Step($"rear-left-delay:{settings.LeftDelay}");
            state = Step("solo:rear-left");
            var solo = Measure("Solo Rear Left", 4000);
            Check("Solo Rear Left: Front plus Rear Left only",
                solo.fronts >= 3 && solo.count[0] >= solo.fronts - 1 && solo.count[1] == 0 && solo.count[2] == 0 && state.Item2,
                $"front {solo.fronts}, rears {string.Join("/", solo.count)}");
            state = Step("solo:front");
            var soloFront = Measure("Solo Front", 3000);
            // Solo Front must leave the router stopped, not just silent.
            Check("Solo Front: Front only, no Lite copies", soloFront.fronts >= 2 && soloFront.count.All(c => c == 0) && !state.Item1,
                $"front {soloFront.fronts}, rears {string.Join("/", soloFront.count)}, router {state.Item1}");
            Step("solo:none");
            var back = Measure("Solo off again", 3000);
            Check("Solo off: all outputs again", back.count.All(c => c >= back.fronts - 1) && back.extra.All(e => e == 0),
                "rears " + string.Join("/", back.count));
            state = Step("stop-click");
            var stopped = Measure("CLICK stopped", 2000);
            Check("STOP CLICK: click and its Lite both stop; Wired Stereo untouched",
                !state.Item1 && !state.Item2 && !state.Item3 && stopped.fronts == 0 && state.Item4 == "START WIRED STEREO",
                $"{state}, front clicks {stopped.fronts}");
            Step("wired");
            state = Step("click");
            var wired = Measure("Wired Stereo on, then CLICK", 4000);
            Check("with Wired Stereo on: user's Lite does the copying, one copy per click",
                state.Item1 && !state.Item2 && wired.count.All(c => c >= wired.fronts - 1 && c <= wired.fronts + 1) && wired.extra.All(e => e == 0),
                $"front {wired.fronts}, rears {string.Join("/", wired.count)}");
            state = Step("stop-click");
            Check("STOP CLICK leaves the user's Wired Stereo running", state.Item1 && !state.Item2 && state.Item4 == "STOP WIRED STEREO",
                $"{state}");
            Step("stop-wired");
            using (channel.Acquire(new SpatialControlSnapshot(100, 100, 0, 100, 0, 0, 0)))
            {
                state = Step("click");
                Check("Spatial active: CLICK is refused", !state.Item3 && !state.Item1 && state.Item5 != null, $"{state}");
            }

            // The click starts while Spatial is free, then Spatial takes over, and the tick must
            // stop the click.
            Step("click");
            using (channel.Acquire(new SpatialControlSnapshot(100, 100, 0, 100, 0, 0, 0)))
            {
                state = Step("tick");
                Check("Spatial becoming active stops a click calibration and its Lite", !state.Item3 && !state.Item1 && !state.Item2,
                    $"{state}");
            }
        }
        catch (Exception ex)
        {
            pass = false;
            Note("FAIL: " + ex);
        }
        finally
        {
            try
            {
                // A final tick in cleanup; any exception is swallowed so the recorders are still
                // disposed.
                core.ClickCalibrationForTest("tick");
            }
            catch
            {
            }

            frontRec.Dispose();
            foreach (var rec in recs)
            {
                rec.Dispose();
            }
        }

        Note("RESULT: " + (pass ? "PASS" : "FAIL"));
        return pass ? 0 : 1;
    }

    /// <summary>
    /// Rear delay accuracy: Rear Left = d, Rear Right = 200 - d, Lower = 0 as reference, each setting started twice
    /// in endpoint and in process capture; checks the added delay, restart spread, doubled and missing copies.
    /// </summary>
    static int DelayAccuracy(string settingsPath, string folder)
    {
        folder = Path.GetFullPath(folder);
        Directory.CreateDirectory(folder);
        var lines = new List<string>();
        void Note(string s) { lines.Add(s); File.WriteAllLines(Path.Combine(folder, "delay-accuracy-results.txt"), lines); }
        var pass = true;
        var settings = SettingsStore.LoadFrom(settingsPath);
        using var devices = new MMDeviceEnumerator();
        var layout = SpeakerLayouts.FromSettings(settings);
        foreach (var row in layout.Where(x => x.Location != SpeakerLocation.Original))
        {
            row.DefaultMix = SpeakerLocations.Mix(row.Location);
            row.GainPercent = SpeakerLocations.GainPercent(row.Location, settings.RearLevel, settings.RearBalance,
                settings.VerticalLevel);
        }

        using var sourceDevice = devices.GetDevice(layout.Single(x => x.IsSource).EndpointId);
        var rows = new[] { "rear-left", "rear-right", "under" }.Select(id => layout.Single(x => x.Id == id)).ToArray();
        var devs = rows.Select(r => devices.GetDevice(r.EndpointId)).ToArray();
        var native = Process.Start(new ProcessStartInfo(Environment.ProcessPath!)
        {
            UseShellExecute = false, CreateNoWindow = true,
            ArgumentList = { "--coexistence-signal", sourceDevice.ID, "0.1", "300", "2" }
        })!;
        Thread.Sleep(800);
        var frontRec = new Recorder("Front", sourceDevice);
        var recs = devs.Select((d, i) => new Recorder(rows[i].Name, d)).ToArray();
        using var router = new AudioRouter();
        Exception? failure = null;
        // Only the first router failure is kept, and it fails every setting checked after it.
        router.Failed += e => failure ??= e;
        Note($"Rear-delay fix acceptance {DateTime.Now:yyyy-MM-dd HH:mm:ss} | Rear Left = d, Rear Right = 200-d, Lower = 0 (reference) | each setting started twice");
        try
        {
            foreach (var processMode in new[] { false, true })
            {
                var mode = processMode ? "V6 process capture" : "V5 endpoint capture";
                // Reset per mode, so each mode's offsets come from its own d = 0 setting.
                double[]? reference = null;
                foreach (var delay in new[] { 0, 10, 25, 40, 50, 100, 200 })
                {
                    var runs = new List<double[]>();
                    var doubled = 0;
                    var missing = 0;
                    for (var run = 0; run < 2; run++)
                    {
                        var targets = rows.Select((r, i) =>
                        {
                            var copy = r.Copy();
                            // Rear Left d, Rear Right 200 - d, Lower 0, so the delay sum stays 200
                            // ms while the two rears move in opposite directions.
                            copy.DelayMs = i == 0 ? delay : i == 1 ? 200 - delay : 0;
                            return new PhysicalOutputTarget(copy, devs[i]);
                        }).ToArray();
                        router.SetLevels(settings.MasterLevel, settings.RearLevel, settings.RearBalance, settings.VerticalLevel);
                        router.Start(sourceDevice, targets, settings.OutputBuffer, processMode ? native.Id : null, false);
                        Thread.Sleep(900);
                        var from = Now100ns();
                        Thread.Sleep(2600);
                        var to = Now100ns();
                        router.Stop();
                        Thread.Sleep(250);
                        // Front clicks in the last 300 ms are dropped so their delayed copies
                        // still fall inside the rear windows.
                        var t0 = Onsets(ToStream(frontRec, from, to), from, to).Where(t => t <= to - 3000000).ToList();
                        var lags = new double[3];
                        for (var k = 0; k < 3; k++)
                        {
                            var on = Onsets(ToStream(recs[k], from - 3000000, to + 3000000), from, to + 3000000)
                                .Where(o => t0.Count > 0 && o >= t0[0] && o < t0[^1] + 4500000).ToList();
                            var matched = t0.Select(t => on.Where(o => o >= t && o < t + 4500000).DefaultIfEmpty(-1L).First()).ToList();
                            missing += matched.Count(h => h < 0);
                            doubled += Math.Max(0, on.Count - matched.Count(h => h > 0));
                            var sorted = t0.Zip(matched, (t, h) => h > 0 ? Ms(h - t) : double.NaN).Where(double.IsFinite).OrderBy(v => v).ToArray();
                            lags[k] = sorted.Length == 0 ? double.NaN : sorted[sorted.Length / 2];
                        }

                        runs.Add(lags);
                    }

                    var first = Added(runs[0]);
                    var second = Added(runs[1]);
                    reference ??= first;
                    // Added Rear Left is its mean gap to Lower minus the gap at the first setting
                    // (d = 0). Example: reference 8 ms and a mean of 58 ms give added 50 ms.
                    var addedLeft = (first[0] + second[0]) / 2 - reference[0];
                    // Reference Rear Right was run with 200 ms, so subtracting 200 leaves its
                    // device offset. Example: reference gap 212 ms gives offset 12; a mean gap of
                    // 162 ms at d = 50 then gives added 150, which is checked against 200 - 50.
                    var addedRight = (first[1] + second[1]) / 2 - (reference[1] - 200);
                    // Each setting also needs the two starts to agree within 3 ms, with no doubled
                    // or missing copies.
                    var ok = Math.Abs(addedLeft - delay) <= 3 && Math.Abs(addedRight - (200 - delay)) <= 3 &&
                             Math.Abs(first[0] - second[0]) <= 3 && Math.Abs(first[1] - second[1]) <= 3 &&
                             doubled == 0 && missing == 0 && failure == null;
                    pass &= ok;
                    Note($"{(ok ? "PASS" : "FAIL")}: {mode,-20} Rear Left {delay,3} ms -> added {addedLeft,6:F1} | Rear Right {200 - delay,3} ms -> added {addedRight,6:F1} | restart spread RL {Math.Abs(first[0] - second[0]):F1} RR {Math.Abs(first[1] - second[1]):F1} ms | doubled {doubled}, missing {missing}");
                }
            }
        }
        catch (Exception ex)
        {
            pass = false;
            Note("FAIL: " + ex);
        }
        finally
        {
            router.Stop();
            try
            {
                native.Kill();
            }
            catch
            {
            }

            frontRec.Dispose();
            foreach (var rec in recs)
            {
                rec.Dispose();
            }

            foreach (var dev in devs)
            {
                dev.Dispose();
            }
        }

        Note("RESULT: " + (pass ? "PASS" : "FAIL"));
        return pass ? 0 : 1;

        // Both lags are taken relative to Lower, so any timing shared by all outputs in a run,
        // like the front capture path or the start phase, cancels out.
        static double[] Added(double[] lags) => new[] { lags[0] - lags[2], lags[1] - lags[2] };
    }

    /// <summary>Checks that MainForm reloads the saved delays for the click calibration and reports the delivered rear lags.</summary>
    static int ClickReload(string folder)
    {
        folder = Path.GetFullPath(folder);
        Directory.CreateDirectory(folder);
        var lines = new List<string>();
        var pass = true;
        var settings = SettingsStore.Load();
        using var devices = new MMDeviceEnumerator();
        var layout = SpeakerLayouts.FromSettings(settings);
        using var frontDevice = devices.GetDevice(layout.Single(x => x.Id == "front-stereo").EndpointId);
        var rows = new[] { "rear-left", "rear-right", "under" }.Select(id => layout.Single(x => x.Id == id)).ToArray();
        var frontRec = new Recorder("Front", frontDevice);
        var recs = rows.Select(r => new Recorder(r.Name, devices.GetDevice(r.EndpointId))).ToArray();
        var channel = new SpatialControlChannel($@"Local\CalvaToClickReload_{Guid.NewGuid():N}");
        using var core = new MainForm(null, true, channel, null);
        _ = core.Handle;
        try
        {
            core.ClickCalibrationForTest("devices");
            core.ClickCalibrationForTest("click");
            Pump(1000);
            var from = Now100ns();
            Pump(4000);
            var to = Now100ns();
            var t0 = Onsets(ToStream(frontRec, from, to), from, to);
            var lags = new double[3];
            for (var k = 0; k < 3; k++)
            {
                var on = Onsets(ToStream(recs[k], from - 3000000, to + 3000000), from, to + 3000000);
                var sorted = t0.Zip(t0.Select(t => on.Where(o => o >= t && o < t + 4500000).DefaultIfEmpty(-1L).First()),
                        (t, o) => o > 0 ? Ms(o - t) : double.NaN)
                    .Where(double.IsFinite).OrderBy(v => v).ToArray();
                lags[k] = sorted.Length == 0 ? double.NaN : sorted[sorted.Length / 2];
            }

            core.ClickCalibrationForTest("stop-click");
            var left = lags[0] - lags[2];
            var right = lags[1] - lags[2];
            // Reported only. Apart from an exception there is no pass criterion, and the lags
            // include the device offsets.
            lines.Add($"Saved delays L/R/Lower {settings.LeftDelay}/{settings.RightDelay}/{settings.VerticalDelay} ms reloaded by MainForm; CLICK delivered Rear Left {left:F1}, Rear Right {right:F1} ms relative to Lower (device offsets of the 0 ms run in delay-accuracy apply)");
        }
        catch (Exception ex)
        {
            pass = false;
            lines.Add("FAIL: " + ex);
        }
        finally
        {
            frontRec.Dispose();
            foreach (var rec in recs)
            {
                rec.Dispose();
            }
        }

        File.WriteAllLines(Path.Combine(folder, "click-reload-results.txt"), lines);
        return pass ? 0 : 1;
    }

    /// <summary>Capture Source coexistence through MainForm, optionally with a capture device that is also a Spatial output.</summary>
    static int CaptureCoexistUi(string folder, bool expectConflict)
    {
        folder = Path.GetFullPath(folder);
        Directory.CreateDirectory(folder);
        var lines = new List<string>();
        var pass = true;
        void Check(string name, bool ok, string detail)
        {
            pass &= ok;
            lines.Add($"{(ok ? "PASS" : "FAIL")}: {name} | {detail}");
            // The file is rewritten after every check so partial results survive a crash.
            File.WriteAllLines(Path.Combine(folder, "capture-coexist-ui-results.txt"), lines);
        }

        var settings = SettingsStore.Load();
        lines.Add($"Capture Source coexistence (MainForm) {DateTime.Now:yyyy-MM-dd HH:mm:ss} | capture source {settings.CaptureSourceDeviceId}");
        var channel = new SpatialControlChannel("Local\\CalvaToCaptureCoexist_" + Guid.NewGuid().ToString("N"));
        using var form = new MainForm(null, true, channel, null);
        _ = form.Handle;
        try
        {
            var state = form.CaptureCoexistForTest("devices");
            Check("Idle: Lite off, routing unlocked", !state.Item1 && state.Item5, $"{state}");
            if (expectConflict)
            {
                // The conflict case sets Lower to none and points the capture source at Lower's
                // saved device, so the capture device is also a Spatial output.
                var lowerId = SpeakerLayouts.FromSettings(settings).Single(x => x.Id == "under").EndpointId;
                form.CaptureCoexistForTest("under:none");
                state = form.CaptureCoexistForTest("capture:" + lowerId);
                lines.Add("     on screen: Lower = NONE, capture source = saved Lower device " + lowerId);
            }

            // The snapshot starts from the saved levels and delays, so Spatial's view matches the
            // settings before the live changes.
            using (var owner = channel.Acquire(new SpatialControlSnapshot(settings.MasterLevel, settings.RearLevel, settings.RearBalance,
                       settings.VerticalLevel, settings.LeftDelay, settings.RightDelay, settings.VerticalDelay)))
            {
                state = form.CaptureCoexistForTest("live");
                if (expectConflict)
                {
                    Check("Feedback guard: capture device is a Spatial output -> Lite refused beside Spatial",
                        !state.Item1 && !state.Item3 && state.Item7 != null, $"{state}");
                }
                else
                {
                    Check("Spatial Live starts -> Lite runs beside it, capturing the capture device (not Assetto-only)",
                        state.Item1 && !state.Item2 && state.Item3 && state.Item4, $"{state}");
                    state = form.CaptureCoexistForTest("tick");
                    Check("Ownership tick keeps Lite running beside Spatial", state.Item1 && state.Item4, $"{state}");
                    Check("Routing locked during Spatial Live; delays stay adjustable", !state.Item5 && state.Item6, $"{state}");
                    state = form.CaptureCoexistForTest("rear-left-delay:30");
                    // TryRead shows what Spatial currently sees, which is how the live delay
                    // change is checked.
                    owner.TryRead(out var afterDelay);
                    Check("Delay change during Spatial Live: Spatial receives it live, Lite restarts alone and keeps running",
                        state.Item1 && state.Item4 && afterDelay.RearLeftDelayMs == 30 && channel.IsActive,
                        $"{state}, Spatial sees Rear Left {afterDelay.RearLeftDelayMs} ms");
                    state = form.CaptureCoexistForTest("master:50");
                    owner.TryRead(out var afterLevel);
                    Check("Level change during Spatial Live: Spatial receives it live, Lite keeps running",
                        state.Item1 && afterLevel.MasterLevel == 50 && channel.IsActive, $"{state}, Spatial sees master {afterLevel.MasterLevel}");
                    // The saved delay and master level are restored before the session is
                    // released.
                    form.CaptureCoexistForTest($"rear-left-delay:{settings.LeftDelay}");
                    form.CaptureCoexistForTest($"master:{settings.MasterLevel}");
                }
            }

            // The using has released the Spatial session, so this step sees Spatial ended.
            state = form.CaptureCoexistForTest("live-ended");
            if (!expectConflict)
            {
                Check("Spatial ends -> Lite carries on as Wired Stereo, routing unlocked", state.Item1 && !state.Item3 && state.Item5, $"{state}");
            }

            state = form.CaptureCoexistForTest("stop");
            Check("User stop -> everything off", !state.Item1 && !state.Item3, $"{state}");
        }
        catch (Exception ex)
        {
            pass = false;
            lines.Add("FAIL: " + ex);
        }

        lines.Add("RESULT: " + (pass ? "PASS" : "FAIL"));
        File.WriteAllLines(Path.Combine(folder, "capture-coexist-ui-results.txt"), lines);
        return pass ? 0 : 1;
    }

    /// <summary>
    /// Beside a real Spatial runtime: its default-device stream stays silent, it never plays to the capture device,
    /// and Lite in capture-device mode copies a stand-in game to the rear outputs.
    /// </summary>
    static int FmodSilence(string settingsPath, string folder, int runtimePid, int seconds)
    {
        folder = Path.GetFullPath(folder);
        Directory.CreateDirectory(folder);
        var lines = new List<string>();
        var pass = true;
        void Check(string name, bool ok, string detail) { pass &= ok; lines.Add($"{(ok ? "PASS" : "FAIL")}: {name} | {detail}"); }
        var settings = SettingsStore.LoadFrom(settingsPath);
        using var devices = new MMDeviceEnumerator();
        var layout = SpeakerLayouts.FromSettings(settings);
        foreach (var row in layout.Where(x => x.Location != SpeakerLocation.Original))
        {
            row.DefaultMix = SpeakerLocations.Mix(row.Location);
            row.GainPercent = SpeakerLocations.GainPercent(row.Location, settings.RearLevel, settings.RearBalance,
                settings.VerticalLevel);
        }

        using var captureDevice = devices.GetDevice(settings.CaptureSourceDeviceId);
        var defaultDevice = devices.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        var targets = new[] { "rear-left", "rear-right", "under" }.Select(id => layout.Single(x => x.Id == id)).ToArray()
            .Select(r => new PhysicalOutputTarget(r, devices.GetDevice(r.EndpointId))).ToArray();
        // Enumerated once; render endpoints that appear during the run are not swept.
        var renderDevices = devices.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active).ToList();
        // 0 when no process named acs runs, and the acsPid > 0 test then keeps that label unused.
        var acsPid = Process.GetProcessesByName("acs").Select(p => p.Id).FirstOrDefault();
        lines.Add($"FMOD silence + capture-device Lite beside a real Spatial runtime {DateTime.Now:yyyy-MM-dd HH:mm:ss} | runtime pid {runtimePid}, acs pid {acsPid}, Windows default {defaultDevice.FriendlyName}, capture (simulated VF) {captureDevice.FriendlyName}");
        var signal = Process.Start(new ProcessStartInfo(Environment.ProcessPath!)
        {
            UseShellExecute = false, CreateNoWindow = true,
            ArgumentList = { "--coexistence-signal", captureDevice.ID, "0.1", (seconds + 10).ToString(), "2" }
        })!;
        Thread.Sleep(800);
        var captureRec = new Recorder("Capture device", captureDevice);
        var rearRecs = targets.Select(t => new Recorder(t.Setting.Name, t.Device)).ToArray();
        using var router = new AudioRouter();
        var peaks = new Dictionary<string, double>();
        var seen = new HashSet<string>();
        try
        {
            router.SetLevels(settings.MasterLevel, settings.RearLevel, settings.RearBalance, settings.VerticalLevel);
            router.Start(captureDevice, targets, settings.OutputBuffer, null, false);
            Thread.Sleep(800);
            var from = Now100ns();
            var until = Environment.TickCount64 + seconds * 1000L;
            var sweeps = 0;
            while (Environment.TickCount64 < until)
            {
                foreach (var device in renderDevices)
                {
                    var manager = device.AudioSessionManager;
                    // Refreshed on every sweep so sessions opened during the run are seen.
                    manager.RefreshSessions();
                    var sessions = manager.Sessions;
                    for (var i = 0; i < sessions.Count; i++)
                    {
                        var session = sessions[i];
                        var pid = session.GetProcessID;
                        var who = pid == runtimePid ? "Spatial runtime" : pid == acsPid && acsPid > 0 ? "Assetto" : null;
                        if (who != null)
                        {
                            var key = who + " on " + device.FriendlyName;
                            seen.Add(key);
                            // MasterPeakValue is linear 0..1, and only the largest value seen per
                            // process and device is kept.
                            peaks[key] = Math.Max(peaks.GetValueOrDefault(key), session.AudioMeterInformation.MasterPeakValue);
                        }
                    }
                }

                sweeps++;
                Thread.Sleep(25);
            }

            var to = Now100ns();
            router.Stop();
            lines.Add($"     session meter sweeps: {sweeps} over {seconds} s");
            foreach (var key in seen.OrderBy(x => x))
            {
                lines.Add($"     max peak  {key,-70} {peaks[key]:F4}");
            }

            var defaultKey = "Spatial runtime on " + defaultDevice.FriendlyName;
            // 0.001 linear is about -60 dBFS.
            var playing = targets.Any(t => peaks.GetValueOrDefault("Spatial runtime on " + t.Device.FriendlyName) > 0.001);
            Check("Spatial runtime is live and playing on its JBL outputs", playing,
                string.Join(", ", targets.Select(t => $"{t.Device.FriendlyName} {peaks.GetValueOrDefault("Spatial runtime on " + t.Device.FriendlyName):F4}")));
            // Passes only when a runtime session exists on the default device and its peak is
            // exactly zero.
            Check("FMOD's default-device stream is silent (runtime session on the Windows default device)",
                seen.Contains(defaultKey) && peaks[defaultKey] == 0,
                seen.Contains(defaultKey) ? $"{defaultKey}: max peak {peaks[defaultKey]:F6} over {sweeps} sweeps" : "runtime has no session on the default device (nothing it could feed back)");
            var capturePeak = peaks.GetValueOrDefault("Spatial runtime on " + captureDevice.FriendlyName);
            Check("Spatial runtime never plays to the capture device", capturePeak == 0, $"max peak {capturePeak:F6}");
            var t0 = Onsets(ToStream(captureRec, from, to), from, to).Where(t => t <= to - 3000000).ToList();
            var copied = rearRecs.Select(r =>
            {
                var stream = ToStream(r, from, to + 3000000);
                long[] times;
                float[] samples;
                lock (stream)
                {
                    times = stream.T.ToArray();
                    samples = stream.X.ToArray();
                }

                var (envTimes, env) = ClickEnvelope(times, samples, r.Rate);
                if (env.Length == 0)
                {
                    return 0;
                }

                // The median of the whole envelope serves as the noise floor, so a rear counts a
                // click when the envelope peak within 300 ms is over 6 times that.
                var median = env.OrderBy(v => v).ToArray()[env.Length / 2];
                return t0.Count(t =>
                {
                    double peak = 0;
                    for (var i = 0; i < envTimes.Length; i++)
                    {
                        if (envTimes[i] >= t && envTimes[i] < t + 3000000)
                        {
                            peak = Math.Max(peak, env[i]);
                        }
                    }

                    return peak > 6 * median;
                });
            }).ToArray();
            // Needs at least 10 clicks, and every rear must have copied all but at most one.
            Check("Lite (capture-device mode) copies the stand-in game to the JBLs while Spatial plays",
                t0.Count >= 10 && copied.All(c => c >= t0.Count - 1), $"stand-in clicks {t0.Count}, copied {string.Join("/", copied)}");
        }
        catch (Exception ex)
        {
            pass = false;
            lines.Add("FAIL: " + ex);
        }
        finally
        {
            router.Stop();
            try
            {
                signal.Kill();
            }
            catch
            {
            }

            captureRec.Dispose();
            foreach (var rec in rearRecs)
            {
                rec.Dispose();
            }

            foreach (var target in targets)
            {
                target.Device.Dispose();
            }
        }

        lines.Add("RESULT: " + (pass ? "PASS" : "FAIL"));
        File.WriteAllLines(Path.Combine(folder, "fmod-silence-results.txt"), lines);
        return pass ? 0 : 1;
    }

    static Stream ToStream(Recorder r, long from, long to)
    {
        var stream = new Stream();
        lock (r.Samples)
        {
            for (var d = 0; d < r.Stamps.Count; d++)
            {
                var first = r.Stamps[d].Item2;
                // A packet runs from its stamp's sample index to the next stamp's; the last packet
                // runs to the end of Samples.
                var end = d + 1 < r.Stamps.Count ? r.Stamps[d + 1].Item2 : r.Samples.Count;
                for (var g = first; g < end; g++)
                {
                    // The sample time is the packet stamp plus offset / rate. Example: sample 480
                    // at 48 kHz is +100000, i.e. 10 ms.
                    var time = r.Stamps[d].Item1 + (long)((g - first) * 1e7 / r.Rate);
                    // Keeps 200 ms on each side, so callers filter the exact window again.
                    if (time >= from - 2000000 && time < to + 2000000)
                    {
                        stream.Add(time, r.Samples[g]);
                    }
                }
            }
        }

        return stream;
    }

    /// <summary>
    /// Stopwatch reads QPC on Windows, so this shares its time base with the per-packet WASAPI
    /// stamps in Recorder and the raw client; all windows are compared on that axis.
    /// </summary>
    static long Now100ns() => (long)(Stopwatch.GetTimestamp() * (1e7 / Stopwatch.Frequency));

    /// <summary>
    /// Full coexistence acceptance with process capture: native and spatial signal processes, tone levels per
    /// endpoint and phase, restart cycles, forced exits and the added latency against endpoint capture.
    /// </summary>
    internal static int Run(string settingsPath, string folder)
    {
        folder = Path.GetFullPath(folder);
        Directory.CreateDirectory(folder);
        var report = new StringBuilder();
        var results = new List<object>();
        var pass = true;
        void Check(string name, bool ok, string detail)
        {
            pass &= ok;
            report.AppendLine($"{(ok ? "PASS" : "FAIL")}: {name} | {detail}");
            results.Add(new { name, ok, detail });
        }

        void Info(string line) => report.AppendLine("     " + line);

        var settings = SettingsStore.LoadFrom(settingsPath);
        using var devices = new MMDeviceEnumerator();
        var layout = SpeakerLayouts.FromSettings(settings);
        foreach (var row in layout.Where(x => x.Location != SpeakerLocation.Original))
        {
            row.DefaultMix = SpeakerLocations.Mix(row.Location);
            row.GainPercent = SpeakerLocations.GainPercent(row.Location, settings.RearLevel, settings.RearBalance,
                settings.VerticalLevel);
        }

        var source = layout.Single(x => x.IsSource);
        var rows = layout.Where(x => !x.IsSource && x.Enabled && !x.Muted && x.EndpointId != "DISABLED").ToArray();
        using var front = devices.GetDevice(source.EndpointId);
        var targets = rows.Select(x => new PhysicalOutputTarget(x, devices.GetDevice(x.EndpointId))).ToArray();
        Info($"Front/source: {front.FriendlyName}; Lite targets: {string.Join(", ", targets.Select(t => $"{t.Setting.Name}={t.Device.FriendlyName} ({t.Setting.Location}, gain {t.Setting.GainPercent}%, mix {t.Setting.DefaultMix})"))}; master {settings.MasterLevel}%");
        Check("Lite never routes to the Front/source endpoint", targets.All(t => t.Device.ID != front.ID),
            "front endpoint excluded from Lite targets (Assetto plays it directly)");
        var exe = Environment.ProcessPath!;
        // The front recorder must stay first: fr and jbl below take it as recorders[0] and the
        // rest as Skip(1).
        var recorders = new List<Recorder> { new Recorder("Front", front) };
        recorders.AddRange(targets.Select(t => new Recorder(t.Setting.Name, t.Device)));
        using var router = new AudioRouter();
        Exception? routerFailure = null;
        router.Failed += e => routerFailure ??= e;
        var phases = new Dictionary<string, (long from, long to)>();
        Process? native = null, spatial = null;

        Process StartSignal(double hz, int seconds, bool gated) => Process.Start(new ProcessStartInfo(exe)
        {
            UseShellExecute = false, CreateNoWindow = true,
            ArgumentList = { "--coexistence-signal", front.ID, hz.ToString(CultureInfo.InvariantCulture), seconds.ToString(), gated ? "1" : "0" }
        })!;

        void Phase(string name, int ms)
        {
            // 600 ms settle after a change before the measured window starts; phases keeps
            // insertion order for the report.
            Thread.Sleep(600);
            var from = Now100ns();
            Thread.Sleep(ms);
            phases[name] = (from, Now100ns());
        }

        void StartLite(int? pid)
        {
            router.SetLevels(settings.MasterLevel, settings.RearLevel, settings.RearBalance, settings.VerticalLevel);
            router.Start(front, targets, settings.OutputBuffer, pid, false);
        }

        double Level(Recorder r, string phase, double hz)
        {
            var (from, to) = phases[phase];
            return ToneDb(r.Window(from, to), r.Rate, hz);
        }

        const string P0 = "P0 native only, Lite off";
        const string L1 = "L1 native only, Lite ENDPOINT (V5)";
        const string L2 = "L2 native only, Lite PROCESS";
        const string R2 = "R2 native + spatial, Lite PROCESS";
        const string R1 = "R1 native + spatial, Lite ENDPOINT (V5)";
        const string K1 = "K1 Spatial forced exit, Lite PROCESS continues";

        try
        {
            native = StartSignal(NativeHz, 60, true);
            Thread.Sleep(800);
            {
                var times = new List<(long stamp, int bytes)>();
                using (var probe = new ProcessLoopbackCapture(native.Id))
                {
                    probe.DataAvailable += (_, args) =>
                    {
                        lock (times)
                        {
                            times.Add((Stopwatch.GetTimestamp(), args.BytesRecorded));
                        }
                    };
                    probe.StartRecording();
                    Thread.Sleep(2000);
                    probe.StopRecording();
                    var intervals = times.Zip(times.Skip(1), (a, b) => (b.stamp - a.stamp) * 1000.0 / Stopwatch.Frequency).ToArray();
                    // bytes / 8 assumes stereo float32 frames. With fewer than two packets,
                    // Average throws and the run fails through the catch.
                    Info($"Process capture packets in 2 s: {times.Count}, frames avg {times.Average(x => x.bytes / 8.0):F0} max {times.Max(x => x.bytes / 8)}, interval avg {intervals.Average():F1} ms max {intervals.Max():F1} ms");
                }
            }

            var queues = new List<string>();
            // The "Running" status lines carry the queue description that is reported for each
            // mode.
            router.StatusChanged += s =>
            {
                lock (queues)
                {
                    queues.Add(s);
                }
            };
            Phase(P0, 2500);
            StartLite(null);
            Phase(L1, 4000);
            lock (queues)
            {
                Info("Lite queue, endpoint mode: " + queues.LastOrDefault(x => x.StartsWith("Running")));
                queues.Clear();
            }

            router.Stop();
            var watch = Stopwatch.StartNew();
            StartLite(native.Id);
            var firstActivation = watch.ElapsedMilliseconds;
            Phase(L2, 4000);
            lock (queues)
            {
                Info("Lite queue, process mode: " + queues.LastOrDefault(x => x.StartsWith("Running")));
                queues.Clear();
            }

            spatial = StartSignal(SpatialHz, 40, false);
            Thread.Sleep(ClickPeriodMs);
            Phase(R2, 4000);
            router.Stop();
            // R1 runs endpoint capture with the spatial tone playing, as the reference for the
            // recapture that process capture avoids.
            StartLite(null);
            Phase(R1, 4000);
            router.Stop();
            var cycleMs = new List<long>();
            // Three start/stop cycles, timing start and stop separately, so cycleMs holds six
            // values.
            for (var c = 0; c < 3; c++)
            {
                watch.Restart();
                StartLite(native.Id);
                cycleMs.Add(watch.ElapsedMilliseconds);
                Phase($"C{c} restart {c + 1}", 1500);
                watch.Restart();
                router.Stop();
                cycleMs.Add(watch.ElapsedMilliseconds);
            }

            StartLite(native.Id);
            // Spatial is killed while process-capture Lite runs, and K1 then checks that Lite
            // carries on.
            spatial.Kill();
            spatial.WaitForExit();
            Phase(K1, 2500);
            var runningAfterSpatialExit = router.IsRunning;
            native.Kill();
            native.WaitForExit();
            // Gives the router 1.5 s to notice the native process has gone before Failed is read.
            Thread.Sleep(1500);
            var failed = routerFailure != null;
            watch.Restart();
            router.Stop();
            var stopMs = watch.ElapsedMilliseconds;
            Thread.Sleep(300);
            // Disposed before analysis so no samples arrive while levels are read. The sample
            // lists stay readable after Dispose.
            foreach (var rec in recorders)
            {
                rec.Dispose();
            }

            var fr = recorders[0];
            report.AppendLine();
            Info("Tone levels (dBFS, Hann Goertzel) per endpoint and phase: native 431 Hz / spatial 997 Hz");
            foreach (var phase in phases.Keys)
            {
                Info($"{phase,-48} " + string.Join("  ", recorders.Select(r => $"{r.Name}: {Level(r, phase, NativeHz),6:F1} / {Level(r, phase, SpatialHz),6:F1}")));
            }

            report.AppendLine();
            var jbl = recorders.Skip(1).ToList();
            // -75 dBFS is the presence threshold for the native tone, against about -36.5 dBFS at
            // the source before gains.
            Check("1. Native audio captured by process capture", jbl.All(r => Level(r, L2, NativeHz) > -75),
                "431 Hz present on every Lite output in L2");
            // The spatial tone must stay at least 50 dB below the native tone on every Lite
            // output.
            Check("1. Capture independent of Spatial (no 997 Hz on Lite outputs)",
                jbl.All(r => Level(r, R2, SpatialHz) < Level(r, R2, NativeHz) - 50),
                string.Join("; ", jbl.Select(r => $"{r.Name} 997 {Level(r, R2, SpatialHz):F1} vs 431 {Level(r, R2, NativeHz):F1}")));
            Info("Reference (V5 endpoint capture, R1): " + string.Join("; ", jbl.Select(r => $"{r.Name} 997 {Level(r, R1, SpatialHz):F1}")) +
                 "  <- the recapture V5 avoids by stopping Lite");
            Check("2. Same calibrated distribution as V5 endpoint mode",
                jbl.All(r => Math.Abs(Level(r, L2, NativeHz) - Level(r, L1, NativeHz)) < 1),
                string.Join("; ", jbl.Select(r => $"{r.Name} process {Level(r, L2, NativeHz):F2} vs endpoint {Level(r, L1, NativeHz):F2} dB")));
            Check("3. Spatial stays on its own path", Math.Abs(Level(fr, R2, SpatialHz) - Level(fr, R1, SpatialHz)) < 1,
                $"Front 997 Hz {Level(fr, R2, SpatialHz):F1} (process) vs {Level(fr, R1, SpatialHz):F1} (endpoint)");
            Check("4. No duplicate native front playback", Math.Abs(Level(fr, L2, NativeHz) - Level(fr, P0, NativeHz)) < 1,
                $"Front 431 Hz with Lite process {Level(fr, L2, NativeHz):F2} vs Lite off {Level(fr, P0, NativeHz):F2} dB");
            // After the spatial exit, 997 Hz must be under -90 dBFS and 431 Hz no more than 1 dB
            // above its L2 level.
            Check("4. No feedback (Lite outputs carry no growing spatial or native energy)",
                jbl.All(r => Level(r, K1, SpatialHz) < -90 && Level(r, K1, NativeHz) - Level(r, L2, NativeHz) < 1),
                "levels stable across phases");
            Check("5. Start / stop / restart",
                phases.Keys.Where(k => k.StartsWith("C")).All(k => jbl.All(r => Level(r, k, NativeHz) > -75)) && cycleMs.All(ms => ms < 2000),
                $"3 cycles, native present in each; start/stop ms: {string.Join(",", cycleMs)}; first process activation {firstActivation} ms");
            Check("5. Spatial forced exit does not disturb Lite", runningAfterSpatialExit && jbl.All(r => Level(r, K1, NativeHz) > -75),
                $"running={runningAfterSpatialExit}");
            Check("5. Native (game) forced exit: no failure, clean stop", stopMs < 2000,
                $"router failure={(failed ? routerFailure!.GetType().Name + " " + routerFailure.Message : "none")}; stop took {stopMs} ms");
            var l1 = phases[L1];
            var l2 = phases[L2];
            var lags = jbl.Select(r => (name: r.Name,
                endpoint: LagMs(fr.Envelope(l1.from, l1.to), r.Envelope(l1.from, l1.to), 150),
                process: LagMs(fr.Envelope(l2.from, l2.to), r.Envelope(l2.from, l2.to), 150))).ToList();
            // Process capture may add at most 10 ms over endpoint capture, from 1 ms envelope lags
            // of up to 150 ms.
            Check("6. No meaningful added latency (Front direct -> Lite output, measured at the endpoints)",
                lags.All(l => l.process - l.endpoint <= 10),
                string.Join("; ", lags.Select(l => $"{l.name} endpoint {l.endpoint} ms, process {l.process} ms")) +
                " (software path to the endpoint; acoustic latency not measured)");
        }
        catch (Exception ex)
        {
            pass = false;
            report.AppendLine("FAIL: exception " + ex);
        }
        finally
        {
            try
            {
                // Stop is wrapped because it may throw after the forced exits; the child processes
                // and recorders must still be cleaned up.
                router.Stop();
            }
            catch
            {
            }

            foreach (var process in new[] { native, spatial })
            {
                try
                {
                    if (process != null && !process.HasExited)
                    {
                        process.Kill();
                    }
                }
                catch
                {
                }
            }

            foreach (var rec in recorders)
            {
                try
                {
                    rec.Dispose();
                }
                catch
                {
                }
            }

            foreach (var target in targets)
            {
                target.Device.Dispose();
            }
        }

        // The header goes in at the top only now, because pass is known only after all checks.
        report.Insert(0, $"V6 Lite + Spatial coexistence acceptance (process capture) {DateTime.Now:yyyy-MM-dd HH:mm:ss} | Windows {Environment.OSVersion.Version}\nRESULT: {(pass ? "PASS" : "FAIL")}\n\n");
        File.WriteAllText(Path.Combine(folder, "coexistence-results.txt"), report.ToString());
        File.WriteAllText(Path.Combine(folder, "coexistence-results.json"),
            JsonSerializer.Serialize(new { pass, results }, new JsonSerializerOptions { WriteIndented = true }));
        return pass ? 0 : 1;
    }

    static List<long> OnsetsOf(Recorder r, long from, long to) => Onsets(ToStream(r, from, to), from, to);

    /// <summary>Sleeps while keeping the WinForms message loop running.</summary>
    internal static void Pump(int ms)
    {
        var until = Environment.TickCount64 + ms;
        while (Environment.TickCount64 < until)
        {
            System.Windows.Forms.Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    /// <summary>Stereo sine, continuous or gated to 40 ms out of every 200 ms.</summary>
    sealed class GatedTone : ISampleProvider
    {
        readonly int rate;
        readonly double hz;
        readonly double gain;
        readonly bool gated;
        long n;

        public GatedTone(int rate, double hz, double gain, bool gated)
        {
            this.rate = rate;
            this.hz = hz;
            this.gain = gain;
            this.gated = gated;
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(rate, 2);
        }

        public WaveFormat WaveFormat { get; }

        public int Read(float[] buffer, int offset, int count)
        {
            // n counts frames and count is assumed even (stereo pairs). Read always returns count,
            // so the source never ends.
            for (var i = 0; i < count; i += 2, n++)
            {
                // rate / 5 frames is the 200 ms period and rate / 25 the 40 ms on-time (9600 and
                // 1920 at 48 kHz). The phase keeps running through the gaps.
                var value = !gated || n % (rate / 5) < rate / 25 ? (float)(gain * Math.Sin(2 * Math.PI * hz * n / rate)) : 0f;
                buffer[offset + i] = value;
                buffer[offset + i + 1] = value;
            }

            return count;
        }
    }

    /// <summary>Stereo Hann-windowed sine bursts of 2 ms, one every 500 ms.</summary>
    sealed class Clicks : ISampleProvider
    {
        readonly int rate;
        readonly double hz;
        readonly double gain;
        long n;

        public Clicks(int rate, double hz, double gain)
        {
            this.rate = rate;
            this.hz = hz;
            this.gain = gain;
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(rate, 2);
        }

        public WaveFormat WaveFormat { get; }

        public int Read(float[] buffer, int offset, int count)
        {
            // 24000-frame period and 96-frame burst at 48 kHz. The Hann window spans exactly the
            // burst.
            var period = rate * ClickPeriodMs / 1000;
            var burst = (int)(rate * ClickBurstMs / 1000);
            for (var i = 0; i < count; i += 2, n++)
            {
                var position = n % period;
                var value = position < burst
                    ? (float)(gain * (0.5 - 0.5 * Math.Cos(2 * Math.PI * position / (burst - 1))) * Math.Sin(2 * Math.PI * hz * position / rate))
                    : 0f;
                buffer[offset + i] = value;
                buffer[offset + i + 1] = value;
            }

            return count;
        }
    }

    /// <summary>Shared-mode float32 capture (loopback or microphone) downmixed to mono, with a QPC stamp per packet.</summary>
    sealed class Recorder : IDisposable
    {
        public readonly string Name;
        public readonly int Rate;
        readonly AudioClient client;
        readonly int channels;
        readonly bool isFloat;
        readonly Thread thread;
        volatile bool stop;
        public readonly List<float> Samples = new();
        public readonly List<(long, int)> Stamps = new();

        public Recorder(string name, MMDevice device, bool loopback = true)
        {
            Name = name;
            client = device.AudioClient;
            var format = client.MixFormat;
            Rate = format.SampleRate;
            channels = format.Channels;
            // The float format is recognised either from the plain encoding or from the extensible
            // subformat.
            isFloat = format.Encoding == WaveFormatEncoding.IeeeFloat ||
                      format is WaveFormatExtensible extensible && extensible.SubFormat == AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT;
            // Only float32 mix formats are accepted; anything else throws before the client is
            // initialised.
            if (!isFloat || format.BitsPerSample != 32)
            {
                throw new NotSupportedException($"{name}: mix format {format} not float32");
            }

            // 1000000 is 100 ms in 100 ns units, well above the 3 ms polling interval.
            client.Initialize(AudioClientShareMode.Shared, loopback ? AudioClientStreamFlags.Loopback : AudioClientStreamFlags.None,
                1000000, 0, format, Guid.Empty);
            thread = new Thread(Run) { IsBackground = true, Priority = ThreadPriority.AboveNormal };
            client.Start();
            thread.Start();
        }

        void Run()
        {
            var capture = client.AudioCaptureClient;
            while (!stop)
            {
                Thread.Sleep(3);
                while (capture.GetNextPacketSize() > 0)
                {
                    var buffer = capture.GetBuffer(out var frames, out var flags, out _, out var qpc);
                    var data = new float[frames * channels];
                    if ((flags & AudioClientBufferFlags.Silent) == 0)
                    {
                        System.Runtime.InteropServices.Marshal.Copy(buffer, data, 0, data.Length);
                    }

                    lock (Samples)
                    {
                        // Each packet stamp is paired with the index of its first sample, which is
                        // what ToStream, Window and Envelope rely on.
                        Stamps.Add((qpc, Samples.Count));
                        // The downmix averages the first two channels only; extra channels are
                        // ignored.
                        var used = Math.Min(2, channels);
                        for (var j = 0; j < frames; j++)
                        {
                            var sum = 0f;
                            for (var c = 0; c < used; c++)
                            {
                                sum += data[j * channels + c];
                            }

                            Samples.Add(sum / used);
                        }
                    }

                    capture.ReleaseBuffer(frames);
                }
            }
        }

        public float[] Window(long from, long to)
        {
            lock (Samples)
            {
                var window = new List<float>();
                for (var d = 0; d < Stamps.Count; d++)
                {
                    var first = Stamps[d].Item2;
                    var end = d + 1 < Stamps.Count ? Stamps[d + 1].Item2 : Samples.Count;
                    for (var g = first; g < end; g++)
                    {
                        var time = Stamps[d].Item1 + (long)((g - first) * 1e7 / Rate);
                        if (time >= from && time < to)
                        {
                            window.Add(Samples[g]);
                        }
                    }
                }

                return window.ToArray();
            }
        }

        /// <summary>RMS envelope in 1 ms bins.</summary>
        public double[] Envelope(long from, long to)
        {
            // One bin per 1 ms (10000 ticks). Bins without samples come out as 0.
            var bins = (int)((to - from) / 10000);
            var sums = new double[bins];
            var counts = new int[bins];
            lock (Samples)
            {
                for (var d = 0; d < Stamps.Count; d++)
                {
                    var first = Stamps[d].Item2;
                    var end = d + 1 < Stamps.Count ? Stamps[d + 1].Item2 : Samples.Count;
                    for (var g = first; g < end; g++)
                    {
                        var bin = (int)((Stamps[d].Item1 + (long)((g - first) * 1e7 / Rate) - from) / 10000);
                        if (bin >= 0 && bin < bins)
                        {
                            sums[bin] += Samples[g] * Samples[g];
                            counts[bin]++;
                        }
                    }
                }
            }

            return sums.Select((s, i) => counts[i] > 0 ? Math.Sqrt(s / counts[i]) : 0).ToArray();
        }

        public void Dispose()
        {
            stop = true;
            // Joins for up to 2 s before stopping the client. Samples and Stamps stay readable
            // afterwards.
            thread.Join(2000);
            try
            {
                client.Stop();
            }
            catch
            {
            }

            client.Dispose();
        }
    }

    /// <summary>Time-stamped sample values.</summary>
    sealed class Stream
    {
        public readonly List<long> T = new();
        public readonly List<float> X = new();

        public void Add(long t, float x)
        {
            // Onsets locks the same object, so reading and writing do not interleave.
            lock (this)
            {
                T.Add(t);
                X.Add(x);
            }
        }
    }

    sealed record Arrival(long Time, double Amp);
}
