/*
 * Reads throttle, gear, rpm, speed and a packet id from a named, read-only physics mapping
 * published by another process, and shares the latest values between threads. The reader opens the
 * mapping lazily and drops it on any failure, so the next call tries again. TelemetryBus stores
 * each field separately, so a Snapshot may mix fields from two different publishes.
 */
namespace CalvaTo
{
    readonly record struct AssettoTelemetry(int PacketId, float Throttle, int Gear, int Rpm, float SpeedKmh)
    {
        public static AssettoTelemetry Offline => new(0, 0, 0, 0, 0);
    }

    sealed class AssettoTelemetryReader : IDisposable
    {
        private const string PhysicsMapName = "acpmf_physics";
        private readonly byte[] buffer = new byte[32];
        private System.IO.MemoryMappedFiles.MemoryMappedFile? mapping;
        private System.IO.MemoryMappedFiles.MemoryMappedViewAccessor? view;

        public bool TryRead(out AssettoTelemetry telemetry)
        {
            telemetry = AssettoTelemetry.Offline;
            try
            {
                EnsureOpen();
                if (view is null) return false;
                view.ReadArray(0, buffer, 0, buffer.Length);
                // Fields are read at offsets 0 (packet id), 4 (throttle), 16 (gear), 20 (rpm) and
                // 28 (speed); bytes 8 to 15 and 24 to 27 are skipped.
                telemetry = new(BitConverter.ToInt32(buffer, 0), BitConverter.ToSingle(buffer, 4), BitConverter.ToInt32(buffer, 16), BitConverter.ToInt32(buffer, 20), BitConverter.ToSingle(buffer, 28));
                return true;
            }
            catch
            {
                // Any exception, such as the mapping not existing yet, closes the view and mapping
                // and reports offline values.
                Close();
                return false;
            }
        }

        private void EnsureOpen()
        {
            if (view is not null) return;
            mapping = System.IO.MemoryMappedFiles.MemoryMappedFile.OpenExisting(PhysicsMapName, System.IO.MemoryMappedFiles.MemoryMappedFileRights.Read);
            view = mapping.CreateViewAccessor(0, 64, System.IO.MemoryMappedFiles.MemoryMappedFileAccess.Read);
        }

        private void Close()
        {
            view?.Dispose();
            mapping?.Dispose();
            view = null; mapping = null;
        }

        public void Dispose() => Close();
    }

    sealed class TelemetryBus
    {
        private int packetId;
        /// <summary>
        /// Float fields are held as their int bits so that Volatile reads and writes can be used on
        /// them.
        /// </summary>
        private int throttleBits;
        private int gear;
        private int rpm;
        private int speedBits;

        public void Publish(AssettoTelemetry value)
        {
            Volatile.Write(ref packetId, value.PacketId);
            Volatile.Write(ref throttleBits, BitConverter.SingleToInt32Bits(value.Throttle));
            Volatile.Write(ref gear, value.Gear);
            Volatile.Write(ref rpm, value.Rpm);
            Volatile.Write(ref speedBits, BitConverter.SingleToInt32Bits(value.SpeedKmh));
        }

        public AssettoTelemetry Snapshot() => new(Volatile.Read(ref packetId), BitConverter.Int32BitsToSingle(Volatile.Read(ref throttleBits)), Volatile.Read(ref gear), Volatile.Read(ref rpm), BitConverter.Int32BitsToSingle(Volatile.Read(ref speedBits)));
    }
}
