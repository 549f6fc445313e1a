/*
 * Plays the loaded engine layers live to up to four separate WASAPI devices, each fed by its own
 * EngineOutputProvider that generates a stereo float stream. On each buffer a provider reads
 * telemetry for RPM and throttle and the calibration callback, works out the gains for its route
 * from SpatialMix, and blends crossfaded on- and off-throttle layers. LoadExteriorFolder must
 * succeed before Start. The gate lock guards the layer set and the output fields, while stopping
 * and disposing run outside it. Each provider owns its own LoopClip positions, so the outputs
 * advance independently.
 */
using CalvaTo.Spatial;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace CalvaTo;

/// <summary>
/// A full-quality proving ride for the exterior engine: chosen RPM layers,
/// Assetto telemetry, and exact per-output route levels into four
/// independent WASAPI endpoints.
/// </summary>
internal sealed class SpatialEnginePlayer : IDisposable
{
    private readonly MMDevice frontDevice;
    private readonly MMDevice? rearLeftDevice;
    private readonly MMDevice? rearRightDevice;
    private readonly MMDevice? underseatDevice;
    private readonly int outputLatencyMs;
    private readonly SpatialStem engineStem;
    private readonly Func<(int front, int rear)> calibration;
    private readonly Func<AssettoTelemetry> telemetry;
    /// <summary>
    /// Guards layers and the four output fields between the UI calls and playback callbacks.
    /// </summary>
    private readonly object gate = new();
    private EngineLayerSet? layers;
    private WasapiOut? frontOutput;
    private WasapiOut? rearLeftOutput;
    private WasapiOut? rearRightOutput;
    private WasapiOut? underseatOutput;

    public event Action<string>? StatusChanged;
    public event Action<Exception>? Failed;

    public SpatialEnginePlayer(
        MMDevice frontDevice, MMDevice? rearLeftDevice, MMDevice? rearRightDevice,
        MMDevice? underseatDevice, int outputLatencyMs, SpatialStem engineStem,
        Func<(int front, int rear)> calibration, Func<AssettoTelemetry> telemetry)
    {
        this.frontDevice = frontDevice;
        this.rearLeftDevice = rearLeftDevice;
        this.rearRightDevice = rearRightDevice;
        this.underseatDevice = underseatDevice;
        // Out-of-range latency is pulled in, so 5 becomes 10 and 500 becomes 200.
        this.outputLatencyMs = Math.Clamp(outputLatencyMs, 10, 200);
        this.engineStem = engineStem;
        this.calibration = calibration;
        this.telemetry = telemetry;
    }

    public void LoadExteriorFolder(string folder)
    {
        var loaded = EngineLayerSet.Load(folder);
        // The folder is decoded before the lock is taken, so Start and Stop are not held up by
        // file reading. Running outputs keep the set they were built with until restarted.
        lock (gate) layers = loaded;
        StatusChanged?.Invoke($"Exterior engine set ready: {loaded.OnLayers.Count} on-throttle + {loaded.OffLayers.Count} off-throttle layers");
    }

    public void Start()
    {
        lock (gate)
        {
            // A non-null front output means playback is already running, so a second Start does
            // nothing.
            if (frontOutput is not null) return;
            if (layers is null) throw new InvalidOperationException("Choose the folder containing the ext_fa01_on/off WAV layers first.");
            // Checked before any output is created, so a duplicate device leaves nothing
            // half-started.
            EnsureDistinctDevices();
            frontOutput = NewOutput(frontDevice, OutputRoute.Front, layers);
            rearLeftOutput = rearLeftDevice is null ? null : NewOutput(rearLeftDevice, OutputRoute.RearLeft, layers);
            rearRightOutput = rearRightDevice is null ? null : NewOutput(rearRightDevice, OutputRoute.RearRight, layers);
            underseatOutput = underseatDevice is null ? null : NewOutput(underseatDevice, OutputRoute.Underseat, layers);
            // Handlers are attached to every output before any of them starts playing.
            foreach (var output in Outputs()) output.PlaybackStopped += OnPlaybackStopped;
            foreach (var output in Outputs()) output.Play();
        }
        StatusChanged?.Invoke("ENGINE PROOF LIVE — waiting for Assetto telemetry");
    }

    public void Stop()
    {
        WasapiOut? front, rearLeft, rearRight, under;
        // The fields are taken and cleared under the lock, then stopped outside it. Stop errors
        // are swallowed so every remaining output still gets disposed.
        lock (gate) { front = frontOutput; rearLeft = rearLeftOutput; rearRight = rearRightOutput; under = underseatOutput; frontOutput = rearLeftOutput = rearRightOutput = underseatOutput = null; }
        foreach (var output in new[] { front, rearLeft, rearRight, under })
        {
            try { output?.Stop(); } catch { }
            output?.Dispose();
        }
        StatusChanged?.Invoke("Engine proof stopped");
    }

    /// <summary>
    /// Leaves out the optional rear and underseat outputs that were not configured.
    /// </summary>
    private IEnumerable<WasapiOut> Outputs() => new[] { frontOutput, rearLeftOutput, rearRightOutput, underseatOutput }.OfType<WasapiOut>();

    private void EnsureDistinctDevices()
    {
        // Nulls are filtered out after the array is built. Devices are compared by ID, so choosing
        // one endpoint for two routes throws.
        var devices = new[] { frontDevice, rearLeftDevice!, rearRightDevice!, underseatDevice! }
            .Where(device => device is not null).ToArray();
        if (devices.Select(device => device.ID).Distinct().Count() != devices.Length)
            throw new InvalidOperationException("Front, rear and Underseat outputs must be different devices for the engine proof.");
    }

