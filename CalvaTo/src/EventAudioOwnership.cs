/*
 * Negotiates with another process, over two named shared-memory maps, which native audio events
 * this process takes over for one car. Candidates chooses the eligible events and their native
 * slots, and the constructor writes them into the request map. The caller then polls TryRead,
 * which pulses the request, reads the response under a sequence check and publishes the decoded
 * frame. Allows, AnyOwned and DiagnosticFrame read that frame from other threads through Volatile
 * and Interlocked, and Revision counts its changes. A frame counts only within 150 ms of the last
 * sequence change, and Dispose writes a zero mode and header before closing the maps.
 */
using DropFlip.Compatibility;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

sealed class EventAudioOwnership : IDisposable
{
    internal const int Capacity = 32, ParameterCapacity = 8;
    /// <summary>
    /// Both sizes follow from the layouts. Requests are a 160-byte header plus 32 records of 8 +
    /// 8*64 = 520 bytes, giving 16800; responses are 160 plus 32 records of 16 + 8*4 = 48 bytes,
    /// giving 1696.
    /// </summary>
    internal const int RequestSize = 16800, ResponseSize = 1696;
    internal readonly OwnedAudioSource[] Sources;
    readonly MemoryMappedFile requests, responses;
    readonly MemoryMappedViewAccessor request, response;
    readonly string car;
    int pulse, lastSequence;
    /// <summary>
    /// Tick at which the response sequence last advanced. Decode rejects frames 150 ms or more past
    /// it, and validUntil ends at that same point.
    /// </summary>
    long changedAt;
    bool disposed;
    Frame latest;
    long validUntil;
    /// <summary>
    /// Bumped only when validity or an Owned or Ready flag changes, not when gain, pitch or
    /// parameters change.
    /// </summary>
    long revision;
    internal long Revision => Interlocked.Read(ref revision);
    internal bool AnyOwned() => Sources.Any(s => Allows(s.Key));
    internal Frame DiagnosticFrame => Volatile.Read(ref latest);
    /// <summary>
    /// True only if the key is known, a frame is published, its window has not expired, and the
    /// source is both ready and owned.
    /// </summary>
    internal bool Allows(string key)
    {
        int index = Array.FindIndex(Sources, item => item.Key == key);
        Frame current = Volatile.Read(ref latest);
        return index >= 0 && current != null && Environment.TickCount64 < Interlocked.Read(ref validUntil) && current.Ready[index] && current.Owned[index];
    }

