/*
 * Runs an in-process self-test of the shared-memory tap layer, writes a PASS/FAIL report to
 * sd-tap-test.txt in the given folder, and returns 0 only when no check failed. Run drives
 * FakeSourceDelayTapWriter instances on per-process mapping names and checks several layers in
 * order: SourceDelayTap.Probe states, then SourceDelayTapReader polling, then the
 * SourceDelayTapCapture worker thread, and last the AudioRouter handoff. The reader checks cover a
 * fresh start, silence filling, ring wrap, falling behind, a writer that stops and returns, and
 * re-lock with a format change. Time is injected through the shared static SourceDelayTap.Now, so
 * heartbeat ages and poll times are chosen exactly. Run's finally block restores that clock,
 * SourceDelayTap.Name and the three AudioRouter factories.
 */
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace CalvaTo;

/// <summary>
/// Self-test for the source-delay tap probe/ring/reader layer. All
/// in-process: the fake writers run inside this process on test-only
/// mapping names, and the router steps use in-process stand-ins for both
/// the capture and the output ends, so nothing is played.
/// </summary>
internal static class V85SourceDelayTapTest
{
    /// <summary>
    /// Stopwatch ticks per second, read once and used by Ms.
    /// </summary>
    private static readonly long F = Stopwatch.Frequency;
    /// <summary>
    /// Converts milliseconds to Stopwatch ticks so heartbeats and polls can be placed at exact
    /// offsets; with a 10 MHz frequency, Ms(100) is 1,000,000 ticks. Multiplying before dividing
    /// keeps sub-second values exact.
    /// </summary>
    private static long Ms(long ms) => ms * F / 1000;
    /// <summary>Stand-in output for the router steps.</summary>
    private sealed class StandInOutput : IWavePlayer
    {
        /// <summary>
        /// Holds whatever Init was given; OutputWaveFormat reports that provider's format, falling
        /// back to 48 kHz stereo float before Init.
        /// </summary>
        public IWaveProvider? Source;
        /// <summary>
        /// The empty accessors drop every subscriber, so no stop event can ever be raised.
        /// </summary>
        public event EventHandler<StoppedEventArgs>? PlaybackStopped { add { } remove { } }
        public PlaybackState PlaybackState { get; private set; }
        public WaveFormat OutputWaveFormat => Source?.WaveFormat
            ?? WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
        public float Volume { get; set; } = 1;
        public void Init(IWaveProvider waveProvider) => Source = waveProvider;
        /// <summary>
        /// Play, Stop, Pause and Dispose only change PlaybackState; no device is touched and
        /// nothing is pulled from Source.
        /// </summary>
        public void Play() => PlaybackState = PlaybackState.Playing;
        public void Stop() => PlaybackState = PlaybackState.Stopped;
        public void Pause() => PlaybackState = PlaybackState.Paused;
        public void Dispose() => PlaybackState = PlaybackState.Stopped;
    }

    /// <summary>Stand-in capture carrying the real tap frame size.</summary>
    private sealed class StandInCapture : IWaveIn
    {
        /// <summary>
        /// Handlers are discarded and start/stop do nothing, so the router never gets data from
        /// this capture; only its settable WaveFormat, defaulting to 48 kHz stereo IEEE float, is
        /// visible.
        /// </summary>
        public event EventHandler<WaveInEventArgs>? DataAvailable { add { } remove { } }
        public event EventHandler<StoppedEventArgs>? RecordingStopped { add { } remove { } }
        public WaveFormat WaveFormat { get; set; } =
            WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
        public void StartRecording() { }
        public void StopRecording() { }
        public void Dispose() { }
    }

    /// <summary>Collected result lines and pass/fail counts.</summary>
    private sealed class TestLog
    {
        /// <summary>
        /// Report lines in check order; Run later inserts two header lines in front of them.
        /// </summary>
        public List<string> lines = [];
        public int pass;
        public int fail;

