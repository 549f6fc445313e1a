/*
 * Reads audio that another process publishes into a named shared-memory ring and turns it into a
 * paced NAudio capture stream. SourceDelayTap maps the section read-only, decodes its fixed header
 * and copies frames out of the ring. SourceDelayTapReader keeps a read cursor against the
 * published write position, resyncs when it falls behind or the writer restarts, and makes up
 * silence on the wall clock when no data arrives. SourceDelayTapCapture owns one tap and one
 * reader and drives Poll from a high-priority worker thread roughly every 2 ms. It raises each
 * block as DataAvailable and reports a stopped writer or a format change once each.
 */
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;

namespace CalvaTo;

/// <summary>Read side of the Source Delay tap: a named memory-mapped ring of float frames behind a
/// 128-byte header, published by the writer.</summary>
internal sealed class SourceDelayTap : IDisposable
{
    /// <summary>
    /// The mapping name is looked up in the global kernel object namespace; the settable Name below
    /// replaces it for every caller that passes no explicit name.
    /// </summary>
    internal const string DefaultName = "Global\\CalvaToSourceDelayTap";
    /// <summary>FWTP, little-endian.</summary>
    internal const uint Magic = 0x50545746;
    internal const uint Version = 1;
    internal const uint HeaderBytes = 128;
    internal const int MaxChannels = 8;
    internal const int MaxCapacityFrames = 1 << 20;
    internal const int StaleMs = 2000;

    /// <summary>
    /// Static and mutable, so a test can point every TryOpen and Probe without an argument at
    /// another mapping.
    /// </summary>
    internal static string Name = DefaultName;
    /// <summary>QPC timestamp source.</summary>
    internal static Func<long> Now = Stopwatch.GetTimestamp;

    private readonly MemoryMappedFile map;
    private readonly MemoryMappedViewAccessor view;

    private SourceDelayTap(MemoryMappedFile map, MemoryMappedViewAccessor view)
    {
        this.map = map;
        this.view = view;
    }

    /// <summary>null when no tap exists. Owns and closes its handles.</summary>
    internal static SourceDelayTap? TryOpen(string? name = null)
    {
        MemoryMappedFile? map = null;
        try
        {
            // Offset 0 and size 0 map the whole section, so the view's Capacity is the real size
            // of the section. Any failure here, such as no section or no access, ends in the catch
            // and yields null.
            map = MemoryMappedFile.OpenExisting(name ?? Name, MemoryMappedFileRights.Read);
            var view = map.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
            // A view smaller than the header can't even be decoded, so it counts as no tap.
            if (view.Capacity < HeaderBytes)
            {
                view.Dispose();
                map.Dispose();
                return null;
            }
            return new SourceDelayTap(map, view);
        }
        catch
        {
            map?.Dispose();
            return null;
        }
    }

    /// <summary>
    /// The reader checks this against the header's ring size before it copies anything.
    /// </summary>
    internal long ViewBytes => view.Capacity;

    /// <summary>Header of the currently mapped view.</summary>
    internal SourceDelayTapHeader ReadHeader()
    {
        // Fields are read at fixed byte offsets from 0 to 71; offset 32 is the write position,
        // which WritePos also reads on its own.
        var header = new SourceDelayTapHeader(
            view.ReadUInt32(0), view.ReadUInt32(4), view.ReadUInt32(8),
            view.ReadInt32(12), view.ReadInt32(16), view.ReadUInt32(20),
            view.ReadInt32(24), view.ReadUInt32(28),
            view.ReadInt64(32), view.ReadInt64(40), view.ReadInt64(48), view.ReadInt64(56),
            view.ReadUInt32(64), view.ReadUInt32(68));
        // A full fence after the header reads keeps the later ring reads from being moved ahead of
        // them, so copied frames are at least as new as the write position just seen.
        Thread.MemoryBarrier();
        return header;
    }

    internal long WritePos()
    {
        // Cheaper re-read of the write position alone, used to check whether the writer overtook a
        // copy in progress.
        var w = view.ReadInt64(32);
        Thread.MemoryBarrier();
        return w;
    }

