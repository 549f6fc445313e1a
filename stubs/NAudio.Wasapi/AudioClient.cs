// Stand-in for NAudio.Wasapi's AudioClient / AudioCaptureClient (the raw WASAPI capture client)
// on the stand-in endpoints: a capture client reads its endpoint's mix (the loopback of a render
// endpoint) in 10 ms packets as the endpoint's clock passes them.
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using NAudio.Wasapi.StandIn;
using NAudio.Wave;

namespace NAudio.CoreAudioApi.Interfaces
{
    /// <summary>The COM interface an activation hands back; the stand-in never produces one.</summary>
    [Guid("1CB9AD4C-DBFA-4c32-B178-C2F568A703B2")]
    public interface IAudioClient { }
}

namespace NAudio.CoreAudioApi
{
    public sealed class AudioClient : IDisposable
    {
        readonly Endpoint endpoint;
        internal WaveFormat? Format;
        internal long Position;
        internal bool Started;
        IntPtr eventHandle;
        AudioCaptureClient? captureClient;

        internal AudioClient(Endpoint endpoint) => this.endpoint = endpoint;

        /// <summary>A client activated outside the enumerator (process loopback) has no stand-in endpoint.</summary>
        public AudioClient(Interfaces.IAudioClient audioClientInterface) =>
            throw new PlatformNotSupportedException("Audio interface activation is not available on this system.");

        internal Endpoint Endpoint => endpoint;

        /// <summary>The endpoint's shared-mode format: 32-bit float at its rate and channel count.</summary>
        public WaveFormat MixFormat => new WaveFormatExtensible(endpoint.Rate, 32, endpoint.Channels);

        public void Initialize(AudioClientShareMode shareMode, AudioClientStreamFlags streamFlags, long bufferDuration,
            long periodicity, WaveFormat waveFormat, Guid audioSessionGuid)
        {
            if (Format is not null) throw new COMException("The client is already initialized.", unchecked((int)0x88890002));
            if (waveFormat.SampleRate != endpoint.Rate && (streamFlags & AudioClientStreamFlags.AutoConvertPcm) == 0)
                throw new COMException("Unsupported format.", unchecked((int)0x88890008));
            Format = waveFormat;
        }

        public AudioCaptureClient AudioCaptureClient =>
            captureClient ??= Format is null ? throw new COMException("Not initialized.", unchecked((int)0x88890001)) : new AudioCaptureClient(this);

        public void SetEventHandle(IntPtr eventWaitHandle) => eventHandle = eventWaitHandle;

        public void Start()
        {
            if (Format is null) throw new COMException("Not initialized.", unchecked((int)0x88890001));
            if (!Started) Position = endpoint.Now - endpoint.Rate / 50;
            Started = true;
            if (eventHandle != IntPtr.Zero) new Thread(Signal) { IsBackground = true }.Start();
        }

        public void Stop() => Started = false;

        public void Reset() => Position = endpoint.Now - endpoint.Rate / 50;

        // The event handle is set once per device period while the client runs.
        void Signal()
        {
            try
            {
                using var wait = new EventWaitHandle(false, EventResetMode.AutoReset) { SafeWaitHandle = new Microsoft.Win32.SafeHandles.SafeWaitHandle(eventHandle, false) };
                while (Started && Format is not null) { Thread.Sleep(10); wait.Set(); }
            }
            catch { }
        }

        public void Dispose() { Started = false; captureClient?.Free(); }
    }

    public sealed class AudioCaptureClient
    {
        readonly AudioClient client;
        IntPtr buffer;
        int bufferBytes;

        internal AudioCaptureClient(AudioClient client) => this.client = client;

        int Period => client.Endpoint.Rate / 100;

        /// <summary>
        /// Frames in the next packet: one device period (10 ms) once the endpoint has played it. The
        /// mix is heard 20 ms behind the endpoint's clock, which leaves a player that woke late the
        /// time to catch up.
        /// </summary>
        public int GetNextPacketSize()
        {
            if (!client.Started) return 0;
            var ep = client.Endpoint;
            long heard = ep.Now - ep.Rate / 50;
            // A reader more than 2 s behind skips ahead: that audio is gone.
            if (heard - client.Position > ep.Rate * 2) client.Position = heard - Period;
            return heard - client.Position >= Period ? Period : 0;
        }

        public IntPtr GetBuffer(out int numFramesToRead, out AudioClientBufferFlags bufferFlags) =>
            GetBuffer(out numFramesToRead, out bufferFlags, out _, out _);

        public IntPtr GetBuffer(out int numFramesToRead, out AudioClientBufferFlags bufferFlags, out long devicePosition, out long qpcPosition)
        {
            var ep = client.Endpoint;
            var format = client.Format!;
            numFramesToRead = GetNextPacketSize();
            devicePosition = client.Position;
            qpcPosition = (long)(ep.TimestampOf(client.Position) * (10_000_000.0 / Stopwatch.Frequency));
            var mix = new float[numFramesToRead * ep.Channels];
            ep.Read(client.Position, mix, numFramesToRead);
            var samples = Samples.Remap(mix, numFramesToRead, ep.Channels, format.Channels);
            var bytes = Samples.FromFloats(format, samples, numFramesToRead * format.Channels);
            bufferFlags = Array.TrueForAll(mix, s => s == 0f) ? AudioClientBufferFlags.Silent : AudioClientBufferFlags.None;
            if (bytes.Length > bufferBytes)
            {
                Free();
                buffer = Marshal.AllocHGlobal(Math.Max(1, bytes.Length));
                bufferBytes = bytes.Length;
            }
            if (bytes.Length > 0) Marshal.Copy(bytes, 0, buffer, bytes.Length);
            return buffer;
        }

        public void ReleaseBuffer(int numFramesWritten) => client.Position += numFramesWritten;

        internal void Free()
        {
            if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
            buffer = IntPtr.Zero;
            bufferBytes = 0;
        }
    }
}