        internal void Check(string name, bool ok, string detail = "")
        {
            // Appends "PASS  name" or "FAIL  name", adds the detail in parentheses only when it is
            // non-empty, and bumps exactly one counter.
            lines.Add((ok ? "PASS" : "FAIL") + "  " + name + (detail.Length > 0 ? "  (" + detail + ")" : ""));
            if (ok) pass++;
            else fail++;
        }
    }

    /// <summary>
    /// Uses the session-local Windows namespace and adds the process id and the step name, so each
    /// step's writer gets its own fresh mapping and concurrent runs don't collide.
    /// </summary>
    internal static string TestName(string what) =>
        $"Local\\CalvaToSdTapTest-{Environment.ProcessId}-{what}";

    /// <summary>Floats back out of a captured byte block.</summary>
    private static float[] Floats(byte[] b)
    {
        // Reinterprets the bytes as floats, four bytes each; a 3840-byte poll yields 960 floats,
        // which is 480 stereo frames.
        var f = new float[b.Length / 4];
        Buffer.BlockCopy(b, 0, f, 0, b.Length);
        return f;
    }

    /// <summary>Every frame is [first+i, -(first+i)] — proves frame order
    /// and frame whole-ness (a mixed frame or skipped frame breaks it).</summary>
    private static bool IsRamp(byte[] b, long first, int ch = 2)
    {
        // Only the first two channels of each frame are compared. Exact float equality holds
        // because the ramp values here stay below 2^24, where floats represent integers exactly.
        // An empty block passes, which is why callers also check the length.
        var f = Floats(b);
        for (int i = 0; i < f.Length / ch; i++)
            if (f[i * ch] != first + i || f[i * ch + 1] != -(first + i)) return false;
        return true;
    }

    /// <summary>
    /// Byte-wise, so only +0.0f samples count as silent.
    /// </summary>
    private static bool AllZero(byte[] b) => b.All(x => x == 0);