    /// <summary>Copies frames at the logical frame cursor, wrapping inside the ring.</summary>
    internal void CopyFrames(long from, int frames, int channels, int capacityFrames, byte[] dest, int destOffset)
    {
        // Each frame is channels 32-bit floats, so step is its byte stride in the ring.
        var step = channels * 4;
        int wrapped = 0;
        // The size is checked in 64-bit before reading, so a header claiming a ring bigger than
        // the mapping throws instead of reading past the view.
        if ((long)HeaderBytes + (long)capacityFrames * step > view.Capacity)
            throw new InvalidDataException("Source Delay tap: ring larger than its mapping");
        // Example with a capacity of 1000, from 1990 and 30 frames: the first pass copies 10
        // frames at ring frame 990, the second 20 frames at ring frame 0.
        while (wrapped < frames)
        {
            var ringFrame = (int)((from + wrapped) % capacityFrames);
            var contiguous = Math.Min(frames - wrapped, capacityFrames - ringFrame);
            view.ReadArray<byte>((long)HeaderBytes + (long)ringFrame * step, dest, destOffset + wrapped * step, contiguous * step);
            wrapped += contiguous;
        }
    }

    /// <summary>Fresh iff alive_qpc > 0 and (now - alive_qpc) maps to under <see cref="StaleMs"/> on THE WRITER'S OWN FREQUENCY.</summary>
    internal static bool Fresh(in SourceDelayTapHeader h, long nowQpc)
    {
        // The age is measured in the writer's tick rate when the header gives one; otherwise the
        // local Stopwatch frequency stands in.
        var freq = h.QpcFrequency > 0 ? h.QpcFrequency : Stopwatch.Frequency;
        // Example at 10,000,000 ticks per second: an age of 15,000,000 ticks is 1500 ms, under
        // 2000, so fresh. An AliveQpc of 0 or less is never fresh.
        return h.AliveQpc > 0 && (nowQpc - h.AliveQpc) * 1000 / freq < StaleMs;
    }

    /// <summary>null = no tap. A bad layout is Missing too.</summary>
    internal static SourceDelayTapState Classify(SourceDelayTapHeader? header, long nowQpc)
    {
        // Order matters: the layout is checked first, so a stale heartbeat with a bad layout still
        // reads as Missing, not Stopped.
        if (header is not { } h || !h.LayoutOk) return SourceDelayTapState.Missing;
        if (!Fresh(h, nowQpc)) return SourceDelayTapState.Stopped;
        // A fresh writer that is not tapping is reported as Missing, the same as no tap.
        return h.Tapping ? SourceDelayTapState.Alive : SourceDelayTapState.Missing;
    }

    /// <summary>
    /// One-shot status check: it opens, reads one header and disposes the tap at once.
    /// </summary>
    internal static SourceDelayTapState Probe(string? name = null)
    {
        using var tap = TryOpen(name);
        return Classify(tap?.ReadHeader(), Now());
    }

    public void Dispose()
    {
        view.Dispose();
        map.Dispose();
    }
}

/// <summary>Paces reads against the writer and fills idle gaps with silence on the wall clock.</summary>
internal sealed class SourceDelayTapReader
{
    /// <summary>Margin behind the write head kept after a resync, in ms.</summary>
    internal const int MarginMs = 10;
    /// <summary>Reader falls this far behind the write head before snapping back to the margin.</summary>
    internal const int FallBehindMs = 100;
    /// <summary>Idle after this long without output; then silence is synthesised against the wall clock.</summary>
    internal const int IdleGapMs = 40;
    /// <summary>Most silence synthesised per poll.</summary>
    internal const int ZeroBlockMs = 10;

    private bool idle;
    private long idleStartQpc;
    private long idleFrames;
    private readonly SourceDelayTap tap;
    /// <summary>
    /// Ticks per second used for both idle timing and silence synthesis. It comes from the
    /// constructor argument, else from the header, else from Stopwatch.
    /// </summary>
    private readonly long qpcFrequency;
    private uint generation;
    private long readPos;
    private long lastOutQpc;

