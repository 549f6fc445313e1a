/*
 * Opens three Assetto Corsa shared-memory maps read-only, copies a fixed-size prefix of each, and
 * decodes fields at fixed byte offsets into a snapshot. The maps and views are opened on the first
 * Read and reused after that. Any failure disposes all of them, so the next Read tries to open
 * them again. A default snapshot, with Available false, means no usable data.
 */
using System.IO.MemoryMappedFiles;
using System.Text;

/// <summary>Read-only, stable-sized physics and graphics reader. It never writes to the simulator memory.</summary>
internal readonly record struct AssettoV5Snapshot(bool Available, int Status, string CarModel,
    int PhysicsPacket, int Rpm, int Gear, float Throttle, float Speed,
    float FrontLeftSlip, float FrontRightSlip, float RearLeftSlip, float RearRightSlip)
{
    /// <summary>
    /// Live needs a Status of exactly 2 and a car model that is not blank.
    /// </summary>
    public bool Live => Available && Status == 2 && !string.IsNullOrWhiteSpace(CarModel);
}

internal sealed class AssettoV5Reader : IDisposable
{
    private MemoryMappedFile? physics, graphics, car;
    private MemoryMappedViewAccessor? physicsView, graphicsView, carView;
    /// <summary>
    /// These lengths also set the view sizes. Every offset decoded below must end within 88, 8 and
    /// 134 bytes.
    /// </summary>
    private readonly byte[] physicsBytes = new byte[88];
    private readonly byte[] graphicsBytes = new byte[8];
    private readonly byte[] carBytes = new byte[134];
    public AssettoV5Snapshot Read()
    {
        // Any exception, such as a map that does not exist yet, lands in the catch, which disposes
        // the handles and returns default.
        try
        {
            physics ??= MemoryMappedFile.OpenExisting("acpmf_physics", MemoryMappedFileRights.Read);
            graphics ??= MemoryMappedFile.OpenExisting("acpmf_graphics", MemoryMappedFileRights.Read);
            car ??= MemoryMappedFile.OpenExisting("acpmf_static", MemoryMappedFileRights.Read);
            physicsView ??= physics.CreateViewAccessor(0, physicsBytes.Length, MemoryMappedFileAccess.Read);
            graphicsView ??= graphics.CreateViewAccessor(0, graphicsBytes.Length, MemoryMappedFileAccess.Read);
            carView ??= car.CreateViewAccessor(0, carBytes.Length, MemoryMappedFileAccess.Read);
            physicsView.ReadArray(0, physicsBytes, 0, physicsBytes.Length);
            graphicsView.ReadArray(0, graphicsBytes, 0, graphicsBytes.Length);
            carView.ReadArray(0, carBytes, 0, carBytes.Length);
            // The car model is UTF-16 text: 66 bytes from offset 68, which is 33 characters, cut
            // at the first NUL.
            var carModel = Encoding.Unicode.GetString(carBytes, 68, 66).Split('\0')[0].Trim();
            int rpm = BitConverter.ToInt32(physicsBytes, 20);
            float throttle = BitConverter.ToSingle(physicsBytes, 4), speed = BitConverter.ToSingle(physicsBytes, 28);
            // Rejects implausible reads: an rpm outside 0..30000, or a throttle or speed that is
            // not finite.
            if (rpm is < 0 or > 30000 || !float.IsFinite(throttle) || !float.IsFinite(speed))
                return default;
            // Throttle is clamped to 0..1 and a negative speed becomes 0. The four slip values are
            // passed through unclamped.
            return new(true, BitConverter.ToInt32(graphicsBytes, 4), carModel,
                BitConverter.ToInt32(physicsBytes, 0), rpm, BitConverter.ToInt32(physicsBytes, 16),
                Math.Clamp(throttle, 0, 1), Math.Max(0, speed),
                BitConverter.ToSingle(physicsBytes, 56), BitConverter.ToSingle(physicsBytes, 60),
                BitConverter.ToSingle(physicsBytes, 64), BitConverter.ToSingle(physicsBytes, 68));
        }
        catch { Dispose(); return default; }
    }
    /// <summary>
    /// Sets the fields back to null so the ??= lines in Read reopen everything on the next call.
    /// </summary>
    public void Dispose()
    {
        physicsView?.Dispose(); graphicsView?.Dispose(); carView?.Dispose();
        physics?.Dispose(); graphics?.Dispose(); car?.Dispose();
        (physicsView, graphicsView, carView, physics, graphics, car) = (null, null, null, null, null, null);
    }
}