    /// <summary>
    /// Every step runs inside one try, so an unexpected exception becomes a single FAIL line; even
    /// then the report is written and the exit code returned.
    /// </summary>
    internal static int Run(string outDir)
    {
      var w = new TestLog();
      Directory.CreateDirectory(outDir);
      w.lines = [];
      w.pass = 0;
      w.fail = 0;
      // Saves the injectable clock and tap name so the finally block can put them back whatever
      // happens.
      var origNow = SourceDelayTap.Now;
      var origName = SourceDelayTap.Name;
      try
      {
        // ----- Probe states
        w.Check("the real tap name is Global\\CalvaToSourceDelayTap (as the patch writes it)",
            SourceDelayTap.Name == @"Global\CalvaToSourceDelayTap");
        // A name that no writer ever created must probe as Missing.
        w.Check("probe: no mapping -> Missing", SourceDelayTap.Probe(TestName("none")) == SourceDelayTapState.Missing);
        using (var p = new FakeSourceDelayTapWriter(TestName("probe"), 48000, 2))
        {
            // The heartbeat is stamped at t0 and Now is placed relative to it, so its age is
            // exact: 100 ms reads as Alive, 2500 ms as Stopped.
            long t0 = Stopwatch.GetTimestamp();
            p.Alive(t0);
            SourceDelayTap.Now = () => t0 + Ms(100);
            w.Check("probe: magic ok, tapping, heartbeat 100 ms old -> Alive",
                SourceDelayTap.Probe(p.Name) == SourceDelayTapState.Alive);
            SourceDelayTap.Now = () => t0 + Ms(2500);
            w.Check("probe: heartbeat 2.5 s old -> Stopped (patch not running)",
                SourceDelayTap.Probe(p.Name) == SourceDelayTapState.Stopped);
            SourceDelayTap.Now = () => t0 + Ms(100);
            // Each header field is broken on its own and restored before the next one, so each
            // Missing result is caused by that field alone.
            p.SetMagic(0xDEADBEEF);
            w.Check("probe: bad magic -> Missing", SourceDelayTap.Probe(p.Name) == SourceDelayTapState.Missing);
            // Restores the magic value the probe accepts before the version is tested.
            p.SetMagic(1347704646u);
            p.SetVersion(2);
            w.Check("probe: unknown version -> Missing (CalvaTo too old for this patch)",
                SourceDelayTap.Probe(p.Name) == SourceDelayTapState.Missing);
            p.SetVersion(1);
            p.SetSampleFormat(0);   // patch's math path is not tapping
            w.Check("probe: patch not tapping (format 0, e.g. non-float output) -> Missing",
                SourceDelayTap.Probe(p.Name) == SourceDelayTapState.Missing);
            p.SetSampleFormat(1);
            w.Check("probe: back to normal -> Alive",
                SourceDelayTap.Probe(p.Name) == SourceDelayTapState.Alive);
            w.Check("CalvaTo opens the ring read-only (a write through its view fails)",
                ReadOnlyProof(p.Name));
        }
        // Runs after the using block has disposed the writer, so no mapping of that name exists
        // any more.
        w.Check("probe: writer gone (mapping closed) -> Missing",
            SourceDelayTap.Probe(TestName("probe")) == SourceDelayTapState.Missing);

        // ----- Reader: what a sound-playing poll delivers
        using (var wr = new FakeSourceDelayTapWriter(TestName("read"), 48000, 2))
        {
            long t0 = Stopwatch.GetTimestamp();
            wr.Alive(t0);
            wr.WriteRamp(1000);                       // old frames written BEFORE opening
            // TryOpen is expected to succeed on a live writer, hence the null-forgiving operator;
            // the reader gets t0 as its start time.
            using var tap = SourceDelayTap.TryOpen(wr.Name)!;
            var rd = new SourceDelayTapReader(tap, t0);
            w.Check("reader format = the ring's (48000 Hz, 2 ch, IEEE float)",
                rd.WaveFormat.SampleRate == 48000 && rd.WaveFormat.Channels == 2
                && rd.WaveFormat.Encoding == WaveFormatEncoding.IeeeFloat);
            // The 1000 frames written before the reader existed are skipped, because its position
            // starts at the writer's frame count.
            w.Check("reader starts at the newest frame (old frames are not replayed late)",
                rd.ReadPosition == 1000);
            // Only 2 ms after t0 and with a fresh heartbeat, Poll returns null rather than zeros.
            w.Check("nothing new, 2 ms later -> nothing delivered", rd.Poll(t0 + Ms(2)) == null);

            long first = wr.WriteRamp(480);            // 10 ms just written
            var poll = rd.Poll(t0 + Ms(10));
            // 480 stereo float frames are 480 * 2 * 4 = 3840 bytes; the detail shows the frame
            // count as bytes / 8.
            w.Check("480 new frames -> exactly those 480 frames, in order",
                poll != null && poll.Length == 3840 && IsRamp(poll, first),
                $"{poll?.Length / 8} frames");
            first = wr.WriteRamp(100);                 // two writes between polls
            wr.WriteRamp(380);
            // The 100 + 380 frames written between polls must come back as one 3840-byte block
            // that starts at the first ramp value of the 100.
            w.Check("two writes between polls -> one contiguous block of 480",
                (poll = rd.Poll(t0 + Ms(20))) != null && poll.Length == 3840 && IsRamp(poll, first));

            // writer alive but silent: PollAll fills 50 ms in pieces of
            // at most 10 ms each (bounded writes keep WASAPI/DMO fed)
            wr.Alive(t0 + Ms(20));
            // From the last poll at 20 ms to 70 ms is 50 ms, so 50 * 48 = 2400 zero frames are
            // expected; with each piece at most 3840 bytes, that takes at least five pieces.
            var polls = rd.PollAll(t0 + Ms(70)).ToList();
            long silentFrames = polls.Sum(x => x.Length / 8);
            w.Check("writer alive but nothing playing for 50 ms -> all 50 ms of zeros by that poll, in pieces of at most 10 ms (queues stay fed)",
                silentFrames == 2400 && polls.All(x => x.Length <= 3840 && AllZero(x)),
                $"{silentFrames} frames in {polls.Count} pieces, largest {(polls.Count > 0 ? polls.Max(x => x.Length) / 8 : 0)}");
            w.Check("  and not marked stopped", !rd.WriterStopped);
            first = wr.WriteRamp(480);                 // sound resumes in the same capture
            wr.Alive(t0 + Ms(75));
            // At the 80 ms poll the heartbeat is 5 ms old; the 480 new frames must come back
            // alone, with no zero fill for the 70 to 80 ms gap.
            poll = rd.Poll(t0 + Ms(80));
            w.Check("sound resumes -> real frames again, no zeros mixed in",
                poll != null && IsRamp(poll, first) && poll.Length == 3840);
        }

        // ----- Reader: index wrap
        using (var wr = new FakeSourceDelayTapWriter(TestName("wrap"), 48000, 2, capacity: 4096))
        {
            long t0 = Stopwatch.GetTimestamp();
            wr.Alive(t0);
            using var tap = SourceDelayTap.TryOpen(wr.Name)!;
            var rd = new SourceDelayTapReader(tap, t0);
            // next is the ramp value the following block must start with; received totals the
            // frames delivered.
            long next = 0, received = 0;
            bool intact = true;
            for (int k = 0; k < 140; k++)              // 42 000 frames through a 4096-frame ring
            {
                // Each lap writes 300 frames (6.25 ms at 48 kHz), refreshes the heartbeat at k * 6
                // ms and polls 1 ms later, so no fall-behind should be counted. 140 laps is 42,000
                // frames, a little over ten trips around 4096 slots.
                wr.WriteRamp(300);
                wr.Alive(t0 + Ms(k * 6));
                var b = rd.Poll(t0 + Ms(k * 6 + 1));
                // A null poll or a break in the ramp ends the loop and fails the check.
                if (b == null || !IsRamp(b, next)) { intact = false; break; }
                next += b.Length / 8;
                received += b.Length / 8;
            }
            w.Check("wrap: 42000 frames through a 4096-frame ring (10 laps) arrive whole and in order",
                intact && received == 42000 && rd.FellBehindCount == 0,
                $"{received} frames, fell behind {rd.FellBehindCount}");
        }

        // ----- Reader: more than 100 ms behind -> drop to newest 10 ms
        using (var wr = new FakeSourceDelayTapWriter(TestName("behind"), 48000, 2, capacity: 65536))
        {
            long t0 = Stopwatch.GetTimestamp();
            wr.Alive(t0);
            using var tap = SourceDelayTap.TryOpen(wr.Name)!;
            var rd = new SourceDelayTapReader(tap, t0);
            wr.WriteRamp(24000);                        // 500 ms of data; poll never called (stall)
            wr.Alive(t0 + Ms(500));
            // 24000 frames are 500 ms of backlog, beyond the 100 ms limit, so only the newest 480
            // remain: ramp values 23520 to 23999, with FellBehindCount now 1.
            var b = rd.Poll(t0 + Ms(500));
            w.Check("fell behind 500 ms -> delivers only the newest 10 ms (480 frames), counted",
                b != null && b.Length == 3840 && IsRamp(b, 24000 - 480) && rd.FellBehindCount == 1,
                $"{b?.Length / 8} frames");
            wr.WriteRamp(4000);                          // 83 ms behind < 100 -> whole block, no jump
            // 4000 frames are 32,000 bytes, starting right after the 24000 frames already written.
            b = rd.Poll(t0 + Ms(590));
            w.Check("83 ms behind (under the 100 ms limit) -> delivered whole, no jump",
                b != null && b.Length == 32000 && IsRamp(b, 24000) && rd.FellBehindCount == 1);
            wr.WriteRamp(70000);                         // lapped by more than the whole ring
            // The writer total is now 28,000 + 70,000 = 98,000 frames, more than the 65,536-frame
            // ring, so the newest 480 start at 98,000 - 480 = 97,520.
            b = rd.Poll(t0 + Ms(2000));
            w.Check("lapped by more than the whole ring -> newest 10 ms only, no torn data",
                b != null && b.Length == 3840 && IsRamp(b, 97520) && rd.FellBehindCount == 2);
        }

        // ----- Reader: writer stopped -> zeros at real-time pace, then the watch sees Stopped
        using (var wr = new FakeSourceDelayTapWriter(TestName("stopped"), 48000, 2))
        {
            long t0 = Stopwatch.GetTimestamp();
            wr.Alive(t0);
            using var tap = SourceDelayTap.TryOpen(wr.Name)!;
            var rd = new SourceDelayTapReader(tap, t0);
            wr.WriteRamp(480);
            rd.Poll(t0 + Ms(10));                        // one block, then the writer stops (no more Alive)
            // Expected zeros are 3990 ms * 48 frames/ms = 191,520, and the check allows a miss of
            // up to 1920 frames (40 ms).
            long zeroFrames = 0L;
            bool allZero = true, sawStopped = false;
            long stoppedAt = -1L;
            for (long ms = 12; ms <= 4000; ms += 2)      // fine-grained polls -> all zeros on time
            {
                var b = rd.Poll(t0 + Ms(ms));
                // Each non-null poll adds its frames and must be silent; a null poll adds nothing,
                // which would show up as a shortfall.
                if (b is not null) { zeroFrames += b.Length / 8; allZero &= AllZero(b); }
                // Records the first poll time at which the reader reports the writer as stopped.
                if (rd.WriterStopped && !sawStopped) { sawStopped = true; stoppedAt = ms; }
            }
            // 4000 ms total, first block aside: ~3990 ms of zeros at 48 kHz
            w.Check("writer stopped: zeros keep coming at real-time pace (never garbage, never a gap)",
                allZero && Math.Abs(zeroFrames - 3990L * 48) <= 1920, $"{zeroFrames} zero frames for 3990 ms");
            // The last heartbeat was at t0, so with 2 ms polls the stopped flag should first
            // appear between 2000 and 2010 ms.
            w.Check("writer stopped: reported once the heartbeat is 2 s old", sawStopped && stoppedAt >= 2000 && stoppedAt <= 2010, $"at {stoppedAt} ms");
            SourceDelayTap.Now = () => t0 + Ms(4000);    // 1 s capture check now runs against the same mapping
            w.Check("writer stopped: the 1 s capture check sees Stopped (MainForm falls back to endpoint with words)",
                SourceDelayTap.Probe(wr.Name) == SourceDelayTapState.Stopped);
            wr.Alive(t0 + Ms(4000));                      // patch restarts in the same process
            long first = wr.WriteRamp(480);
            // Only 2 ms after the renewed heartbeat, the 480 new frames must come through and the
            // stopped flag must be cleared.
            var poll = rd.Poll(t0 + Ms(4002));
            w.Check("writer back (same mapping) -> real frames again, stopped flag cleared",
                poll != null && IsRamp(poll, first) && !rd.WriterStopped);
            wr.SetMagic(0u);                              // writer disappears mid-run
            var gone = rd.Poll(t0 + Ms(4100));
            w.Check("bad magic mid-run -> zeros, treated as stopped (no exception, no garbage)",
                rd.WriterStopped && gone is not null && AllZero(gone));
        }

        // ----- Reader: re-lock and format change
        using (var wr = new FakeSourceDelayTapWriter(TestName("format"), 48000, 2))
        {
            long t0 = Stopwatch.GetTimestamp();
            wr.Alive(t0);
            using var tap = SourceDelayTap.TryOpen(wr.Name)!;
            var rd = new SourceDelayTapReader(tap, t0);
            wr.WriteRamp(480);
            // Consumes the first block, so the next poll starts at the 2000-frame backlog.
            rd.Poll(t0 + Ms(10));
            long first = wr.WriteRamp(2000);            // 41.7 ms backlog older than the new epoch
            wr.Relock(48000, 2);                         // tap restarted (not applied until:)
            wr.WriteRamp(480);
            // The poll must return the 2000 backlog frames plus the 480 written after the re-lock,
            // 2480 frames or 19,840 bytes, as one unbroken ramp with one resync counted.
            var poll = rd.Poll(t0 + Ms(20));
            w.Check("re-lock, same format -> keeps reading, nothing lost or repeated",
                rd.ResyncCount == 1 && poll != null && poll.Length == 19840 && IsRamp(poll, first) && !rd.FormatChanged);
            wr.Relock(44100, 2);                         // playback format changed too
            wr.WriteRamp(441);                           // 10 ms at the new rate
            // A null result also passes; what must not appear is non-zero data at the new rate.
            var change = rd.Poll(t0 + Ms(30));
            w.Check("format change 48000 -> 44100 Hz: no wrong-rate frames delivered, FormatChanged set",
                rd.FormatChanged && (change == null || AllZero(change)));
            // 50 ms later the reader still returns zeros rather than nothing.
            var more = rd.Poll(t0 + Ms(80));
            w.Check("  then zeros (queues fed until the restart)", more != null && AllZero(more));
            // the capture layer wires this: a changed format restarts the capture
            var down = SourceDelayCapture.Select(true, 20, false, SourceDelayTapState.Alive, 48000, 2);
            var up = SourceDelayCapture.Select(true, 20, false, SourceDelayTapState.Alive, 44100, 2);
            w.Check("  and the capture choice sees a different capture (the watch restarts routing in the new format)",
                !down.SameCapture(up));
            // a 6-channel ring: opened at its own format; the router then
            // refuses it exactly as it refuses 6-channel endpoint loopback
            w.Check("a 6-channel ring opens as a 6-channel capture (the router then refuses it as for endpoint loopback)",
                SixChannel(TestName("six")));
        }
        // Puts the clock back on real time, because the capture thread and router steps below run
        // on the wall clock.
        SourceDelayTap.Now = Stopwatch.GetTimestamp;

        // ----- Capture thread: DataAvailable only on its own thread; frames in order, no zeros
        using (var wr = new FakeSourceDelayTapWriter(TestName("thread"), 48000, 2))
        {
            // Building a capture on a name with no mapping must throw with a message that contains
            // the given phrase.
            w.Check("capture refuses a missing tap with plain words",
                Throws(() => new SourceDelayTapCapture(TestName("nothing")), "patch needs updating"));
            var cap = new SourceDelayTapCapture(wr.Name);
            var got = new List<byte[]>();
            int stopped = 0;
            Exception? stopEx = null;
            int threadId = -1;
            // The handler runs on the capture's worker thread, hence the lock on got; it copies
            // only BytesRecorded bytes, not the whole buffer.
            cap.DataAvailable += (_, e) =>
            {
                lock (got) { got.Add(e.Buffer.AsSpan(0, e.BytesRecorded).ToArray()); threadId = Environment.CurrentManagedThreadId; }
            };
            cap.RecordingStopped += (_, e) => { stopped++; stopEx = e.Exception; };
            w.Check("capture WaveFormat known before StartRecording (48000 Hz stereo float)",
                cap.WaveFormat.SampleRate == 48000 && cap.WaveFormat.Channels == 2 && cap.WaveFormat.BitsPerSample == 32);
            cap.StartRecording();
            var sw = Stopwatch.StartNew();
            long written = 0;
            while (sw.ElapsedMilliseconds < 400)         // writer thread: Alive + 10 ms blocks
            {
                wr.Alive(Stopwatch.GetTimestamp());
                wr.WriteRamp(480);
                written += 480;
                Thread.Sleep(10);
            }
            var deadline = Stopwatch.StartNew();
            while (cap.Reader.ReadPosition < written && deadline.ElapsedMilliseconds < 1000) Thread.Sleep(1);
            cap.StopRecording();
            var all = got.SelectMany(x => x).ToArray();
            long frames = all.Length / 8;
            // The capture starts at the writer's newest frame, so the first ramp value may be
            // above zero; first + frames == written then shows nothing was lost through to the
            // end.
            long first = frames > 0 ? (long)Floats(all)[0] : -1;
            w.Check("capture thread: every frame written after start arrives once, in order, no zeros inserted",
                frames > 0 && IsRamp(all, first) && first + frames == written, $"{frames} of {written} frames, first {first}");
            // Compares against the test's own thread id; -1 means the handler never ran.
            w.Check("capture thread: DataAvailable comes from its own worker thread", threadId != -1 && threadId != Environment.CurrentManagedThreadId);
            w.Check("capture thread: StopRecording -> RecordingStopped once, no error", stopped == 1 && stopEx is null);
            cap.Dispose();
        }

        // ----- Router wiring: sourceDelayTap=true opens the tap capture
        RouterCheck(w.Check, TestName("router"));
      }
      catch (Exception e) { w.Check("no unexpected exception", false, e.ToString()); }
      finally
      {
        SourceDelayTap.Now = origNow;
        SourceDelayTap.Name = origName;
        AudioRouter.TapCaptureFactory = null;
        AudioRouter.CaptureFactory = null;
        AudioRouter.OutputFactory = null;
      }
      // The summary line goes first and a note line second; only the fail count decides PASS or
      // FAIL.
      w.lines.Insert(0, $"CalvaTo 8.6.2 --sd-tap-test  {DateTime.Now:yyyy-MM-dd HH:mm:ss}  RESULT: {(w.fail == 0 ? "PASS" : "FAIL")} ({w.pass} passed, {w.fail} failed)");
        w.lines.Insert(1, "Silent: in-process fake tap writer on Local\\ test names; no audio device opened, nothing played, no window.");
        File.WriteAllLines(Path.Combine(outDir, "sd-tap-test.txt"), w.lines);
        // Exit code is 0 when no check failed and 1 otherwise.
        return w.fail == 0 ? 0 : 1;
    }