    internal NAudio.Wave.WaveFormat WaveFormat { get; }
    internal int CapacityFrames { get; }
    internal int FellBehindCount { get; private set; }
    internal int ResyncCount { get; private set; }
    internal long ZeroFrames { get; private set; }
    internal long DataFrames { get; private set; }
    internal bool FormatChanged { get; private set; }
    internal bool WriterStopped { get; private set; }
    internal long ReadPosition => readPos;

    /// <summary>
    /// Throws unless the tap classifies as Alive and its ring fits the mapping, so later CopyFrames
    /// calls start from a checked layout.
    /// </summary>
    internal SourceDelayTapReader(SourceDelayTap tap, long nowQpc, long? qpcFrequency = null)
    {
        this.tap = tap;
        var header = tap.ReadHeader();
        var state = SourceDelayTap.Classify(header, nowQpc);
        if (state != SourceDelayTapState.Alive)
            throw new InvalidOperationException($"Source Delay tap is not available ({state}).");
        if ((long)SourceDelayTap.HeaderBytes + (long)header.CapacityFrames * header.Channels * 4 > tap.ViewBytes)
            throw new InvalidOperationException("Source Delay tap: ring larger than its mapping.");
        // The sample rate and channel count are fixed here; a later header with other values only
        // sets FormatChanged and never rebuilds this format.
        this.qpcFrequency = qpcFrequency ?? (header.QpcFrequency > 0 ? header.QpcFrequency : Stopwatch.Frequency);
        WaveFormat = NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat(header.SampleRate, header.Channels);
        CapacityFrames = header.CapacityFrames;
        generation = header.Generation;
        // Reading starts at the current write head, so frames already in the ring are never
        // delivered.
        readPos = header.WritePos;
        // Counts as an output time, so idle silence starts only IdleGapMs after construction.
        lastOutQpc = nowQpc;
    }

    /// <summary>
    /// Example at 48 kHz: 100 ms is 4800 frames and 10 ms is 480.
    /// </summary>
    private long Frames(int ms) => (long)WaveFormat.SampleRate * ms / 1000;

    /// <summary>
    /// Called before capture starts; it moves the cursor back to the head so data written since
    /// construction is skipped, and it clears the idle state.
    /// </summary>
    internal void Start(long nowQpc)
    {
        var header = tap.ReadHeader();
        if (header.LayoutOk && header.Tapping)
        {
            if (header.SampleRate != WaveFormat.SampleRate || header.Channels != WaveFormat.Channels)
                FormatChanged = true;
            generation = header.Generation;
            readPos = header.WritePos;
        }
        lastOutQpc = nowQpc;
        idle = false;
    }

    private long Ms(long qpcTicks) => qpcTicks * 1000 / qpcFrequency;

    /// <summary>
    /// With the same timestamp it keeps polling only while the reader is idle, so one call can
    /// catch up several silence blocks; a data block or a null ends it. The loop stops after 1000
    /// blocks.
    /// </summary>
    internal IEnumerable<byte[]> PollAll(long nowQpc)
    {
        for (int i = 0; i < 1000; i++)
        {
            var block = Poll(nowQpc);
            if (block == null) yield break;
            yield return block;
            if (!idle) yield break;
        }
    }

