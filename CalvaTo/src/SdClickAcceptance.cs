/*
 * Runs a click acceptance test for the Source Delay path. It first checks that the patch, its tap
 * and the saved settings allow the test. It then routes the Source to each configured rear or
 * under output, plays clicks on the Source, and records per-frame peak levels from the tap, the
 * Source and every routed output. SdLevelRecorder holds each level stream, fed either by its own
 * WASAPI loopback thread or by RecordTap, and turns it into onset times in ms through
 * SdClickRules. Run does a baseline phase at SdClickRules.BaselineDelayMs, then a test phase
 * judged against that baseline, restoring DelayMs in its finally block once it has been read. Exit
 * codes are 0 pass, 1 fail, 2 bad arguments and 3 refused.
 */
using System.Diagnostics;
using NAudio.CoreAudioApi;

namespace CalvaTo;

/// <summary>
/// Records a per-frame peak level stream, either by loopback capture of an output or from
/// chunks supplied by the caller, and finds click onsets in it.
/// </summary>
internal sealed class SdLevelRecorder : IDisposable
{
    /// <summary>
    /// For a device recorder this is the capture thread; the offline constructor stores a thread
    /// that is never started, so Dispose sees IsAlive false and does not join.
    /// </summary>
    private readonly Thread? thread;
    /// <summary>
    /// Volatile so the capture loop sees the request from Dispose without taking a lock.
    /// </summary>
    private volatile bool stop;
    /// <summary>
    /// Set by the capture thread when setup or capture throws; the constructor rethrows it if it is
    /// set when the wait ends, and Error exposes its message later.
    /// </summary>
    private Exception? error;
    internal string Name { get; }
    /// <summary>
    /// For device recorders this is set on the capture thread from the mix format before ready is
    /// signalled.
    /// </summary>
    internal int Rate { get; private set; }
    internal string? Error => error?.Message;

    /// <summary>
    /// One peak value per frame across all chunks; it is also the lock object guarding all three
    /// lists.
    /// </summary>
    private readonly List<float> level = new();
    private readonly List<double> chunkTimes = new();
    /// <summary>
    /// Parallel to chunkTimes: chunkStarts[k] is the index in level of chunk k's first frame, and
    /// chunkTimes[k] is that frame's time in ms.
    /// </summary>
    private readonly List<int> chunkStarts = new();

