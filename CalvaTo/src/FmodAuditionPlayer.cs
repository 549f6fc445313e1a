using DropFlip.Domain;
using DropFlip.Services;
using CalvaTo.Live;
using CalvaTo.Spatial;
using NAudio.CoreAudioApi;
using NAudio.Dsp;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace CalvaTo;

/// <summary>
/// Plays one authored FMOD event and places it on the Spatial outputs. The event's PCM is taken
/// from the FMOD tap, equalised, panned with SpatialMix at the event's XYZ, scaled by the live
/// calibration and delayed per route; route i is then sent to device i. Position, EQ, level and
/// calibration can change while the event plays.
/// </summary>
sealed class FmodAuditionPlayer : IDisposable
{
    private static readonly SpatialControlSnapshot Neutral = new(100, 100, 0, 100, 0, 0, 0);
    private readonly SpatialRoute[] routes;
    private readonly MMDevice?[] devices;
    private readonly PreviewPlayer preview;
    private readonly object gate = new();
    private readonly List<WasapiOut> outputs = [];
    private BufferedWaveProvider?[] buffers = [];
    private DelayLine[] delays = [];
    private BiQuadFilter[][] eq = [];
    private float preampGain = 1f;
    private float x, y, z;
    private int level = 100, vertical = 100;
    private float extraGain = 1f;
    private SpatialControlSnapshot calibration = Neutral;
    private bool unsupported;
    private long frames, clipped, sourceNonfinite, lastSignal;
    private double peak, sourcePeak;

    /// <summary>One interleaved stereo block per route, with the frame count of the block.</summary>
    internal Action<float[][], int>? RoutedPcm;
    /// <summary>What each device output consumed: route, buffer, offset, count.</summary>
    internal Action<int, float[], int, int>? OutputObserved;

    internal FmodAuditionPlayer(SpatialRoute[] routes, MMDevice?[] devices)
    {
        this.routes = routes;
        this.devices = devices;
        // The tap carries the sound to the routed outputs, so FMOD's own output stays silent.
        preview = new PreviewPlayer(true) { ApplyProfileGain = false };
    }
    /// <summary>The legacy four-output layout: front pair, rear left, rear right, underseat.</summary>
    internal FmodAuditionPlayer(MMDevice?[] devices) : this(SpatialRoutes.Legacy(), devices) { }
    /// <summary>A voice of a group audition: it shares the group's Studio system and opens no devices.</summary>
    internal FmodAuditionPlayer(PreviewSession session, SpatialRoute[] routes)
    {
        this.routes = routes;
        devices = [];
        preview = new PreviewPlayer(true, session) { ApplyProfileGain = false };
    }

    internal int RouteCount => routes.Length;
    internal int SampleRate => preview.SampleRate;
    internal bool IsPlaying => preview.IsPlaying;
    internal long Frames { get { lock (gate) return frames; } }
    internal double Peak { get { lock (gate) return peak; } }
    internal double SourcePeak { get { lock (gate) return sourcePeak; } }
    internal long SourceNonfinite { get { lock (gate) return sourceNonfinite; } }
    internal long Clipped { get { lock (gate) return clipped; } }
    /// <summary>True while a non-silent block arrived within the last half second.</summary>
    internal bool RecentSignal { get { lock (gate) return lastSignal != 0 && Environment.TickCount64 - lastSignal < 500; } }
    internal string State => unsupported ? "UNSUPPORTED MULTICHANNEL EVENT" : preview.PlaybackState;
    internal float? ParameterReadback(string name) => preview.ParameterReadback(name);

