/*
 * Periodically plays a short, quiet low-frequency tone on output devices chosen afresh at each
 * tick. A WinForms timer drives Tick, which first releases players from the previous round, then
 * asks the targets delegate for devices and opens one player per device on a new SignalProvider.
 * Each player is released when its playback stops or when starting it fails. A weak table records
 * released players, so each is stopped and disposed once even if both paths reach it.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace CalvaTo;

/// Keeps physical outputs from being power-gated by playing a quiet 25Hz sine
/// through them every four minutes.
internal sealed class SpeakerKeepAwake : IDisposable
{
    internal const int IntervalMs = 240 * 1000;
    internal const double SignalHz = 25;
    internal const double SignalSeconds = 1;
    internal const double FadeMs = 150;
    internal const float SignalPeak = 0.01f;

    /// Optional player factory; when null a WasapiOut is opened on the device.
    internal static Func<MMDevice, IWavePlayer>? OutputFactory;

    private sealed class SignalProvider : ISampleProvider, IWaveProvider
    {
        private long frame;
        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);

        /// <summary>
        /// Both channels get the same value. Once frame reaches SignalSeconds × rate (48000 frames
        /// at 48 kHz), Read returns 0 and playback ends. The final partial buffer is padded with
        /// zeros because Sample returns 0 past the end.
        /// </summary>
        public int Read(float[] buffer, int offset, int count)
        {
            var frames = count / 2;
            var total = (long)(SignalSeconds * WaveFormat.SampleRate);
            if (frame >= total) return 0;
            for (var i = 0; i < frames; i++)
            {
                var v = Sample(frame, WaveFormat.SampleRate);
                buffer[offset + 2 * i] = v;
                buffer[offset + 2 * i + 1] = v;
                frame++;
            }
            return count;
        }

        /// <summary>
        /// Bytes are served through a temporary float buffer, with 4 bytes per float.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            var tmp = new float[count / 4];
            var n = Read(tmp, 0, tmp.Length);
            Buffer.BlockCopy(tmp, 0, buffer, offset, n * 4);
            return n * 4;
        }
    }

    private readonly Func<IReadOnlyList<MMDevice>> targets;
    private readonly System.Windows.Forms.Timer timer = new() { Interval = IntervalMs };
    private readonly List<IWavePlayer> playing = [];
    /// <summary>
    /// Weak keys let released players be collected while still guarding against a second release.
    /// </summary>
    private readonly System.Runtime.CompilerServices.ConditionalWeakTable<IWavePlayer, object> released = new();
    private static readonly object Marker = new();
    internal Action<string>? Log;

    internal int Sent { get; private set; }
    internal int PlayingCount => playing.Count;

    internal SpeakerKeepAwake(Func<IReadOnlyList<MMDevice>> targets)
    {
        this.targets = targets;
        timer.Tick += (_, _) => Tick();
    }

    internal bool On => timer.Enabled;

    internal void Set(bool on)
    {
        if (on)
        {
            timer.Start();
            return;
        }
        timer.Stop();
        StopAll();
    }

    /// <summary>
    /// A device qualifies only when enabled, unmuted, not excluded by ShakerRule, and given an
    /// endpoint ID other than empty or "NONE".
    /// </summary>
    internal static bool Eligible(PhysicalOutputSetting s, bool mutedSource) =>
        s.Enabled && !s.Muted && !ShakerRule.NeverKeepAwake(s, mutedSource) &&
        !string.IsNullOrEmpty(s.EndpointId) && s.EndpointId != "NONE";

    internal void Tick()
    {
        StopAll();
        IReadOnlyList<MMDevice> chosen;
        // If choosing targets throws, this round is skipped and the timer keeps running.
        try { chosen = targets(); } catch { return; }

        foreach (var device in chosen)
        {
            IWavePlayer? created = null;
            try
            {
                created = OutputFactory?.Invoke(device) ?? new WasapiOut(device, AudioClientShareMode.Shared, true, 100);
                var player = created;
                player.PlaybackStopped += (_, _) => Release(player);
                player.Init(new SignalProvider());
                playing.Add(player);
                player.Play();
                Sent++;
            }
            catch (Exception ex)
            {
                // A player that fails during Init or Play is released, so playing never holds a
                // half-started player.
                if (created is not null) Release(created);
                Log?.Invoke($"keep awake: {device.FriendlyName} skipped ({ex.GetType().Name})");
            }
        }
    }

    private void Release(IWavePlayer player)
    {
        if (released.TryGetValue(player, out _)) return;
        released.Add(player, Marker);
        playing.Remove(player);
        try { player.Stop(); } catch { }
        try { player.Dispose(); } catch { }
    }

    private void StopAll()
    {
        // A copy is iterated because Release removes entries from playing.
        foreach (var p in playing.ToList()) Release(p);
    }

    /// 150ms cos fade in and out so start and end are clickless. Pure function of (frame, rate) for testing.
    internal static float Sample(long i, int rate)
    {
        var total = (long)(SignalSeconds * rate);
        var fade = (long)(FadeMs / 1000 * rate);
        if (i < 0 || i >= total) return 0;
        var env = i < fade ? 0.5 - 0.5 * Math.Cos(Math.PI * i / fade)
            : i >= total - fade ? 0.5 - 0.5 * Math.Cos(Math.PI * (total - 1 - i) / fade) : 1;
        return (float)(SignalPeak * env * Math.Sin(2 * Math.PI * SignalHz * i / rate));
    }

    public void Dispose()
    {
        // The timer stops first, so no tick starts new players during teardown.
        timer.Stop();
        timer.Dispose();
        StopAll();
    }
}