    internal SdLevelRecorder(string name, MMDevice device)
    {
        Name = name;
        var ready = new ManualResetEventSlim();
        // Only the ID is captured, so the capture thread opens its own enumerator and device on
        // its MTA thread.
        var deviceId = device.ID;
        thread = new Thread(() =>
        {
            try
            {
                using var enumerator = new MMDeviceEnumerator();
                using var client = enumerator.GetDevice(deviceId).AudioClient;
                var mix = client.MixFormat;
                // Parsed as (not float by encoding and not float by extensible subformat) or not
                // 32 bits, so either float tag is accepted but the width must be 32, as the loop
                // copies samples as floats.
                if (mix.Encoding != NAudio.Wave.WaveFormatEncoding.IeeeFloat
                    && (mix as NAudio.Wave.WaveFormatExtensible)?.SubFormat != NAudio.Dmo.AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT
                    || mix.BitsPerSample != 32)
                    throw new NotSupportedException($"{name}: mix format is not 32-bit float ({mix})");
                Rate = mix.SampleRate;
                var ch = mix.Channels;
                // Shared-mode loopback with a buffer of 2,000,000 units of 100 ns, which is 200
                // ms.
                client.Initialize(AudioClientShareMode.Shared,
                    AudioClientStreamFlags.Loopback,
                    2_000_000, 0, mix, Guid.Empty);
                var cap = client.AudioCaptureClient;
                client.Start();
                // Signalled only after Start, so the constructor returns with capture already
                // running.
                ready.Set();
                try
                {
                    var scratch = new float[0];
                    while (!stop)
                    {
                        // Polls every 2 ms and drains all pending packets before sleeping again.
                        Thread.Sleep(2);
                        while (cap.GetNextPacketSize() > 0)
                        {
                            var source = cap.GetBuffer(out var frames, out var flags,
                                out _, out var pos);
                            // The QPC position is in 100 ns units, so 15,000,000 becomes 1,500 ms;
                            // when it is zero the current Stopwatch time in ms is used instead.
                            var t = pos > 0 ? pos / 10_000.0
                                : Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency;
                            lock (level)
                            {
                                chunkStarts.Add(level.Count);
                                chunkTimes.Add(t);
                                // Silent packets get one zero per frame, so level stays aligned
                                // with frame counts and the chunk start indexes.
                                if ((flags & AudioClientBufferFlags.Silent) != 0)
                                    for (int i = 0; i < frames; i++) level.Add(0);
                                else
                                {
                                    // The scratch buffer grows only when a packet needs more
                                    // samples and is reused otherwise.
                                    if (scratch.Length < frames * ch) scratch = new float[frames * ch];
                                    System.Runtime.InteropServices.Marshal.Copy(source, scratch, 0, frames * ch);
                                    for (int i = 0; i < frames; i++)
                                    {
                                        // A frame's level is its largest absolute sample over all
                                        // channels.
                                        float p = 0;
                                        for (int c = 0; c < ch; c++)
                                            p = Math.Max(p, Math.Abs(scratch[i * ch + c]));
                                        level.Add(p);
                                    }
                                }
                            }
                            cap.ReleaseBuffer(frames);
                        }
                    }
                }
                finally { client.Stop(); }
            }
            catch (Exception ex) { error = ex; ready.Set(); }
        })
        { IsBackground = true, Name = "sd-acceptance " + name };
        // The WASAPI COM objects are created on this thread, so it runs in the multithreaded
        // apartment.
        thread.SetApartmentState(ApartmentState.MTA);
        thread.Start();
        // Waits at most 5 s for capture to start or fail; a setup failure is rethrown here wrapped
        // in InvalidOperationException.
        ready.Wait(5000);
        if (error != null) throw new InvalidOperationException(error.Message, error);
    }

    /// <summary>An offline stream: the caller supplies (start time ms, frames) chunks.</summary>
    internal SdLevelRecorder(string name, int rate)
    {
        Name = name;
        Rate = rate;
        thread = new Thread(() => { });
    }

    /// <summary>
    /// Each call records one chunk: its start time plus one level per frame, under the same lock as
    /// capture.
    /// </summary>
    internal void Add(double startMs, ReadOnlySpan<float> frames)
    {
        lock (level)
        {
            chunkStarts.Add(level.Count);
            chunkTimes.Add(startMs);
            foreach (var f in frames) level.Add(f);
        }
    }

    /// <summary>
    /// Copies the three lists under the lock, then maps each frame index to a time in ms and lets
    /// SdClickRules find onsets above a threshold computed from the same data.
    /// </summary>
    internal List<double> Onsets()
    {
        int[] starts;
        double[] times;
        float[] data;
        lock (level)
        {
            data = level.ToArray();
            starts = chunkStarts.ToArray();
            times = chunkTimes.ToArray();
        }
        var rate = this.Rate;
        return SdClickRules.Onsets(data, i =>
        {
            // Finds the chunk holding frame i: an exact hit is a chunk start, otherwise ~k - 1 is
            // the last chunk starting before i. With starts [0, 480, 960], i = 500 and rate
            // 48,000, k = 1 and the time is times[1] + 20 * 1000 / 48,000, about 0.42 ms later.
            var k = Array.BinarySearch(starts, i);
            if (k < 0) k = ~k - 1;
            return times[k] + (i - starts[k]) * 1000.0 / rate;
        }, SdClickRules.Threshold(data), 500);
    }

    public void Dispose()
    {
        // Stops the capture loop, then waits up to 3 s for its finally block to stop the client.
        stop = true;
        if (thread!.IsAlive) thread.Join(3000);
    }
}

