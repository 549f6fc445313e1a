// Stand-in for NAudio.Wasapi's WasapiOut on the stand-in endpoints: a thread of its own pulls the
// provider at real-time pace, one device period at a time, and mixes it into its endpoint
// `latency` milliseconds ahead of the endpoint's clock.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wasapi.StandIn;

namespace NAudio.Wave
{
    public class WasapiOut : IWavePlayer, IWavePosition
    {
        static readonly List<WasapiOut> playing = new List<WasapiOut>();
        readonly Endpoint endpoint;
        readonly int latencyMilliseconds;
        readonly SynchronizationContext? syncContext;
        IWaveProvider? source;
        Thread? thread;
        volatile PlaybackState state = PlaybackState.Stopped;
        float volume = 1f;
        long framesPlayed;
        internal float LastPeak;

        public WasapiOut(MMDevice device, AudioClientShareMode shareMode, bool useEventSync, int latency)
        {
            endpoint = device.Endpoint;
            latencyMilliseconds = Math.Max(1, latency);
            syncContext = SynchronizationContext.Current;
        }

        public event EventHandler<StoppedEventArgs>? PlaybackStopped;

        public PlaybackState PlaybackState => state;

        public WaveFormat OutputWaveFormat => source?.WaveFormat ?? WaveFormat.CreateIeeeFloatWaveFormat(endpoint.Rate, endpoint.Channels);

        /// <summary>The stream's own volume, 0..1, on top of the endpoint volume.</summary>
        public float Volume
        {
            get => volume;
            set
            {
                if (value < 0 || value > 1) throw new ArgumentOutOfRangeException(nameof(value), "Volume must be between 0.0 and 1.0");
                volume = value;
            }
        }

        internal static WasapiOut[] Playing(Endpoint endpoint)
        {
            lock (playing) return playing.Where(p => p.endpoint == endpoint).ToArray();
        }

        public void Init(IWaveProvider waveProvider)
        {
            if (endpoint.State != DeviceState.Active)
                throw new COMException("The audio endpoint device has been unplugged, or the audio hardware or associated hardware resources have been reconfigured, disabled, removed, or otherwise made unavailable for use.", unchecked((int)0x88890004));
            var f = waveProvider.WaveFormat;
            if (f.BitsPerSample is not (8 or 16 or 24 or 32) || f.Channels < 1)
                throw new ArgumentException("Unsupported wave format " + f, nameof(waveProvider));
            source = waveProvider;
        }

        public void Play()
        {
            if (source is null) throw new InvalidOperationException("Must call Init first");
            if (state == PlaybackState.Playing) return;
            if (state == PlaybackState.Paused) { state = PlaybackState.Playing; return; }
            thread?.Join();
            state = PlaybackState.Playing;
            thread = new Thread(PlayThread) { IsBackground = true, Priority = ThreadPriority.Highest, Name = "WasapiOut " + endpoint.Name };
            thread.Start();
        }

        public void Pause()
        {
            if (state == PlaybackState.Playing) state = PlaybackState.Paused;
        }

        public void Stop()
        {
            if (state == PlaybackState.Stopped) return;
            state = PlaybackState.Stopped;
            if (thread is not null && thread != Thread.CurrentThread) thread.Join();
            thread = null;
        }

        public long GetPosition() => Interlocked.Read(ref framesPlayed) * OutputWaveFormat.BlockAlign;

        public void Dispose() => Stop();