    internal byte[]? Poll(long nowQpc)
    {
        var header = tap.ReadHeader();
        // A bad layout is treated like a stale writer, and both set WriterStopped.
        var fresh = header.LayoutOk && SourceDelayTap.Fresh(header, nowQpc);
        WriterStopped = !fresh;
        var tapping = fresh && header.Tapping;
        // Once set, FormatChanged is never cleared here, and every later poll skips real data and
        // only makes silence.
        if (tapping && (header.SampleRate != WaveFormat.SampleRate || header.Channels != WaveFormat.Channels))
        {
            FormatChanged = true;
        }
        else if (tapping && header.Generation != generation)
        {
            generation = header.Generation;
            ResyncCount++;
        }

        if (tapping && !FormatChanged)
        {
            var writePos = header.WritePos;
            // A write position behind the cursor also means a writer restart or reset, so the
            // cursor jumps back to it.
            if (writePos < readPos)
            {
                readPos = writePos;
                ResyncCount++;
            }
            var behind = writePos - readPos;
            // Snaps back when more than 100 ms behind, or when so close to a full ring that the
            // oldest frames may already be overwritten. Example at 48 kHz with 6000 frames behind:
            // the cursor moves to writePos minus 480.
            if (behind > Frames(FallBehindMs) || behind > CapacityFrames - Frames(MarginMs))
            {
                readPos = Math.Max(0, writePos - Frames(MarginMs));
                behind = writePos - readPos;
                FellBehindCount++;
            }
            if (behind > 0)
            {
                var frames = (int)behind;
                var data = new byte[frames * WaveFormat.BlockAlign];
                tap.CopyFrames(readPos, frames, WaveFormat.Channels, CapacityFrames, data, 0);
                // If the writer has lapped the cursor during the copy, part of the copied data may
                // be overwritten, so the block is dropped and the cursor is resynced.
                if (tap.WritePos() - readPos > CapacityFrames)
                {
                    readPos = Math.Max(0, tap.WritePos() - Frames(MarginMs));
                    FellBehindCount++;
                    return null;
                }
                // Moves to the write position sampled before the copy, not the newer one, so
                // frames written during the copy are read next time.
                readPos = writePos;
                lastOutQpc = nowQpc;
                idle = false;
                DataFrames += frames;
                return data;
            }
        }

        // Reached when there was no data, no tapping or a format change; silence is produced only
        // after a gap.
        var sinceOutMs = Ms(nowQpc - lastOutQpc);
        if (!idle)
        {
            if (sinceOutMs < IdleGapMs) return null;
            idle = true;
            // Silence is timed from the last real output, so the first idle poll makes up the
            // whole gap.
            idleStartQpc = lastOutQpc;
            idleFrames = 0;
        }
        // Frames owed since idle began, less those already made. Example at 48 kHz, 50 ms after
        // the last output: 2400 frames owed, 480 emitted now, and later polls in the same PollAll
        // emit the rest.
        var deficit = (nowQpc - idleStartQpc) * WaveFormat.SampleRate / qpcFrequency - idleFrames;
        if (deficit <= 0) return null;
        var silent = Math.Min(deficit, Frames(ZeroBlockMs));
        idleFrames += silent;
        lastOutQpc = nowQpc;
        if (header.LayoutOk && header.Tapping && !FormatChanged)
            readPos = Math.Max(readPos, header.WritePos);
        ZeroFrames += silent;
        // Zero bytes are silence in IEEE float.
        return new byte[silent * WaveFormat.BlockAlign];
    }
}

/// <summary>NAudio capture source fed from the Source Delay tap on a dedicated high-priority thread
/// paced by a high-resolution waitable timer.</summary>
internal sealed class SourceDelayTapCapture : NAudio.Wave.IWaveIn
{
    /// <summary>
    /// Poll period in ms; Wait's relative due time of -20,000 in 100-ns units is this 2 ms.
    /// </summary>
    internal const int PollMs = 2;
    private readonly SourceDelayTap tap;
    private readonly SourceDelayTapReader reader;
    private Thread? worker;
    /// <summary>
    /// The two reported flags make each observation event fire only once per capture.
    /// </summary>
    private bool reportedStop;
    private bool reportedFormat;
    private readonly CancellationTokenSource cancel = new();

    /// <summary>Test hook: when set, the worker waits on it before polling.</summary>
    internal static ManualResetEventSlim? StartGateForTest;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint CreateWaitableTimerExW(nint attributes, string? name, uint flags, uint access);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetWaitableTimer(nint timer, ref long dueTime, int period, nint completion, nint arg, bool resume);