    internal void Play(CarProfile car, SoundEvent sound, IReadOnlyDictionary<string, float> values,
        SpatialControlSnapshot controls = default)
    {
        Stop();
        lock (gate)
        {
            // An unset snapshot means no calibration was handed over, so the outputs play at
            // their full level.
            calibration = controls == default ? Neutral : controls.Normalize();
            frames = clipped = sourceNonfinite = lastSignal = 0; peak = sourcePeak = 0; unsupported = false;
        }
        Configure(sound);
        preview.PcmAvailable = OnPcm;
        try
        {
            preview.Play(sound, values, car.Events.Select(e => e.Bank).Distinct(StringComparer.OrdinalIgnoreCase));
            // Again now that the sample rate is known, which the EQ bands are built for.
            Configure(sound);
            lock (gate)
            {
                delays = [.. routes.Select(_ => new DelayLine(preview.SampleRate))];
                buffers = new BufferedWaveProvider?[routes.Length];
                for (int i = 0; i < routes.Length && i < devices.Length; i++)
                    if (devices[i] is not null)
                        buffers[i] = new BufferedWaveProvider(WaveFormat.CreateIeeeFloatWaveFormat(preview.SampleRate, 2))
                        { BufferDuration = TimeSpan.FromSeconds(.5), DiscardOnBufferOverflow = true, ReadFully = true };
            }
            for (int i = 0; i < buffers.Length; i++)
            {
                if (buffers[i] is not { } buffer) continue;
                var output = new WasapiOut(devices[i]!, AudioClientShareMode.Shared, true, 40);
                output.Init(new SampleToWaveProvider(new ObservedOutput(buffer.ToSampleProvider(), i, this)));
                outputs.Add(output);
                output.Play();
            }
        }
        catch { Stop(); throw; }
    }

    /// <summary>
    /// Takes the event's current position, level and EQ. Position follows the handoff conversion:
    /// X/10, -Y/10 and Z/(Z &lt; 0 ? 3 : 5), so +Y in DropFlip is the front.
    /// </summary>
    internal void Configure(SoundEvent sound)
    {
        lock (gate)
        {
            x = (float)(sound.X / 10); y = (float)(-sound.Y / 10); z = (float)(sound.Z / (sound.Z < 0 ? 3 : 5));
            level = Math.Clamp((int)Math.Round(Math.Pow(10, sound.LevelDb / 20) * 100), 0, 100);
            extraGain = (float)Math.Pow(10, Math.Clamp(sound.LevelDb, 0, 12) / 20);
            vertical = 100;
            int rate = Math.Max(1, preview.SampleRate);
            preampGain = sound.EqEnabled ? (float)Math.Pow(10, sound.EqPreampDb / 20) : 1f;
            // Bands at or above Nyquist are left out; a flat band needs no filter.
            eq = !sound.EqEnabled || preview.SampleRate == 0 ? [] : [.. Enumerable.Range(0, 2).Select(_ =>
                SpatialEqForm.BandHz.Select((hz, band) => (hz, gain: sound.EqBandsDb[band]))
                    .Where(b => b.hz < rate / 2 && b.gain != 0)
                    .Select(b => BiQuadFilter.PeakingEQ(rate, b.hz, 1.41f, b.gain)).ToArray())];
        }
    }

    internal void SetCalibration(SpatialControlSnapshot controls, SoundEvent sound)
    {
        lock (gate) calibration = controls.Normalize();
        Configure(sound);
    }

    internal void Parameter(string name, float value) => preview.SetParameter(name, value);

    internal void Update() => preview.Update();

    internal void Stop()
    {
        foreach (var output in outputs) { try { output.Stop(); } catch { } output.Dispose(); }
        outputs.Clear();
        preview.Stop();
        preview.PcmAvailable = null;
        lock (gate) { buffers = []; delays = []; }
    }

    public void Dispose() => Stop();