    /// <summary>True when the action throws an exception whose message
    /// contains the given text.</summary>
    private static bool Throws(Action a, string text)
    {
        // Returns false when nothing is thrown, and also when the exception message lacks the
        // text.
        try { a(); return false; }
        catch (Exception e) { return e.Message.Contains(text); }
    }

    /// <summary>With read-only rights on the mapping a read-write view is
    /// refused; the tap itself still opens and reads a valid header.</summary>
    private static bool ReadOnlyProof(string name)
    {
        // Opens the same mapping with read rights only; asking for a read-write view on it must
        // raise UnauthorizedAccessException.
        using var mm = MemoryMappedFile.OpenExisting(name, MemoryMappedFileRights.Read);
        try
        {
            using var w = mm.CreateViewAccessor(0, 0, MemoryMappedFileAccess.ReadWrite);
            return false;   // a write allowed means CalvaTo broke the contract
        }
        catch (UnauthorizedAccessException)
        {
            var t = SourceDelayTap.TryOpen(name);
            // Inside the catch, the tap is opened through TryOpen and its header must parse;
            // Dispose returns true so disposal can end the && chain.
            return t is not null && t.ReadHeader().LayoutOk && Dispose(t);
        }
    }

    /// <summary>
    /// Disposes the object and returns true, so disposal fits inside a boolean expression.
    /// </summary>
    private static bool Dispose(IDisposable d) { d.Dispose(); return true; }

