// Stand-in for NAudio.Wasapi's WasapiCapture and WasapiLoopbackCapture on the stand-in endpoints:
// a thread of its own collects the endpoint's packets (AudioClient.cs) every half buffer and
// raises DataAvailable with them; RecordingStopped follows StopRecording or a failure.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using NAudio.Wasapi.StandIn;
using NAudio.Wave;

namespace NAudio.CoreAudioApi
{
    public class WasapiCapture : IWaveIn
    {
        readonly MMDevice device;
        readonly bool useEventSync;
        readonly int bufferMilliseconds;
        readonly SynchronizationContext? syncContext;
        Thread? thread;
        volatile bool stop;

        public WasapiCapture(MMDevice captureDevice) : this(captureDevice, false) { }

        public WasapiCapture(MMDevice captureDevice, bool useEventSync) : this(captureDevice, useEventSync, 100) { }

        public WasapiCapture(MMDevice captureDevice, bool useEventSync, int audioBufferMillisecondsLength)
        {
            device = captureDevice;
            this.useEventSync = useEventSync;
            bufferMilliseconds = audioBufferMillisecondsLength;
            syncContext = SynchronizationContext.Current;
            WaveFormat = device.AudioClient.MixFormat;
        }

        public event EventHandler<WaveInEventArgs>? DataAvailable;
        public event EventHandler<StoppedEventArgs>? RecordingStopped;

        /// <summary>The format delivered; the endpoint's mix format unless set before recording.</summary>
        public virtual WaveFormat WaveFormat { get; set; }

        public AudioClientShareMode ShareMode { get; set; } = AudioClientShareMode.Shared;

        protected virtual AudioClientStreamFlags GetAudioClientStreamFlags() =>
            useEventSync ? AudioClientStreamFlags.EventCallback : AudioClientStreamFlags.None;

        public void StartRecording()
        {
            if (thread is not null) throw new InvalidOperationException("Previous recording still in progress");
            var flags = GetAudioClientStreamFlags();
            bool loopback = (flags & AudioClientStreamFlags.Loopback) != 0;
            if (loopback != (device.DataFlow == DataFlow.Render))
                throw new COMException("The endpoint does not support this stream.", unchecked((int)0x88890006));
            var client = device.AudioClient;
            client.Initialize(ShareMode, flags, bufferMilliseconds * 10_000L, 0, WaveFormat, Guid.Empty);
            stop = false;
            client.Start();
            thread = new Thread(() => CaptureThread(client)) { IsBackground = true, Priority = ThreadPriority.AboveNormal, Name = "WasapiCapture " + device.FriendlyName };
            thread.Start();
        }

        public void StopRecording()
        {
            stop = true;
        }

        void CaptureThread(AudioClient client)
        {
            Exception? failure = null;
            try
            {
                var capture = client.AudioCaptureClient;
                int sleep = useEventSync ? 10 : Math.Max(1, bufferMilliseconds / 2);
                while (!stop)
                {
                    Thread.Sleep(sleep);
                    using var collected = new MemoryStream();
                    int frames;
                    while (!stop && (frames = capture.GetNextPacketSize()) > 0)
                    {
                        var data = capture.GetBuffer(out frames, out var bufferFlags);
                        var bytes = new byte[frames * WaveFormat.BlockAlign];
                        if ((bufferFlags & AudioClientBufferFlags.Silent) == 0) Marshal.Copy(data, bytes, 0, bytes.Length);
                        capture.ReleaseBuffer(frames);
                        collected.Write(bytes, 0, bytes.Length);
                    }
                    if (collected.Length > 0)
                    {
                        var buffer = collected.ToArray();
                        DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, buffer.Length));
                    }
                }
            }
            catch (Exception e) { failure = e; }
            finally
            {
                client.Stop();
                client.Dispose();
                thread = null;
                RaiseRecordingStopped(failure);
            }
        }

        void RaiseRecordingStopped(Exception? e)
        {
            var handler = RecordingStopped;
            if (handler is null) return;
            if (syncContext is null) handler(this, new StoppedEventArgs(e));
            else syncContext.Post(_ => handler(this, new StoppedEventArgs(e)), null);
        }

        public void Dispose()
        {
            StopRecording();
            var t = thread;
            if (t is not null && t != Thread.CurrentThread) t.Join();
        }
    }
}

namespace NAudio.Wave
{
    using NAudio.CoreAudioApi;

    /// <summary>Records what a render endpoint plays.</summary>
    public class WasapiLoopbackCapture : WasapiCapture
    {
        public WasapiLoopbackCapture(MMDevice captureDevice) : base(captureDevice) { }

        public WasapiLoopbackCapture() : this(new MMDeviceEnumerator().GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)) { }

        protected override AudioClientStreamFlags GetAudioClientStreamFlags() => AudioClientStreamFlags.Loopback;
    }
}