    [DllImport("kernel32.dll")]
    private static extern uint WaitForSingleObject(nint handle, uint ms);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);

    internal SourceDelayTapCapture(string? name = null)
    {
        // A constructor failure disposes the tap before rethrowing, so no mapping is left open.
        tap = SourceDelayTap.TryOpen(name) ?? throw new InvalidOperationException("Source Delay tap is not there (the patch needs updating).");
        try { reader = new SourceDelayTapReader(tap, SourceDelayTap.Now()); }
        catch { tap.Dispose(); throw; }
    }

    /// <summary>
    /// The setter ignores assignments; the format always comes from the header read at
    /// construction.
    /// </summary>
    public NAudio.Wave.WaveFormat WaveFormat { get => reader.WaveFormat; set { } }
    public event EventHandler<NAudio.Wave.WaveInEventArgs>? DataAvailable;
    public event EventHandler<NAudio.Wave.StoppedEventArgs>? RecordingStopped;
    internal SourceDelayTapReader Reader => reader;

    public void StartRecording()
    {
        // Each instance starts at most once; a second call throws even after a stop.
        if (worker != null) throw new InvalidOperationException("Capture already started");
        reader.Start(SourceDelayTap.Now());
        worker = new Thread(Run) { IsBackground = true, Name = "CalvaTo Source Delay tap", Priority = ThreadPriority.Highest };
        worker.Start();
    }

    private void Run()
    {
        Exception? done = null;
        // A zero handle means no timer was created (none at all without kernel32); Wait then
        // sleeps 1 ms instead.
        nint timer;
        // A zero handle is also what the API returns on failure, so that case falls back to
        // sleeping as well.
        try { timer = CreateWaitableTimerExW(IntPtr.Zero, null, 2, 0x001F0003); } catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { timer = 0; }
        try
        {
            var gate = StartGateForTest;
            // Lets a test hold the worker before it first polls.
            if (gate != null) gate.Wait();
            while (!cancel.IsCancellationRequested)
            {
                Wait(timer);
                // Empty blocks are skipped; data and silence blocks both go to DataAvailable on
                // this worker thread.
                foreach (var frames in reader.PollAll(SourceDelayTap.Now()))
                    if (frames.Length > 0)
                        DataAvailable?.Invoke(this, new NAudio.Wave.WaveInEventArgs(frames, frames.Length));
                if (reader.WriterStopped && !reportedStop)
                {
                    reportedStop = true;
                    RuntimeObservation.State("SourceDelayTap", new { writer_stopped = true });
                }
                if (reader.FormatChanged && !reportedFormat)
                {
                    reportedFormat = true;
                    RuntimeObservation.State("SourceDelayTap", new { format_changed = true });
                }
            }
        }
        catch (Exception ex)
        {
            done = ex;
        }
        finally
        {
            if (timer != IntPtr.Zero) CloseHandle(timer);
            // Runs whether the loop ended by cancellation (null) or by an exception, which is
            // passed on to subscribers.
            RecordingStopped?.Invoke(this, new NAudio.Wave.StoppedEventArgs(done));
        }
    }

    /// <summary>Waits about <see cref="PollMs"/> on the waitable timer; falls back to a 1 ms sleep without one.</summary>
    private static void Wait(IntPtr timer)
    {
        if (timer == IntPtr.Zero) { Thread.Sleep(1); return; }
        long due = -20_000;
        if (!SetWaitableTimer(timer, ref due, 0, IntPtr.Zero, IntPtr.Zero, false)) { Thread.Sleep(1); return; }
        // The 100 ms timeout bounds the wait if the timer never signals.
        WaitForSingleObject(timer, 100);
    }

    /// <summary>
    /// Does not join when called from the worker itself, such as from an event handler, which would
    /// wait forever; otherwise it throws if the worker is still running after 5 s.
    /// </summary>
    public void StopRecording() { cancel.Cancel(); var w = worker; if (w is not null && w != Thread.CurrentThread && !w.Join(5000)) throw new TimeoutException("Source Delay tap capture did not stop"); }

    /// <summary>
    /// Stops the worker before the tap is disposed, so no poll reads a closed view.
    /// </summary>
    public void Dispose() { StopRecording(); tap.Dispose(); cancel.Dispose(); }
}
