/*
 * Shares one set of spatial-audio levels and delays between processes through a named 128-byte
 * memory mapping. Acquire returns a SpatialControlOwner, which creates the mapping, stamps the
 * magic number at offset 0 and writes the initial snapshot. Other processes open the existing
 * mapping under a named writer mutex to publish through TryPublish and Write. A sequence counter
 * at offset 4 guards offsets 8 to 32 so the owner's TryRead can reject torn or unchanged data. The
 * closed flag at offset 36 is outside that guard.
 */
using System.IO.MemoryMappedFiles;

namespace CalvaTo.Live;

internal sealed class SpatialControlChannel
{
    public const string ProductionName = @"Local\CalvaToSpatialAudioControlV1";
    private const int Capacity = 128, Magic = 0x46575331;
    private readonly string name;
    /// <summary>
    /// Any other name gives an independent channel, since the writer mutex name is derived from it
    /// too.
    /// </summary>
    public SpatialControlChannel(string? name = null) => this.name = name ?? ProductionName;
    /// <summary>
    /// Fails if a mapping with this name already exists, because the owner uses
    /// MemoryMappedFile.CreateNew.
    /// </summary>
    public SpatialControlOwner Acquire(SpatialControlSnapshot initial) =>
        new(name, Capacity, Magic, initial.Normalize());
    /// <summary>True when the shared control mapping exists.</summary>
    public bool IsActive
    {
        get
        {
            try
            {
                // Only a missing mapping reports false; other open failures propagate to the
                // caller.
                using var probe = MemoryMappedFile.OpenExisting(name, MemoryMappedFileRights.Read);
                return true;
            }
            catch (FileNotFoundException) { return false; }
        }
    }

    public bool TryPublish(SpatialControlSnapshot snapshot) =>
        UnderWriterMutex(view => Write(view, snapshot.Normalize()));

    /// <summary>
    /// Publishes a state notice at offset 36, under the same writer mutex as TryPublish. With no
    /// owner there is nobody to tell, and nothing is written.
    /// </summary>
    public void Write(SpatialControlState state) =>
        UnderWriterMutex(view => { view.Write(ClosedOffset, state.Closed ? 1 : 0); view.Flush(); });

    /// <summary>
    /// Returns false without running the action when the mutex isn't obtained within 100 ms, the
    /// mapping is missing, an IOException occurs, or offset 0 lacks the magic number.
    /// </summary>
    private bool UnderWriterMutex(Action<MemoryMappedViewAccessor> write)
    {
        var hasMutex = false;
        Mutex? mutex = null;
        try
        {
            mutex = new Mutex(false, name + ".Writer");
            try { hasMutex = mutex.WaitOne(100); }
            catch (AbandonedMutexException) { hasMutex = true; }
            if (!hasMutex) return false;
            using var file = MemoryMappedFile.OpenExisting(name, MemoryMappedFileRights.ReadWrite);
            using var view = file.CreateViewAccessor(0, Capacity, MemoryMappedFileAccess.ReadWrite);
            if (view.ReadInt32(0) != Magic) return false;
            write(view);
            return true;
        }
        catch (FileNotFoundException) { return false; }
        catch (IOException) { return false; }
        finally
        {
            // Releases only a mutex actually held, ignoring release failures so Dispose still
            // runs.
            if (hasMutex) { try { mutex?.ReleaseMutex(); } catch { } }
            mutex?.Dispose();
        }
    }

    internal const int ClosedOffset = 36;

    /// <summary>
    /// Sequence 4 becomes 5 during the field writes and 6 afterwards; a leftover odd 5 is first
    /// rounded to 6, giving 7 then 8, so an even value never covers half-written fields.
    /// </summary>
    internal static void Write(MemoryMappedViewAccessor view, SpatialControlSnapshot value)
    {
        var current = view.ReadInt32(4);
        if ((current & 1) != 0) current++;
        view.Write(4, current + 1);
        view.Write(8, value.MasterLevel);
        view.Write(12, value.RearLevel);
        view.Write(16, value.LeftRightBalance);
        view.Write(20, value.UnderseatLevel);
        view.Write(24, value.RearLeftDelayMs);
        view.Write(28, value.RearRightDelayMs);
        view.Write(32, value.UnderseatDelayMs);
        view.Write(4, current + 2);
        view.Flush();
    }

    /// <summary>
    /// Returns true only when a stable even sequence differs from priorSequence, which it then
    /// updates. It gives up after three torn or in-progress attempts. On no change it also returns
    /// false, with snapshot left default.
    /// </summary>
    internal static bool TryRead(MemoryMappedViewAccessor view, ref int priorSequence,
                                 out SpatialControlSnapshot snapshot)
    {
        snapshot = default;
        for (var index = 0; index < 3; index++)
        {
            var sequence = view.ReadInt32(4);
            if ((sequence & 1) != 0) continue;
            var candidate = new SpatialControlSnapshot(
                view.ReadInt32(8), view.ReadInt32(12), view.ReadInt32(16), view.ReadInt32(20),
                view.ReadInt32(24), view.ReadInt32(28), view.ReadInt32(32)).Normalize();
            // Rereading offset 4 catches a writer that started, and perhaps finished, between the
            // two reads.
            if (sequence != view.ReadInt32(4) || (sequence & 1) != 0) continue;
            if (sequence == priorSequence) return false;
            priorSequence = sequence;
            snapshot = candidate;
            return true;
        }
        return false;
    }
}

internal sealed class SpatialControlOwner : IDisposable
{
    private readonly MemoryMappedFile mapping;
    private readonly MemoryMappedViewAccessor view;
    private bool disposed;
    /// <summary>
    /// -1 is odd, so it never equals a published sequence, and the first TryRead reports the
    /// initial snapshot.
    /// </summary>
    private int sequence = -1;

    internal SpatialControlOwner(string name, int capacity, int magic, SpatialControlSnapshot initial)
    {
        mapping = MemoryMappedFile.CreateNew(name, capacity);
        view = mapping.CreateViewAccessor(0, capacity);
        view.Write(0, magic); SpatialControlChannel.Write(view, initial);
    }

    /// <summary>True once Core has written a closed notice into the channel.</summary>
    public bool CoreClosed => view.ReadInt32(SpatialControlChannel.ClosedOffset) != 0;
    public bool TryRead(out SpatialControlSnapshot snapshot) =>
        SpatialControlChannel.TryRead(view, ref sequence, out snapshot);
    /// <summary>
    /// The disposed flag makes repeated calls harmless.
    /// </summary>
    public void Dispose() { if (!disposed) { disposed = true; view.Dispose(); mapping.Dispose(); } }
}