        void PlayThread()
        {
            Exception? failure = null;
            lock (playing) playing.Add(this);
            try
            {
                var src = source!;
                var format = src.WaveFormat;
                int rate = endpoint.Rate;
                int period = Math.Max(1, Math.Min(rate / 100, rate * latencyMilliseconds / 2000));
                long ahead = (long)rate * latencyMilliseconds / 1000;
                // Writes fall on the endpoint's period grid, as a device asks for one period at a time.
                long Start(long now) => (now + ahead + period - 1) / period * period;
                long position = Start(endpoint.Now);
                var reader = new Reader(src, format, rate);
                while (state != PlaybackState.Stopped)
                {
                    long now = endpoint.Now;
                    if (state == PlaybackState.Paused) { position = Start(now); Thread.Sleep(2); continue; }
                    // A thread held up briefly catches up, as the endpoint's readers hear the mix a
                    // little behind its clock (AudioClient.cs); held up longer, that audio is lost.
                    if (position < now - endpoint.Rate / 20) position = Start(now);
                    long free = now + ahead - position;
                    if (free < period) { Thread.Sleep(1); continue; }
                    int frames = (int)(free / period * period);
                    var block = reader.Next(frames, out bool ended);
                    if (ended) break;
                    var mixed = Samples.Remap(block, frames, format.Channels, endpoint.Channels);
                    float gain = volume, peak = 0f;
                    for (int i = 0; i < mixed.Length; i++) { mixed[i] *= gain; peak = Math.Max(peak, Math.Abs(mixed[i])); }
                    LastPeak = peak;
                    endpoint.Mix(position, mixed, frames);
                    position += frames;
                    Interlocked.Add(ref framesPlayed, frames);
                }
            }
            catch (Exception e) { failure = e; }
            finally
            {
                lock (playing) playing.Remove(this);
                state = PlaybackState.Stopped;
                LastPeak = 0f;
                RaisePlaybackStopped(failure);
            }
        }

        void RaisePlaybackStopped(Exception? e)
        {
            var handler = PlaybackStopped;
            if (handler is null) return;
            if (syncContext is null) handler(this, new StoppedEventArgs(e));
            else syncContext.Post(_ => handler(this, new StoppedEventArgs(e)), null);
        }

        /// <summary>Reads the provider as float frames at the endpoint's rate (linear resampling when the rates differ).</summary>
        sealed class Reader
        {
            readonly IWaveProvider src;
            readonly WaveFormat format;
            readonly double step;
            float[] carry = new float[0];
            int carryFrames;
            double phase;

            internal Reader(IWaveProvider src, WaveFormat format, int rate)
            {
                this.src = src; this.format = format;
                step = (double)format.SampleRate / rate;
            }

            /// <summary>Reads up to count frames; fewer are padded with silence. Ended when the provider returns nothing.</summary>
            float[] Pull(int count, out int got)
            {
                var bytes = new byte[count * format.BlockAlign];
                int read = src.Read(bytes, 0, bytes.Length);
                got = read / format.BlockAlign;
                var samples = Samples.ToFloats(format, bytes, got * format.BlockAlign);
                return samples;
            }

            internal float[] Next(int frames, out bool ended)
            {
                int ch = format.Channels;
                ended = false;
                if (step == 1.0)
                {
                    var s = Pull(frames, out int got);
                    if (got == 0) { ended = true; return s; }
                    if (got < frames) Array.Resize(ref s, frames * ch);
                    return s;
                }
                int need = (int)Math.Floor(phase + (frames - 1) * step) + 2;
                if (carryFrames < need)
                {
                    var more = Pull(need - carryFrames, out int got);
                    if (got == 0 && carryFrames == 0) { ended = true; return more; }
                    var merged = new float[(carryFrames + got) * ch];
                    Array.Copy(carry, merged, carryFrames * ch);
                    Array.Copy(more, 0, merged, carryFrames * ch, got * ch);
                    carry = merged; carryFrames += got;
                }
                var result = new float[frames * ch];
                for (int k = 0; k < frames; k++)
                {
                    double t = phase + k * step;
                    int i = (int)t;
                    float f = (float)(t - i);
                    for (int c = 0; c < ch; c++)
                    {
                        float a = i < carryFrames ? carry[i * ch + c] : 0f;
                        float b = i + 1 < carryFrames ? carry[(i + 1) * ch + c] : a;
                        result[k * ch + c] = a + (b - a) * f;
                    }
                }
                phase += frames * step;
                int drop = Math.Min(carryFrames, (int)Math.Floor(phase));
                phase -= drop;
                carryFrames -= drop;
                var rest = new float[carryFrames * ch];
                Array.Copy(carry, drop * ch, rest, 0, rest.Length);
                carry = rest;
                return result;
            }
        }
    }
}