/// <summary>
/// Detects clicks on the Source, on the Source Delay tap and on every routed output with the
/// same onset rule (SdClickRules), after first running at a delay of 1 ms to baseline any
/// Source clicks. Restores DelayMs on every exit path once it has been read.
/// </summary>
internal static class SdClickAcceptance
{
    internal static int Run(string[] rawArgs)
    {
        SdClickArgs a;
        // Bad arguments exit with 2 before any report file is written.
        try { a = SdClickArgs.Parse(rawArgs); }
        catch (ArgumentException ex) { Console.Error.WriteLine(ex.Message); return 2; }
        Directory.CreateDirectory(a.OutDir);
        var report = new List<string>();
        var reportPath = Path.Combine(a.OutDir, "sd-click-acceptance.txt");

        // Refuses while another process with this name is running.
        if (Process.GetProcessesByName("CalvaTo").Any(p => p.Id != Environment.ProcessId))
            return Refuse("another CalvaTo is running; close it first (it would route the click too).", report, reportPath);

        using var enumerator = new MMDeviceEnumerator();
        UserSettings settings;
        // Uses the settings file given in the arguments when present, otherwise the default store.
        try { settings = a.SettingsPath is {} p ? SettingsStore.LoadFrom(Path.GetFullPath(p)) : SettingsStore.Load(); }
        catch (Exception ex) { return Refuse("could not read the saved settings: " + ex.Message, report, reportPath); }

        // Prefers the saved Source when it resolves to an active device, otherwise the default
        // multimedia render endpoint.
        var source = DeviceByIdOrNull(settings.SourceDeviceId, enumerator)
                     ?? enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        var defaultDevice = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        report.Add("Source: " + source.FriendlyName
                   + (source.ID == defaultDevice.ID ? " (Windows default)"
                      : " (saved Source; Windows default is " + defaultDevice.FriendlyName + ")"));
        if (!SourceDelayPatch.IsOnDevice(source.ID))
            return Refuse($"the Source Delay patch is not on {source.FriendlyName} (it is on {SourceDelayPatch.Endpoint ?? "no output"}).",
                report, reportPath);

        // Only an Alive tap lets the test go on; Missing and every other state refuse with
        // different advice.
        var tap = SourceDelayTap.Probe();
        switch (tap)
        {
            case SourceDelayTapState.Missing:
                return Refuse("the patch has no tap: reinstall the 0.5 patch (status.txt should say tap=ok).", report, reportPath);
            case SourceDelayTapState.Alive:
                break;
            default:
                return Refuse("the patch's tap is there but not running (restart Windows audio or play something, then retry).", report, reportPath);
        }
        if (!string.IsNullOrEmpty(settings.CaptureSourceDeviceId))
            return Refuse("Muted Source is set in the saved settings; Source Delay uses Standard mode.", report, reportPath);

        var rear = settings.RearLevel;
        var balance = settings.RearBalance;
        // A positive balance lowers only the left ratio and a negative one only the right. Balance
        // 30 with rear 80 gives left (int)(80 * 0.7) = 56 and right 80.
        var ratioLeft = balance > 0 ? (100 - balance) / 100f : 1f;
        var ratioRight = balance < 0 ? (100 + balance) / 100f : 1f;
        var setups = new[]
        {
            ("rear-left", "Rear Left", settings.LeftDeviceId, DefaultMixRoute.Left,
                Math.Clamp((int)(rear * ratioLeft), 0, 100), settings.LeftDelay),
            ("rear-right", "Rear Right", settings.RightDeviceId, DefaultMixRoute.Right,
                Math.Clamp((int)(rear * ratioRight), 0, 100), settings.RightDelay),
            ("under", "Under", settings.UnderseatDeviceId, DefaultMixRoute.Mono,
                settings.VerticalLevel, settings.VerticalDelay),
        };
        var targets = new List<PhysicalOutputTarget>();
        var skipped = new List<SdClickRules.Stream>();
        // Outputs are skipped for --only, no or absent device, or sharing the Source device;
        // skipped ones are still passed to each Judge call as skipped streams.
        foreach (var (id, name, deviceId, route, gain, delay) in setups)
        {
            if (a.Only != null && !a.Only.Contains(id))
            { skipped.Add(new(id, name, null, delay, true, "not in --only")); continue; }
            var dev = DeviceByIdOrNull(deviceId, enumerator);
            if (dev == null)
            { skipped.Add(new(id, name, null, delay, true, string.IsNullOrEmpty(deviceId) ? "not set up" : "device absent")); continue; }
            if (dev.ID == source.ID)
            { skipped.Add(new(id, name, null, delay, true, "same device as the Source")); continue; }
            targets.Add(new PhysicalOutputTarget(
                new PhysicalOutputSetting { Id = id, Name = name, EndpointId = dev.ID,
                    DefaultMix = route, GainPercent = gain, DelayMs = delay }, dev));
        }
        if (targets.Count == 0)
            return Refuse("no routed output to test (check the saved settings or --only).", report, reportPath);

        // Stays null until DelayMs is read, so the finally block restores it only when there is a
        // known value.
        int? original = null;
        var recorders = new List<SdLevelRecorder>();
        using var router = new AudioRouter();
        OutputDiagnosticPlayer? click = null;
        var stopTap = new CancellationTokenSource();
        var tapTasks = new List<Task>();
        SdClickRules.Verdict verdict;
        SdClickRules.Verdict? baselineRun = null;
        try
        {
            // Sets the delay, starts the tap recorder and the device recorders before playing
            // clicks, waits for the tail to arrive, then judges all streams. Recorders are
            // disposed and the list cleared here, so after an exception the finally block disposes
            // whatever this phase left.
            SdClickRules.Verdict RunPhase(int delayMs, SdClickRules.Baseline? base_)
            {
                if (!SourceDelayPatch.SetDelay(delayMs))
                    throw new InvalidOperationException("could not set DelayMs (the patch's key is not writable for this user).");
                Thread.Sleep(300);   // let the tap reconfigure and the outputs settle
                // An offline recorder at 48,000 Hz fed by RecordTap; the rate only turns frame
                // offsets inside a chunk into ms.
                var tapRec = new SdLevelRecorder("tap", 48_000);
                // Linked to stopTap, so cancelling stopTap in the finally block also ends this
                // phase's tap task.
                using var phaseStop = CancellationTokenSource.CreateLinkedTokenSource(stopTap.Token);
                var tapTask = RecordTap(tapRec, phaseStop.Token);
                tapTasks.Add(tapTask);
                var sourceRec = new SdLevelRecorder("source", source);
                recorders.Add(sourceRec);
                var outs = targets.Select(t => (t, rec: new SdLevelRecorder(t.Setting.Id, t.Device))).ToList();
                recorders.AddRange(outs.Select(x => x.rec));
                // Clicks go to both sides of the Source at 0.6 with the output buffer clamped to
                // 10–200 ms.
                click = new OutputDiagnosticPlayer(new[] { new DiagnosticTarget(source, DiagnosticSide.Both, 0.6f) },
                    DiagnosticMode.Click, Math.Clamp(settings.OutputBuffer, 10, 200));
                click.Start();
                Thread.Sleep(a.Seconds * 1000);
                // Cleared after disposal so the finally block does not dispose the same player
                // twice.
                click.Dispose(); click = null;
                Thread.Sleep(delayMs + 800);   // let the last click through the line + tail
                phaseStop.Cancel();
                // Waits up to 2 s; a faulted or cancelled tap task is ignored here.
                try { tapTask.Wait(2000); } catch { }

                // A recorder that failed reports null onsets rather than throwing.
                var tapStream = new SdClickRules.Stream("source", "Source " + source.FriendlyName,
                    sourceRec.Error == null ? sourceRec.Onsets() : null, 0, false, "");
                var outStreams = outs.Select(x => new SdClickRules.Stream(
                    x.t.Setting.Id, x.t.Setting.Name + " " + x.t.Device.FriendlyName,
                    x.rec.Error == null ? x.rec.Onsets() : null, x.t.Setting.DelayMs, false, "")).ToList();
                // Judge receives the tap onsets, the Source stream, the routed streams plus the
                // skipped ones, the phase delay, and the baseline (null in the baseline phase).
                var result = SdClickRules.Judge(tapRec.Onsets(), tapStream, outStreams.Concat(skipped).ToList(), delayMs, base_);
                foreach (var r in recorders) { try { r.Dispose(); } catch { } }
                recorders.Clear();
                return result;
            }

            // Read inside the try so any later failure still reaches the restore in the finally
            // block.
            original = SourceDelayPatch.DelayMs;
            report.Add($"DelayMs: was {original} ms");
            router.SetLevels(settings.MasterLevel, settings.RearLevel, settings.RearBalance, settings.VerticalLevel);
            // The router starts once and serves both phases.
            router.Start(source, targets, Math.Clamp(settings.OutputBuffer, 10, 200), null, true);
            report.Add("Routing: " + (router.UsingSourceDelayTap ? "Source Delay tap" : "NOT the tap")
                       + " -> " + string.Join(", ", targets.Select(t => t.Setting.Id)));

            baselineRun = RunPhase(SdClickRules.BaselineDelayMs, null);
            // A null baseline becomes a FAIL without running the test phase.
            var baseline = SdClickRules.ToBaseline(baselineRun, "source", SdClickRules.BaselineDelayMs);
            report.Add("Baseline at 1 ms: Source " + SdClickRules.Fmt(baseline?.SourceMs) + " ms after the tap"
                + (baseline == null || baseline.OutputsMs.Count == 0 ? ""
                    : string.Concat(baseline.OutputsMs.Select(kv => $", {kv.Key} {SdClickRules.Fmt(kv.Value)} ms"))));
            if (baseline == null)
                verdict = new SdClickRules.Verdict(false, baselineRun.Streams,
                    "FAIL: the baseline run found no Source clicks (" + baselineRun.Summary + ")");
            else
            {
                verdict = RunPhase(a.DelayMs, baseline);
                report.Add($"Test at {a.DelayMs} ms");
            }
        }
        catch (Exception ex)
        {
            // Any exception becomes a FAIL verdict with no stream results.
            verdict = new SdClickRules.Verdict(false, Array.Empty<SdClickRules.StreamResult>(), "FAIL: " + ex.Message);
        }
        finally
        {
            // Teardown runs click, router, tap tasks, recorders, then the DelayMs restore, each
            // step guarded so a failure cannot skip the restore.
            try { click?.Dispose(); } catch { }
            try { router.Stop(); } catch { }
            stopTap.Cancel();
            foreach (var t in tapTasks) { try { t.Wait(2000); } catch { } }
            foreach (var r in recorders) { try { r.Dispose(); } catch { } }
            if (original is {} o)
                report.Add(SourceDelayPatch.SetDelay(o)
                    ? $"DelayMs restored to {o} ms"
                    : $"WARNING: could not restore DelayMs to {o} ms; set it back in CalvaTo");
        }

        // Report and CSV on every exit path, even after an exception.
        report.Insert(0, $"CalvaTo 8.6.2 --sd-click-acceptance  {DateTime.Now:yyyy-MM-dd HH:mm:ss}  RESULT: {(verdict.Pass ? "PASS" : "FAIL")}");
        // Goes second, right under the header inserted at index 0.
        report.Insert(1, verdict.Summary);
        // Baseline stream details appear only as reference, before the test results.
        if (baselineRun != null)
        {
            report.Add("-- baseline at 1 ms (reference only)");
            foreach (var s in baselineRun.Streams) report.Add("   " + s.Name + ": " + s.Detail);
            report.Add($"-- test at {a.DelayMs} ms");
        }
        // The verdict word is left-aligned in seven columns so stream names line up.
        foreach (var s in verdict.Streams) report.Add($"{s.Verdict,-7} {s.Name}: {s.Detail}");
        File.WriteAllLines(reportPath, report);
        // The test CSV is always written; the baseline CSV only when the baseline phase finished.
        File.WriteAllText(Path.Combine(a.OutDir, "sd-click-onsets.csv"), SdClickRules.Csv(verdict));
        if (baselineRun != null)
            File.WriteAllText(Path.Combine(a.OutDir, "sd-click-onsets-baseline.csv"), SdClickRules.Csv(baselineRun));
        return verdict.Pass ? 0 : 1;
    }