    /// <summary>
    /// Runs on the FMOD mixer thread for every tapped block.
    /// </summary>
    private void OnPcm(ReadOnlySpan<float> samples, int count, int channels, int rate)
    {
        if (channels > 2) { unsupported = true; return; }
        float[][] blocks;
        lock (gate)
        {
            if (delays.Length != routes.Length) return;
            var mix = SpatialMix.Calculate(x, y, z, level, 100, 0, vertical);
            var scales = calibration.Scales();
            var leftGain = new float[routes.Length];
            var rightGain = new float[routes.Length];
            for (int r = 0; r < routes.Length; r++)
            {
                leftGain[r] = SpatialRoutes.Bus(mix, routes[r].LeftBus) / 100f * SpatialRoutes.Scale(scales, routes[r].LeftBus) * routes[r].Trim * extraGain;
                rightGain[r] = SpatialRoutes.Bus(mix, routes[r].RightBus) / 100f * SpatialRoutes.Scale(scales, routes[r].RightBus) * routes[r].Trim * extraGain;
                delays[r].Delay = SpatialRoutes.DelayMs(routes[r], calibration) * rate / 1000;
            }
            blocks = [.. routes.Select(_ => new float[count * 2])];
            bool signal = false;
            for (int f = 0; f < count; f++)
            {
                float left = samples[f * channels], right = channels == 2 ? samples[f * channels + 1] : left;
                if (!float.IsFinite(left)) { sourceNonfinite++; left = 0; }
                if (!float.IsFinite(right)) { sourceNonfinite++; right = 0; }
                sourcePeak = Math.Max(sourcePeak, Math.Max(Math.Abs(left), Math.Abs(right)));
                if (eq.Length == 2) { foreach (var band in eq[0]) left = band.Transform(left); foreach (var band in eq[1]) right = band.Transform(right); }
                left *= preampGain; right *= preampGain;
                for (int r = 0; r < routes.Length; r++)
                {
                    var route = routes[r];
                    var (outLeft, outRight) = delays[r].Next(
                        (route.LeftFromSourceRight ? right : left) * leftGain[r],
                        (route.RightFromSourceRight ? right : left) * rightGain[r]);
                    blocks[r][f * 2] = Limit(outLeft, ref signal);
                    blocks[r][f * 2 + 1] = Limit(outRight, ref signal);
                }
            }
            frames += count;
            if (signal) lastSignal = Environment.TickCount64;
            for (int r = 0; r < buffers.Length; r++)
            {
                if (buffers[r] is not { } buffer) continue;
                var bytes = new byte[blocks[r].Length * 4];
                Buffer.BlockCopy(blocks[r], 0, bytes, 0, bytes.Length);
                buffer.AddSamples(bytes, 0, bytes.Length);
            }
        }
        RoutedPcm?.Invoke(blocks, count);
    }

    /// <summary>
    /// Counts and clamps samples past full scale, and keeps the output peak. Called under gate.
    /// </summary>
    private float Limit(float value, ref bool signal)
    {
        float magnitude = Math.Abs(value);
        if (magnitude > 1.00001f) clipped++;
        if (magnitude > .00001f) signal = true;
        peak = Math.Max(peak, Math.Min(magnitude, 1f));
        return Math.Clamp(value, -1f, 1f);
    }

    /// <summary>
    /// A stereo delay of a whole number of frames, at most one second.
    /// </summary>
    private sealed class DelayLine(int rate)
    {
        private readonly float[] ring = new float[(Math.Max(1, rate) + 1) * 2];
        private int write;
        internal int Delay { get; set; }
        internal (float Left, float Right) Next(float left, float right)
        {
            int frames = ring.Length / 2;
            ring[write * 2] = left; ring[write * 2 + 1] = right;
            int read = (write - Math.Clamp(Delay, 0, frames - 1) + frames) % frames;
            write = (write + 1) % frames;
            return (ring[read * 2], ring[read * 2 + 1]);
        }
    }

    private sealed class ObservedOutput(ISampleProvider source, int route, FmodAuditionPlayer parent) : ISampleProvider
    {
        public WaveFormat WaveFormat => source.WaveFormat;
        public int Read(float[] buffer, int offset, int count)
        {
            int n = source.Read(buffer, offset, count);
            parent.OutputObserved?.Invoke(route, buffer, offset, n);
            return n;
        }
    }
}