    private static bool SixChannel(string name)
    {
        // Six channels: one poll of 100 frames should be 100 * 6 * 4 = 2400 bytes.
        using var wr = new FakeSourceDelayTapWriter(name, 48000, 6);
        using var tap = SourceDelayTap.TryOpen(name)!;
        var rd = new SourceDelayTapReader(tap, Stopwatch.GetTimestamp());
        wr.WriteRamp(100);
        var b = rd.Poll(Stopwatch.GetTimestamp());
        return rd.WaveFormat.Channels == 6 && b is not null && b.Length == 2400;
    }

    /// <summary>The router wiring: with sourceDelayTap=true the process-level
    /// factory yields a tap capture (endpoint-loopback factory not invoked),
    /// with false it yields the endpoint loopback — through the real
    /// AudioRouter handoff by actually reading the output after the tap
    /// writes sound in.</summary>
    private sealed class RouterState { public SourceDelayTapCapture? tapCap; public string name = ""; public int endpointMade; }

    private static void RouterCheck(Action<string, bool, string> Check, string name)
    {
      // A single object holds what the factory lambdas change, so the checks read through it what
      // the router did.
      var w = new RouterState();
      w.name = name;    // tap name
        // Real render endpoints are enumerated only to supply device objects and IDs; duplicate
        // IDs are dropped and two are kept, the first as source and the second as output.
        using var en = new MMDeviceEnumerator();
        var list = en.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active).GroupBy(d => d.ID)
            .Select(g => g.First()).Take(2).ToList();
        // With fewer than two endpoints it records a passing SKIP line and returns without testing
        // the router.
        if (list.Count < 2) { Check("router: SKIP (needs 2 endpoint objects)", true, ""); return; }
        var src = list[0];
        using var wr = new FakeSourceDelayTapWriter(w.name, 48000, 2);
        // Counter snapshot; the last check requires that the router opened no real device after
        // this point.
        int opens0 = AudioRouter.RealDeviceOpens;
        w.endpointMade = 0;
        w.tapCap = null;
        // All three factories are replaced. The tap factory records the capture it builds, the
        // endpoint factory counts its calls and returns an inert capture, and outputs play
        // nothing. Run's finally block resets them to null.
        AudioRouter.TapCaptureFactory = () => w.tapCap = new SourceDelayTapCapture(w.name);
        AudioRouter.CaptureFactory = (a, b) => { w.endpointMade++; return new StandInCapture(); };
        AudioRouter.OutputFactory = (d, c) => new StandInOutput();
        var outTarget = new PhysicalOutputTarget(new PhysicalOutputSetting
        { Id = "rear-left", Name = "Rear Left", EndpointId = list[1].ID, DefaultMix = DefaultMixRoute.Left, GainPercent = 100 }, list[1]);
        using var r = new AudioRouter();
        r.SetLevels(100, 100, 0, 100);
        // With sourceDelayTap true, the router must build its capture through TapCaptureFactory,
        // never CaptureFactory, and report no native process id.
        r.Start(src, new[] { outTarget }, outputLatencyMs: 10, sourceDelayTap: true);
        Check("router: sourceDelayTap -> the tap capture is used (not endpoint loopback)",
            w.tapCap is not null && w.endpointMade == 0 && r.UsingSourceDelayTap && r.NativeProcessId is null, "");
        var sw = Stopwatch.StartNew();             // feed through the handoff
        // About 200 ms of 10 ms blocks with fresh heartbeats, so the tap capture has data to pass
        // to the router.
        while (sw.ElapsedMilliseconds < 200) { wr.Alive(Stopwatch.GetTimestamp()); wr.WriteRamp(480); Thread.Sleep(10); }
        var buf = new byte[1 << 20];
        // Reads output index 0; to pass it needs more than one 10 ms block (3840 bytes) and at
        // least one non-zero sample.
        int n = r.ReadOutputForTest(0, buf);       // drains this output's queue
        Check("router: the tap's sound reaches the routed output's queue",
            n > 8 * 480 && Floats(buf.AsSpan(0, n).ToArray()).Any(x => x != 0f), $"{n / 8} frames queued");
        r.Stop();
        Check("router: stop clears UsingSourceDelayTap", !r.UsingSourceDelayTap, "");
        // When the same router is restarted with sourceDelayTap false, the endpoint factory must
        // be called exactly once.
        r.Start(src, new[] { outTarget }, outputLatencyMs: 10, sourceDelayTap: false);
        Check("router: without sourceDelayTap -> endpoint capture exactly as before", w.endpointMade == 1 && !r.UsingSourceDelayTap, "");
        r.Stop();
        Check("router: no real Windows audio device opened", AudioRouter.RealDeviceOpens == opens0, $"{AudioRouter.RealDeviceOpens - opens0}");
    }
}