    private WasapiOut NewOutput(MMDevice device, OutputRoute route, EngineLayerSet set)
    {
        var provider = new EngineOutputProvider(route, set, engineStem, calibration, telemetry);
        var output = new WasapiOut(device, AudioClientShareMode.Shared, true, outputLatencyMs);
        // Wraps the float sample provider as the wave provider that WasapiOut plays.
        output.Init(new SampleToWaveProvider(provider));
        return output;
    }

    private void OnPlaybackStopped(object? sender, StoppedEventArgs e)
    { if (e.Exception is not null) Failed?.Invoke(e.Exception); }

    public void Dispose() => Stop();

    /// <summary>
    /// Generates the interleaved stereo stream for one route, mixing engine layers by live RPM and
    /// throttle.
    /// </summary>
    private sealed class EngineOutputProvider : ISampleProvider
    {
        private readonly OutputRoute route;
        private readonly EngineLayerSet layers;
        private readonly SpatialStem stem;
        private readonly Func<(int front, int rear)> calibration;
        private readonly Func<AssettoTelemetry> telemetry;
        private readonly Dictionary<int, LoopClip> on;
        private readonly Dictionary<int, LoopClip> off;
        public WaveFormat WaveFormat { get; }

        public EngineOutputProvider(OutputRoute route, EngineLayerSet layers, SpatialStem stem,
            Func<(int front, int rear)> calibration, Func<AssettoTelemetry> telemetry)
        {
            this.route = route;
            this.layers = layers;
            this.stem = stem;
            this.calibration = calibration;
            this.telemetry = telemetry;
            // Each provider builds its own clips from the shared sample arrays, so read positions
            // are per output.
            on = layers.OnLayers.ToDictionary(x => x.Rpm, x => new LoopClip(x.Samples));
            off = layers.OffLayers.ToDictionary(x => x.Rpm, x => new LoopClip(x.Samples));
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(layers.SampleRate, 2);
        }

        public int Read(float[] buffer, int offset, int count)
        {
            // count is taken as interleaved stereo samples; with 1001 requested, 500 frames are
            // written and 1000 is returned.
            var frames = count / 2;
            // Telemetry and calibration are read once per buffer, so RPM, throttle and gains stay
            // constant within it.
            var t = telemetry();
            var rpm = Math.Clamp(t.Rpm, 900, 8000);
            var throttle = Math.Clamp(t.Throttle, 0f, 1f);
            var (front, rear) = calibration();
            var mix = SpatialMix.Calculate(stem.X, stem.Y, stem.Z, stem.Level, front, rear, stem.VerticalSend);
            float gainL, gainR;
            switch (route)
            {
                // Mix levels are percentages, so 80 becomes a gain of 0.8. Front keeps a
                // left/right pair, and the other routes send one level to both channels.
                case OutputRoute.Front: gainL = mix.FrontLeft / 100f; gainR = mix.FrontRight / 100f; break;
                case OutputRoute.RearLeft: gainL = gainR = mix.RearLeft / 100f; break;
                case OutputRoute.RearRight: gainL = gainR = mix.RearRight / 100f; break;
                default: gainL = gainR = mix.VerticalCenter / 100f; break;
            }
            // Muting zeroes the gains, but the loop below still advances the clips.
            if (stem.IsMuted) { gainL = gainR = 0; }
            for (var i = 0; i < frames; i++)
            {
                var onSample = CrossfadedSample(on, rpm);
                var offSample = CrossfadedSample(off, rpm);
                // With throttle 0.25 the off layer gets 75% and the on layer 25%. The sum is
                // scaled by 0.72 and then clamped to ±1 per channel.
                var sample = (offSample * (1 - throttle) + onSample * throttle) * 0.72f;
                buffer[offset + i * 2] = Math.Clamp(sample * gainL, -1f, 1f);
                buffer[offset + i * 2 + 1] = Math.Clamp(sample * gainR, -1f, 1f);
            }
            return frames * 2;
        }

        /// <summary>
        /// With layers at 2000 and 4000, rpm 3000 gives position 0.5 and an even blend. Below the
        /// lowest key, LastOrDefault returns 0, so lower becomes the first key; upper then matches
        /// it and only that clip plays. Above the highest key, upper falls back to the last key in
        /// the same way. Only the clips that are read advance.
        /// </summary>
        private static float CrossfadedSample(Dictionary<int, LoopClip> clips, int rpm)
        {
            var points = clips.Keys.Order().ToArray();
            var lower = points.LastOrDefault(point => point <= rpm);
            var upper = points.FirstOrDefault(point => point >= rpm);
            if (lower == 0) lower = points[0];
            if (upper == 0) upper = points[^1];
            var lowerSample = clips[lower].Next();
            if (lower == upper) return lowerSample;
            var upperSample = clips[upper].Next();
            var position = Math.Clamp((float)(rpm - lower) / (upper - lower), 0f, 1f);
            return lowerSample * (1 - position) + upperSample * position;
        }
    }

    /// <summary>
    /// Returns samples in order and wraps to the start at the end of the array. ReadLayer rejects
    /// empty audio, so the array is never empty here.
    /// </summary>
    private sealed class LoopClip
    {
        private readonly float[] samples;
        private int position;
        public LoopClip(float[] samples) { this.samples = samples; }
        public float Next()
        {
            var value = samples[position++];
            if (position >= samples.Length) position = 0;
            return value;
        }
    }

    private enum OutputRoute { Front, RearLeft, RearRight, Underseat }
}