    /// <summary>Pulls frames from the tap (read-only file) into the recorder until cancelled.</summary>
    private static Task RecordTap(SdLevelRecorder rec, CancellationToken stop)
    {
        // Passing the token means a task cancelled before it starts never runs; otherwise the loop
        // checks the token every 2 ms.
        return Task.Run(() =>
        {
            // If the tap cannot be opened the task faults; callers only wait on it and swallow the
            // exception.
            using var tap = SourceDelayTap.TryOpen() ?? throw new InvalidOperationException("tap vanished");
            var h = tap.ReadHeader();
            // Starting at the current write position records only frames written after the task
            // starts.
            long read = h.WritePos;   // start from now
            var ch = h.Channels;
            var cap = h.CapacityFrames;
            // Falls back to the Stopwatch frequency when the header carries no QPC frequency.
            var freq = h.QpcFrequency > 0 ? h.QpcFrequency : Stopwatch.Frequency;
            double msPerQpc = 1000.0 / freq;
            // One hundredth of the sample rate, e.g. 480 frames at 48 kHz.
            var chunk = h.SampleRate / 100;   // 10 ms at a time
            byte[] buf = Array.Empty<byte>();
            while (!stop.IsCancellationRequested)
            {
                Thread.Sleep(2);
                h = tap.ReadHeader();
                var w = h.WritePos;
                if (w <= read) continue;
                // When more than half the ring is unread, older frames are dropped: with capacity
                // 96,000 and a gap of 50,000, reading resumes 480 frames before the writer.
                if (w - read > cap / 2) read = w - chunk;   // fell behind: drop the gap
                var n = (int)(w - read);
                // Four bytes per float sample, grown only when a larger read arrives.
                if (buf.Length < n * ch * 4) buf = new byte[n * ch * 4];
                tap.CopyFrames(read, n, ch, cap, buf, 0);
                // levels per frame: max |sample| over channels
                var data = new float[n];
                for (int i = 0; i < n; i++)
                {
                    float p = 0;
                    for (int c = 0; c < ch; c++)
                        p = Math.Max(p, Math.Abs(BitConverter.ToSingle(buf, (i * ch + c) * 4)));
                    data[i] = p;
                }
                // wall time of the chunk start, from the tap's last write stamp
                double t = h.LastWriteQpc * msPerQpc - Math.Max(0, n - chunk) * 1000.0 / h.SampleRate;
                rec.Add(t, data);
                // Advances past everything copied, so the next loop only takes newer frames.
                read = w;
            }
        }, stop);
    }

    /// <summary>
    /// Writes a report headed REFUSED with the reason, echoes it to stderr and returns exit code 3.
    /// </summary>
    private static int Refuse(string why, List<string> report, string reportPath)
    {
        report.Insert(0, $"CalvaTo 8.6.2 --sd-click-acceptance  {DateTime.Now:yyyy-MM-dd HH:mm:ss}  RESULT: REFUSED");
        report.Add("REFUSED: " + why);
        File.WriteAllLines(reportPath, report);
        Console.Error.WriteLine(why);
        return 3;
    }

    /// <summary>
    /// Returns null for an empty ID, a failed lookup, or a device that is not active.
    /// </summary>
    private static MMDevice? DeviceByIdOrNull(string? id, MMDeviceEnumerator en)
    {
        if (string.IsNullOrEmpty(id)) return null;
        try
        {
            var d = en.GetDevice(id);
            return d.State == DeviceState.Active ? d : null;
        }
        catch { return null; }
    }
}
