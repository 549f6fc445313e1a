using System.Diagnostics;
using System.IO.MemoryMappedFiles;

namespace CalvaTo;

// Stand-in for the APO side, for the --sd-test tap cases that must not install anything:
// a tap segment with the same header words and the same per-frame layout (frame f of a
// ring buffer at 128 + (f mod cap) * channels * 4).
internal sealed class FakeSourceDelayTapWriter : IDisposable
{
    private readonly MemoryMappedFile map;
    private readonly MemoryMappedViewAccessor v;

    internal string Name { get; }
    internal int Capacity { get; }
    internal int Rate { get; private set; }
    internal int Channels { get; private set; }
    /// total frames this writer has published since construction
    internal long Pos { get; private set; }

    internal FakeSourceDelayTapWriter(string name, int rate = 48000, int channels = 2, int capacity = 65536)
    {
        Name = name; Capacity = capacity; Rate = rate; Channels = channels;
        // Each frame slot is sized for up to 8 float32 channels. For example, capacity 65536 gives
        // 128 + 65536 * 32 = 2,097,280 bytes.
        map = MemoryMappedFile.CreateNew(name, 128L + capacity * 8L * 4L);
        v = map.CreateViewAccessor();
        v.Write(4, 1u);                                       // everything but the magic first...
        v.Write(8, 128u);
        v.Write(12, rate);
        v.Write(16, channels);
        v.Write(20, 1);                                       // float32
        v.Write(24, capacity);
        v.Write(28, 1);
        v.Write(32, 0L);
        v.Write(56, Stopwatch.Frequency);
        v.Write(64, 1);
        v.Write(68, (uint)Environment.ProcessId);
        Alive(Stopwatch.GetTimestamp());
        v.Write(0, 0x50545746u);                              // ...magic last: semantic claim
    }

    /// <summary>
    /// The heartbeat timestamp at offset 48 is also set during construction, so a new segment reads
    /// as alive straight away.
    /// </summary>
    internal void Alive(long qpc) => v.Write(48, qpc);
    internal void SetMagic(uint magic) => v.Write(0, magic);
    internal void SetVersion(uint version) => v.Write(4, version);
    internal void SetSampleFormat(uint f) => v.Write(20, f);
    internal void Relock(int rate, int channels)
    {
        // Offset 20 is zeroed while rate and channels change, so a reader never sees the new
        // values as locked midway.
        v.Write(20, 0);                                       // unlock
        v.Write(12, rate); v.Write(16, channels);
        Rate = rate; Channels = channels;
        // Bumping this counter lets readers detect that a relock happened even when rate and
        // channels come back the same.
        v.Write(28, v.ReadUInt32(28) + 1);
        v.Write(20, 1);
    }

    /// Publish `frames` frames so the global frame index is the value ramp: ch0 = absolute
    /// frame index (0, 1, 2, … unbounded), ch1 = its negation, every other channel 0.5f.
    /// Returns the position of the first ring slot (== the absolute index it was written at).
    internal long WriteRamp(int frames, long? qpc = null)
    {
        long start = Pos;
        for (int i = 0; i < frames; i++)
        {
            long f = Pos + i;
            // The ring wraps at Capacity. With capacity 65536 and 2 channels, frame 65537 lands in
            // slot 1 at byte 128 + (1 * 2) * 4 = 136.
            long s = f % Capacity;
            for (int ch = 0; ch < Channels; ch++)
                v.Write(128 + (s * Channels + ch) * 4, ch == 0 ? (float)f : ch == 1 ? -(float)f : 0.5f);
        }
        Pos += frames;
        // Offset 40 gets the publish timestamp before the position at 32, which is the last store
        // of a publish.
        v.Write(40, qpc ?? Stopwatch.GetTimestamp());
        Thread.MemoryBarrier();                               // frame stores -> Seq release
        v.Write(32, Pos);
        return start;
    }

    public void Dispose() { v.Dispose(); map.Dispose(); }
}
