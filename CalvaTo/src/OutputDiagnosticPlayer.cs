/*
 * Plays a test tone or a repeating click on one or more audio output devices, with one stereo
 * output per target. Start builds a sample generator for each target and opens a shared-mode
 * WASAPI output for it, or takes one from OutputFactory when that is set. It initialises every
 * output before playing any of them, and on any failure it disposes what it opened and rethrows.
 * While the outputs play, SetGains changes gains in place and ClickSoon asks the click generators
 * to sound early. Dispose stops the outputs and empties both lists, so Start can build them again.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace CalvaTo;

/// <summary>
/// Gain drives the left channel, and the right one too unless RightGain is set; DelayMs holds back
/// the start of the signal on that device.
/// </summary>
internal sealed record DiagnosticTarget(MMDevice Device, DiagnosticSide Side, float Gain = 1, int DelayMs = 0, float? RightGain = null,
    SpeakerLocation Location = SpeakerLocation.Original);

internal sealed class OutputDiagnosticPlayer : IDisposable
{
    private readonly IReadOnlyList<DiagnosticTarget> targets;
    private readonly int latencyMs;
    /// <summary>
    /// When set, it replaces the WASAPI output for every target and receives the device and the
    /// buffer length in milliseconds.
    /// </summary>
    internal static Func<MMDevice, int, IWavePlayer>? OutputFactory;
    internal static int StartCount;
    internal static int RealDeviceOpens;
    internal const double ClickSeconds = 0.015;
    internal const float ClickPeak = 0.5f;
    private readonly List<IWavePlayer> outputs = [];
    private readonly List<DiagnosticSampleProvider> signals = [];

    public OutputDiagnosticPlayer(IEnumerable<MMDevice> devices, DiagnosticMode mode, int latencyMs)
        : this(devices.Select(device => new DiagnosticTarget(device, DiagnosticSide.Both)), mode, latencyMs) { }
    public OutputDiagnosticPlayer(IEnumerable<DiagnosticTarget> targets, DiagnosticMode mode, int latencyMs)
    {
        this.targets = targets.ToArray();
        Mode = mode;
        this.latencyMs = Math.Clamp(latencyMs, 10, 200);
    }

    public DiagnosticMode Mode { get; }
    internal IReadOnlyList<DiagnosticTarget> Targets => targets;

    public void Start()
    {
        // A second call does nothing while outputs exist.
        if (outputs.Count != 0) return;
        try
        {
            foreach (var target in targets)
            {
                var signal = new DiagnosticSampleProvider(48_000, target.Side, Mode,
                    target.Gain, target.RightGain ?? target.Gain, target.DelayMs);
                // The buffer grows with the target's delay and stays within 10 to 500 ms: latency
                // 50 with delay 120 gives 170, and latency 200 with delay 400 gives 500.
                var buffer = Math.Clamp(latencyMs + target.DelayMs, 10, 500);
                var factory = OutputFactory;
                IWavePlayer output;
                if (factory is not null)
                    output = factory(target.Device, buffer);
                else
                {
                    Interlocked.Increment(ref RealDeviceOpens);
                    output = new WasapiOut(target.Device, AudioClientShareMode.Shared, useEventSync: true, latency: buffer);
                }
                output.Init(signal.ToWaveProvider());
                outputs.Add(output);
                signals.Add(signal);
            }
            // No output plays until every target is opened and initialised, so a failed open
            // leaves none sounding.
            foreach (var output in outputs) output.Play();
            Interlocked.Increment(ref StartCount);
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    /// <summary>Updates the gains in place. A device, side or delay change refuses, so the caller rebuilds.</summary>
    internal bool SetGains(IReadOnlyList<DiagnosticTarget> next)
    {
        // Before Start or after Dispose the signal list is empty, the counts differ and the call
        // refuses.
        if (next.Count != targets.Count || signals.Count != targets.Count) return false;
        for (var i = 0; i < next.Count; i++)
        {
            // Targets are compared by position, so the same devices in a different order also
            // refuse.
            if (next[i].Device.ID != targets[i].Device.ID || next[i].Side != targets[i].Side
                || next[i].DelayMs != targets[i].DelayMs)
                return false;
        }
        for (var i = 0; i < next.Count; i++)
            signals[i].SetGain(next[i].Gain, next[i].RightGain ?? next[i].Gain);
        return true;
    }

    /// <summary>The on-demand "Click" button: every click signal is asked to sound one click soon.</summary>
    internal void ClickSoon()
    {
        if (Mode != DiagnosticMode.Click) return;
        foreach (var signal in signals) signal.ClickSoon();
    }

    internal IReadOnlyList<(float LeftTarget, float RightTarget, float LeftCurrent, float RightCurrent)> GainsForTest()
        => signals.Select(s => (s.Left.Target, s.Right.Target, s.Left.Current, s.Right.Current)).ToArray();

    internal int ReadForTest(int index, float[] buffer)
        => signals[index].Read(buffer, 0, buffer.Length);

    /// <summary>The first signal's left channel for the next <paramref name="frames"/> frames.</summary>
    internal float[] ReadForTest(int frames)
    {
        var audio = new float[frames * 2];
        signals[0].Read(audio, 0, audio.Length);
        return audio.Where((_, i) => i % 2 == 0).ToArray();
    }

    /// <summary>
    /// False when there are no outputs, and true only when every output reports Playing.
    /// </summary>
    internal bool Playing => outputs.Count > 0 && outputs.All(o => o.PlaybackState == PlaybackState.Playing);

    public void Dispose()
    {
        foreach (var output in outputs)
        {
            // A failing Stop is swallowed so that each output is still disposed.
            try { output.Stop(); } catch { }
            output.Dispose();
        }
        outputs.Clear();
        signals.Clear();
    }

    private sealed class DiagnosticSampleProvider(int sampleRate, DiagnosticSide side,
        DiagnosticMode mode, float gainLeft, float gainRight, int delayMs) : ISampleProvider
    {
        private readonly int channels = 2;
        private long frame;
        /// <summary>
        /// At 48,000 Hz a 120 ms delay is 5,760 frames.
        /// </summary>
        private long remainingDelayFrames = sampleRate * Math.Max(0, delayMs) / 1000L;
        private int clickSoon;

        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, 2);
        internal GainRamp Left { get; } = new(Math.Clamp(gainLeft, 0, 1), sampleRate, 20);
        internal GainRamp Right { get; } = new(Math.Clamp(gainRight, 0, 1), sampleRate, 20);

        public void SetGain(float left, float right)
        {
            Left.SetTarget(Math.Clamp(left, 0, 1));
            Right.SetTarget(Math.Clamp(right, 0, 1));
        }

        public void ClickSoon() => Volatile.Write(ref clickSoon, 1);

        public int Read(float[] buffer, int offset, int count)
        {
            // The request is taken only once the delay is over, and Exchange clears it so one
            // request acts only once.
            if (mode == DiagnosticMode.Click && remainingDelayFrames <= 0
                && Interlocked.Exchange(ref clickSoon, 0) == 1)
            {
                var within = frame % sampleRate;
                var last = sampleRate * 3 / 10;
                // If a click is sounding now (the first 720 frames at 48,000 Hz), the request is
                // put back for the next Read. Otherwise, from 0.3 s on the position jumps to the
                // next beat start. Before 0.3 s it moves forward by 0.7 s, so 2,000 becomes 35,600
                // and the click starts 12,400 frames later. Either way the next click begins
                // within 0.3 s.
                if (within < (long)(sampleRate * ClickSeconds)) Volatile.Write(ref clickSoon, 1);
                else frame += within >= last ? sampleRate - within : sampleRate - last;
            }
            // Zeroing first keeps delayed frames and any unused side silent.
            Array.Clear(buffer, offset, count);
            var frames = count / channels;
            for (var i = 0; i < frames; i++)
            {
                // The ramps advance on every frame, including delayed ones.
                var left = Left.Next();
                var right = Right.Next();
                // Post-decrement: with 5,760 delay frames, the first 5,760 frames stay silent.
                if (remainingDelayFrames-- <= 0)
                {
                    var within = frame % sampleRate;
                    // Tone is a 440 Hz sine at amplitude 0.12; Click sounds during the first
                    // ClickSeconds of each second and is silent for the rest.
                    var value = mode == DiagnosticMode.Tone
                        ? (float)(Math.Sin(2 * Math.PI * 440 * frame / sampleRate) * 0.12)
                        : within < sampleRate * ClickSeconds ? ClickSample(within, sampleRate) : 0;
                    if (side is DiagnosticSide.Left or DiagnosticSide.Both) buffer[offset + i * channels] = value * left;
                    if (side is DiagnosticSide.Right or DiagnosticSide.Both) buffer[offset + i * channels + 1] = value * right;
                }
                frame++;
            }
            // The full count is always returned, so the stream never ends.
            return count;
        }
    }

    /// <summary>A 15 ms decaying click: two tones plus hashed noise, scaled to a 0.5 peak.</summary>
    internal static float ClickSample(long inBeat, int sampleRate)
    {
        var seconds = (double)inBeat / sampleRate;
        if (seconds >= ClickSeconds) return 0f;

        // The envelope falls to e^-5, about 0.0067, by the 15 ms cutoff.
        var envelope = Math.Exp(-seconds / 0.003);
        // A fresh hash per sample.
        var h = unchecked((uint)inBeat * 2654435761u + 2654435769u);
        h = (h ^ (h >> 15)) * 2246822519u;
        // The top 24 bits of the hash map onto the range from -1 to just under 1.
        var noise = (((h ^ (h >> 13)) >>> 8) / (double)0x1000000) * 2 - 1;
        // The weights sum to 1, so |body| is at most 1 and the result stays within the 0.5 of
        // ClickPeak.
        var body = 0.55 * Math.Cos(2 * Math.PI * 1000 * seconds)
            + 0.30 * Math.Cos(2 * Math.PI * 2500 * seconds)
            + 0.15 * noise;
        return (float)(0.5 * envelope * body);
    }

    // The v6 burst, kept for tests.
    internal static float V6ClickSampleForTest(long inBeat, int sampleRate)
    {
        // A 6 ms burst, 288 frames at 48,000 Hz, faded linearly to zero.
        if (inBeat >= sampleRate * 0.006) return 0;
        var envelope = 1f - inBeat / (sampleRate * 0.006f);
        // & binds more loosely than +, so the whole step is masked to 16 bits and then mapped to
        // the range from -1 to just under 1.
        return ((inBeat * 1103515245L + 12345L & 0xffffL) / 32768f - 1) * envelope * 0.5f;
    }
}