    internal static readonly string[] Corners = ["FL", "FR", "RL", "RR"];
    internal static OwnedAudioSource[] Candidates(SpatialV5Profile profile)
    {
        var output = new List<OwnedAudioSource>();
        foreach (var source in profile.RuntimeEvents.Where(item => item.Resolved))
        {
            var parameters = source.Parameters.Where(item => item.Type == "GAME_CONTROLLED").Select(item => item.Name).ToArray();
            if (parameters.Length > ParameterCapacity) continue;
            if (source.SpatialRole == "MovableSpatial")
            {
                // Movable sources take fixed slots by name. Any other name that can operate falls
                // back to a slot only when all of its parameters that name a native slot name the
                // same one.
                int slot = source.Name switch { "engine_ext" => 0, "engine_int" => 1, "transmission" => 14, "turbo" => 16, "wind" => 5, _ => -1 };
                if (slot < 0 && source.CanOperate)
                {
                    var refs = source.Parameters.Where(item => item.NativeEventSlot is not null).Select(item => item.NativeEventSlot!.Value).Distinct().ToArray();
                    if (refs.Length == 1) slot = refs[0];
                }
                if (slot >= 0) output.Add(new(source.Name, source.Name, source.Id, slot, "", parameters, source.Bank));
            }
            else if (source.SpatialRole == "AutomaticPositional" && source.AutomaticStrategy == "FourWheelGround")
            {
                int slot = source.Name switch { "wheel" => 20, "skid_int" => 30, "skid_ext" => 40, _ => -1 };
                // Each four-wheel source expands to one entry per corner on consecutive slots, so
                // wheel becomes wheel/FL to wheel/RR on slots 20 to 23.
                if (slot >= 0) for (int wheel = 0; wheel < 4; wheel++) output.Add(new(source.Name + "/" + Corners[wheel], source.Name, source.Id, slot + wheel, Corners[wheel], parameters, source.Bank));
            }
        }
        // Rejecting the whole set keeps the request within 32 records and claims each native slot
        // at most once.
        if (output.Count > Capacity || output.Select(item => item.Slot).Distinct().Count() != output.Count)
            throw new InvalidDataException("Ownership candidates exceed capacity or overlap native slots; all events must remain native.");
        return output.ToArray();
    }
    /// <summary>
    /// Nonzero random token; responses must echo it or Decode fails.
    /// </summary>
    readonly int token = Random.Shared.Next(1, int.MaxValue);
    internal EventAudioOwnership(string car, OwnedAudioSource[] sources, int drainMilliseconds = 400, string mapSuffix = "")
    {
        if (mapSuffix.Length > 64 || mapSuffix.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '_' && c != '-'))
            throw new ArgumentException("Invalid isolated mapping suffix", nameof(mapSuffix));
        this.car = car; Sources = sources;
        requests = MemoryMappedFile.CreateOrOpen("Local\\DropFlipOwnershipRequests_v2" + mapSuffix, RequestSize);
        responses = MemoryMappedFile.CreateOrOpen("Local\\DropFlipOwnershipResponses_v2" + mapSuffix, ResponseSize);
        request = requests.CreateViewAccessor(); response = responses.CreateViewAccessor();
        // Header layout: the value 2 at offset 0, the token at 4 and the count at 8, then the car
        // name at byte 32 in at most 127 UTF-8 bytes. Each source record starts at 160 + i*520 and
        // holds the slot, the parameter count and eight 64-byte names.
        var buffer = new byte[RequestSize]; BitConverter.GetBytes(2).CopyTo(buffer, 0); BitConverter.GetBytes(token).CopyTo(buffer, 4);
        BitConverter.GetBytes(sources.Length).CopyTo(buffer, 8); WriteText(buffer, Capacity, Capacity * 4, car);
        for (int i = 0; i < sources.Length; i++)
        {
            int offset = 160 + i * (8 + ParameterCapacity * 64);
            BitConverter.GetBytes(sources[i].Slot).CopyTo(buffer, offset);
            BitConverter.GetBytes(sources[i].Parameters.Length).CopyTo(buffer, offset + 4);
            for (int p = 0; p < sources[i].Parameters.Length; p++) WriteText(buffer, offset + 8 + p * 64, 64, sources[i].Parameters[p]);
        }
        // Mode 1 is written and pulsed only after the whole buffer is in place. The drain time at
        // offset 20 is clamped, so 100 becomes 400 and 20000 becomes 10000.
        request.WriteArray(0, buffer, 0, buffer.Length); SetMode(1); request.Write(20, Math.Clamp(drainMilliseconds, 400, 10_000));
    }
    internal void SetEnabled(string key, bool enabled)
    {
        int index = Array.FindIndex(Sources, item => item.Key == key);
        // Toggles a source by rewriting its parameter-count field, using -1 when disabled. It does
        // not pulse, so the change is signalled only by a later Pulse from SetMode or TryRead.
        if (index >= 0) request.Write(160 + index * (8 + ParameterCapacity * 64) + 4, enabled ? Sources[index].Parameters.Length : -1);
    }
    static void WriteText(byte[] bytes, int offset, int count, string text)
    {
        byte[] raw = Encoding.UTF8.GetBytes(text); if (raw.Length >= count) throw new InvalidDataException("Ownership identifier exceeds protocol bounds.");
        raw.CopyTo(bytes, offset);
    }
    internal void SetMode(int mode) { request.Write(16, mode); Pulse(); }
    internal void Pulse() { request.Write(12, ++pulse); request.Flush(); }
    internal bool TryRead(out Frame frame)
    {
        // Each read pulses first. The response is then copied up to three times, until the
        // sequence at offset 12 is the same before and after the copy and is even; an odd value
        // means a write is in progress.
        Pulse(); int before = 0, after = 0;
        var raw = new byte[ResponseSize];
        for (int attempt = 0; attempt < 3; attempt++)
        {
            before = response.ReadInt32(12);
            response.ReadArray(0, raw, 0, raw.Length);
            after = response.ReadInt32(12);
            if (before == after && (before & 1) == 0) break;
            Thread.SpinWait(32);
        }
        long now = Environment.TickCount64;
        // After three torn reads the previous frame is reused while its window lasts, and
        // changedAt, revision and latest are left untouched.
        if ((before != after || (before & 1) != 0) && latest is { } preserved && now < Interlocked.Read(ref validUntil))
        {
            frame = preserved;
            RuntimeObservation.State("OwnershipReadCollision", new { before, after, validFor = Interlocked.Read(ref validUntil) - now });
            return true;
        }
        // changedAt moves only when a new stable sequence appears, so if the peer stops writing,
        // frames age out after 150 ms.
        if (before == after && before != 0 && (before & 1) == 0 && before != lastSequence) { changedAt = now; lastSequence = before; }
        var valid = Decode(raw, token, car, Sources.Length, before, after, now - changedAt, out frame);
        var accepted = valid ? frame : null;
        if ((latest is null) != (accepted is null) || latest is not null && accepted is not null && (!latest.Owned.SequenceEqual(accepted.Owned) || !latest.Ready.SequenceEqual(accepted.Ready)))
        {
            Interlocked.Increment(ref revision);
            RuntimeObservation.State("OwnershipTransition", new { revision = revision, valid, before, after, age = now - changedAt, previous = latest?.Owned, value = accepted?.Owned });
        }
        Volatile.Write(ref latest, accepted);
        // The expiry follows the last sequence change, not this read. For example, a change at
        // tick 1000 keeps frames valid until tick 1150.
        Interlocked.Exchange(ref validUntil, changedAt + 150);
        return valid;
    }
    internal static bool Decode(byte[] bytes, int token, string car, int count, int before, int after, long age, out Frame frame)
    {
        // The frame is allocated before any check, so the out value is never null, even when false
        // is returned.
        frame = new Frame(new bool[count], new bool[count], new float[count], new float[count], [.. Enumerable.Range(0, count).Select(_ => new float[ParameterCapacity])]);
        if (bytes.Length != ResponseSize || count > Capacity || before == 0 || before != after || (before & 1) != 0 || age >= 150 || BitConverter.ToInt32(bytes, 12) != after || BitConverter.ToInt32(bytes, 0) != 2 || BitConverter.ToInt32(bytes, 4) != token || BitConverter.ToInt32(bytes, 8) != count || !Encoding.UTF8.GetString(bytes, Capacity, 128).Split('\0')[0].Equals(car, StringComparison.OrdinalIgnoreCase)) return false;
        for (int i = 0; i < count; i++)
        {
            int o = 160 + i * (16 + ParameterCapacity * 4);
            frame.Owned[i] = BitConverter.ToInt32(bytes, o) == 1; frame.Ready[i] = BitConverter.ToInt32(bytes, o + 12) == 1;
            frame.Gain[i] = BitConverter.ToSingle(bytes, o + 4); frame.Pitch[i] = BitConverter.ToSingle(bytes, o + 8);
            for (int p = 0; p < ParameterCapacity; p++) frame.Parameters[i][p] = BitConverter.ToSingle(bytes, o + 16 + p * 4);
            // Any non-finite value, negative gain or pitch at or below zero invalidates the whole
            // frame.
            if (!float.IsFinite(frame.Gain[i]) || frame.Gain[i] < 0 || !float.IsFinite(frame.Pitch[i]) || frame.Pitch[i] <= 0 || frame.Parameters[i].Any(p => !float.IsFinite(p))) return false;
        }
        return true;
    }
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        request.Write(16, 0); request.Write(0, 0); request.Flush();
        request.Dispose(); response.Dispose(); requests.Dispose(); responses.Dispose();
    }
    internal sealed record Frame(bool[] Owned, bool[] Ready, float[] Gain, float[] Pitch, float[][] Parameters);
}
