/*
 * Plays loaded WAV stems through up to four separate WASAPI devices at once, with each device
 * rendering its own share of a spatial mix, or plays one stem's file unprocessed on the rear-left
 * device. Load decodes a file into one mono float array per stem. Start checks that the devices
 * differ and that all clips share one sample rate, then builds a SpatialOutputSampleProvider for
 * each device, each with its own looping read positions over the shared sample arrays. Calibration
 * and the audition route are read through delegates on every buffer, so changes are heard while
 * playing. One lock guards the clip table, the outputs and the stopping flag.
 */
using System.Linq;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using CalvaTo.Spatial;

namespace CalvaTo;

internal sealed class SpatialTestPlayer : IDisposable
{
    private enum OutputRoute { Front, RearLeft, RearRight, Underseat }

    private sealed class TestClip(string filePath, float[] samples, int sampleRate)
    {
        public string FilePath { get; } = filePath;
        public float[] Samples { get; } = samples;
        public int SampleRate { get; } = sampleRate;
    }

    /// <summary>
    /// Walks one clip's samples in a loop, so a 3-sample clip yields indices 0, 1, 2, 0, 1 and so
    /// on.
    /// </summary>
    private sealed class PlaybackClip(SpatialStem stem, float[] samples)
    {
        private int position;
        public SpatialStem Stem { get; } = stem;
        public float[] Samples { get; } = samples;
        public float NextSample()
        {
            // Load rejects clips with no samples, so this index is always valid.
            var value = Samples[position++];
            if (position >= Samples.Length) position = 0;
            return value;
        }
    }

    /// <summary>
    /// Renders one device's interleaved stereo float stream by summing every audible stem, weighted
    /// by the speaker share that SpatialMix assigns to this device's route.
    /// </summary>
    private sealed class SpatialOutputSampleProvider : ISampleProvider
    {
        public WaveFormat WaveFormat { get; }
        private readonly OutputRoute route;
        private readonly PlaybackClip[] clips;
        private readonly Func<(int BalancePercent, int FrontRearPercent)> calibration;
        private readonly Func<SpatialAuditionRoute> audition;

        public SpatialOutputSampleProvider(
            OutputRoute route,
            int sampleRate,
            PlaybackClip[] clips,
            Func<(int BalancePercent, int FrontRearPercent)> calibration,
            Func<SpatialAuditionRoute> audition)
        {
            this.route = route;
            this.clips = clips;
            this.calibration = calibration;
            this.audition = audition;
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, 2);
        }

        public int Read(float[] buffer, int offset, int count)
        {
            // count covers both interleaved channels. An odd count leaves its last slot unwritten
            // and reports one less: 1023 gives 511 frames and a return of 1022.
            var frames = count / 2;
            // Calibration and audition are sampled once per buffer, so a change takes effect at
            // the next Read rather than partway through a buffer.
            var calibrationSnapshot = calibration();
            var balancePercent = calibrationSnapshot.BalancePercent;
            var frontRearPercent = calibrationSnapshot.FrontRearPercent;
            // Each stem is scaled by one over the clip count, so four full-level stems each get
            // 0.25 and their sum stays within full scale. Max(1, …) avoids dividing by zero when
            // there are no clips.
            var clipGain = 1f / Math.Max(1, clips.Length);
            var currentAudition = audition();
            // When any stem is soloed, only soloed stems are heard.
            var anySolo = clips.Any(clip => clip.Stem.IsSolo);

            for (var frame = 0; frame < frames; frame++)
            {
                var left = 0f;
                var right = 0f;
                foreach (var clip in clips)
                {
                    var stem = clip.Stem;
                    // The sample is taken before the mute and solo check, so silenced stems keep
                    // advancing and stay in step with the others when unmuted.
                    var sample = clip.NextSample();
                    if (stem.IsMuted || (anySolo && !stem.IsSolo)) continue;
                    var mix = SpatialMix.Calculate(
                        stem.X,
                        stem.Y,
                        stem.Z,
                        100,
                        balancePercent,
                        frontRearPercent,
                        stem.VerticalSend);
                    // Stem level is clamped to 0..100 and combined with the clip gain: level 80
                    // with 4 clips gives 0.8 × 0.25 = 0.2.
                    var level = Math.Clamp(stem.Level, 0, 100) / 100f * clipGain;
                    switch (route)
                    {
                        // The front device carries front-left on its left channel and front-right
                        // on its right.
                        case OutputRoute.Front:
                            if (currentAudition is SpatialAuditionRoute.All or SpatialAuditionRoute.FrontLeft)
                                left += sample * level * LinearGain(mix.FrontLeft);
                            if (currentAudition is SpatialAuditionRoute.All or SpatialAuditionRoute.FrontRight)
                                right += sample * level * LinearGain(mix.FrontRight);
                            break;
                        // Rear and underseat devices get a mono feed. left serves as the running
                        // sum, and the same value is copied to both channels.
                        case OutputRoute.RearLeft:
                            if (currentAudition is SpatialAuditionRoute.All or SpatialAuditionRoute.RearLeft)
                                left = right = left + sample * level * LinearGain(mix.RearLeft);
                            break;
                        case OutputRoute.RearRight:
                            if (currentAudition is SpatialAuditionRoute.All or SpatialAuditionRoute.RearRight)
                                left = right = left + sample * level * LinearGain(mix.RearRight);
                            break;
                        case OutputRoute.Underseat:
                            if (currentAudition is SpatialAuditionRoute.All or SpatialAuditionRoute.Underseat)
                                left = right = left + sample * level * LinearGain(mix.VerticalCenter);
                            break;
                    }
                }
                // The summed frame is clamped to −1..1 before it reaches the device.
                buffer[offset + frame * 2] = Math.Clamp(left, -1f, 1f);
                buffer[offset + frame * 2 + 1] = Math.Clamp(right, -1f, 1f);
            }
            return frames * 2;
        }
    }

    private readonly MMDevice frontDevice;
    private readonly MMDevice? rearLeftDevice;
    private readonly MMDevice? rearRightDevice;
    private readonly MMDevice? underseatDevice;
    private readonly int outputLatencyMs;
    private readonly IReadOnlyList<SpatialStem> stems;
    private readonly Func<(int BalancePercent, int FrontRearPercent)> calibration;
    /// <summary>
    /// Decoded clip per stem. Entries survive Stop, so playback can restart without reloading.
    /// </summary>
    private readonly Dictionary<SpatialStem, TestClip> clips = [];
    private readonly object gate = new();
    private WasapiOut? frontOutput;
    private WasapiOut? rearLeftOutput;
    private WasapiOut? rearRightOutput;
    private WasapiOut? underseatOutput;
    private WasapiOut? directOutput;
    private AudioFileReader? directReader;
    /// <summary>
    /// Set before outputs are stopped, so the PlaybackStopped events that a deliberate stop raises
    /// are not reported as failures.
    /// </summary>
    private bool stopping;
    /// <summary>
    /// Read without the lock by the providers' delegate on audio threads.
    /// </summary>
    private SpatialAuditionRoute auditionRoute = SpatialAuditionRoute.All;

    public event Action<string>? StatusChanged;
    public event Action<Exception>? Failed;

    public SpatialTestPlayer(
        MMDevice frontDevice,
        MMDevice? rearLeftDevice,
        MMDevice? rearRightDevice,
        MMDevice? underseatDevice,
        int outputLatencyMs,
        IReadOnlyList<SpatialStem> stems,
        Func<(int BalancePercent, int FrontRearPercent)> calibration)
    {
        this.frontDevice = frontDevice;
        this.rearLeftDevice = rearLeftDevice;
        this.rearRightDevice = rearRightDevice;
        this.underseatDevice = underseatDevice;
        // Latency is held to 10..200 ms, so a request of 5 becomes 10.
        this.outputLatencyMs = Math.Clamp(outputLatencyMs, 10, 200);
        this.stems = stems;
        this.calibration = calibration;
    }

    /// <summary>
    /// The file is decoded before the lock is taken. Replacing a stem's clip only affects the next
    /// Start, because running providers hold their own PlaybackClip references.
    /// </summary>
    public void Load(SpatialStem stem, string filePath)
    {
        if (!stems.Contains(stem)) throw new InvalidOperationException("Unknown spatial stem.");
        var clip = ReadClip(filePath);
        if (clip.Samples.Length == 0) throw new InvalidOperationException("The selected WAV contains no audio.");
        lock (gate) clips[stem] = clip;
    }

    public void SetAuditionRoute(SpatialAuditionRoute route)
    {
        lock (gate) auditionRoute = route;
        // The route is stored even when its device is absent. The status message then reports it
        // as disabled instead.
        var blocked = route switch
        {
            SpatialAuditionRoute.RearLeft => rearLeftDevice == null,
            SpatialAuditionRoute.RearRight => rearRightDevice == null,
            SpatialAuditionRoute.Underseat => underseatDevice == null,
            _ => false
        };
        StatusChanged?.Invoke(blocked ? $"{AuditionName(route)} is disabled in Stage 1" : $"Audition output: {AuditionName(route)}");
    }

    public void Start()
    {
        lock (gate)
        {
            // Start does nothing while spatial playback is already running.
            if (frontOutput != null) return;
            if (clips.Count == 0) throw new InvalidOperationException("Select a stem, load its WAV, and repeat for the stems you want to audition.");
            // Every pair of devices that is present must have different IDs. Absent devices are
            // skipped in each comparison.
            if ((rearLeftDevice != null && frontDevice.ID == rearLeftDevice.ID) ||
                (rearRightDevice != null && frontDevice.ID == rearRightDevice.ID) ||
                (rearLeftDevice != null && rearRightDevice != null && rearLeftDevice.ID == rearRightDevice.ID) ||
                (underseatDevice != null && (underseatDevice.ID == frontDevice.ID ||
                                             rearLeftDevice != null && underseatDevice.ID == rearLeftDevice.ID ||
                                             rearRightDevice != null && underseatDevice.ID == rearRightDevice.ID)))
            {
                throw new InvalidOperationException("Front/Source, Rear Left, Rear Right and the optional Underseat output must use different devices.");
            }
            // No resampling is done, so all clips must share one rate: one clip at 44100 and
            // another at 48000 throws.
            var rates = clips.Values.Select(clip => clip.SampleRate).Distinct().ToArray();
            if (rates.Length != 1)
                throw new InvalidOperationException("Loaded WAVs must use the same sample rate for the lossless spatial test.");
            stopping = false;
            var sampleRate = rates[0];
            // The front device is required; each other route gets an output only when its device
            // was supplied.
            frontOutput = NewSpatialOutput(frontDevice, OutputRoute.Front, sampleRate);
            rearLeftOutput = rearLeftDevice == null ? null : NewSpatialOutput(rearLeftDevice, OutputRoute.RearLeft, sampleRate);
            rearRightOutput = rearRightDevice == null ? null : NewSpatialOutput(rearRightDevice, OutputRoute.RearRight, sampleRate);
            underseatOutput = underseatDevice == null ? null : NewSpatialOutput(underseatDevice, OutputRoute.Underseat, sampleRate);
            frontOutput.PlaybackStopped += OnPlaybackStopped;
            if (rearLeftOutput != null) rearLeftOutput.PlaybackStopped += OnPlaybackStopped;
            if (rearRightOutput != null) rearRightOutput.PlaybackStopped += OnPlaybackStopped;
            if (underseatOutput != null) underseatOutput.PlaybackStopped += OnPlaybackStopped;
            frontOutput.Play();
            rearLeftOutput?.Play();
            rearRightOutput?.Play();
            underseatOutput?.Play();
        }
        var underseatStatus = underseatDevice == null ? "Underseat not connected" : "Underseat active";
        StatusChanged?.Invoke($"Playing {clips.Count} loaded stem{(clips.Count == 1 ? "" : "s")} — {underseatStatus}");
    }

    public void StartDirect(SpatialStem stem)
    {
        // The path is read under the lock, then Stop tears down any spatial or direct playback.
        // Because the rear-left check comes afterwards, a missing rear-left device still leaves
        // playback stopped.
        string filePath;
        lock (gate)
        {
            if (!clips.TryGetValue(stem, out var clip))
                throw new InvalidOperationException($"Load a WAV for {stem.Name} before using Play Direct.");
            filePath = clip.FilePath;
        }
        Stop();
        lock (gate)
        {
            if (rearLeftDevice == null)
                throw new InvalidOperationException("Rear Left is disabled. Enable it before using Direct → RL.");
            stopping = false;
            // The file is reopened from disk, so direct playback uses its own channels and format,
            // not the decoded mono clip.
            directReader = new AudioFileReader(filePath);
            directOutput = NewOutput(rearLeftDevice, directReader);
            directOutput.PlaybackStopped += OnPlaybackStopped;
            directOutput.Play();
        }
        StatusChanged?.Invoke($"DIRECT: {Path.GetFileName(filePath)} → Rear Left only — no CalvaTo processing");
    }

    /// <summary>
    /// Outputs are detached under the lock and stopped outside it. Swallowed Stop errors let every
    /// output still be disposed. The direct reader is disposed only after the output that reads it.
    /// </summary>
    public void Stop()
    {
        WasapiOut? front;
        WasapiOut? rearLeft;
        WasapiOut? rearRight;
        WasapiOut? underseat;
        WasapiOut? direct;
        AudioFileReader? reader;
        lock (gate)
        {
            stopping = true;
            front = frontOutput;
            rearLeft = rearLeftOutput;
            rearRight = rearRightOutput;
            underseat = underseatOutput;
            direct = directOutput;
            reader = directReader;
            frontOutput = null;
            rearLeftOutput = null;
            rearRightOutput = null;
            underseatOutput = null;
            directOutput = null;
            directReader = null;
        }
        try { front?.Stop(); } catch { }
        try { rearLeft?.Stop(); } catch { }
        try { rearRight?.Stop(); } catch { }
        try { underseat?.Stop(); } catch { }
        try { direct?.Stop(); } catch { }
        front?.Dispose();
        rearLeft?.Dispose();
        rearRight?.Dispose();
        underseat?.Dispose();
        direct?.Dispose();
        reader?.Dispose();
        StatusChanged?.Invoke("Test stopped — loaded WAVs remain ready");
    }

    private WasapiOut NewOutput(MMDevice device, IWaveProvider provider)
    {
        // Opens a shared-mode, event-driven WASAPI stream with the clamped latency.
        var output = new WasapiOut(device, AudioClientShareMode.Shared, true, outputLatencyMs);
        output.Init(provider);
        return output;
    }

    private WasapiOut NewSpatialOutput(MMDevice device, OutputRoute route, int sampleRate)
    {
        // Each output builds its own PlaybackClip instances over the same sample arrays, so every
        // device keeps an independent read position.
        var playbackClips = clips.Select(pair => new PlaybackClip(pair.Key, pair.Value.Samples)).ToArray();
        var provider = new SpatialOutputSampleProvider(
            route,
            sampleRate,
            playbackClips,
            calibration,
            () => auditionRoute);
        return NewOutput(device, new SampleToWaveProvider(provider));
    }

    /// <summary>
    /// Maps a 0..100 percentage to a 0..1 factor: 50 gives 0.5, 150 gives 1, and −5 gives 0.
    /// </summary>
    private static float LinearGain(float contributionPercent) => Math.Clamp(contributionPercent, 0f, 100f) / 100f;

    private static string AuditionName(SpatialAuditionRoute route) => route switch
    {
        SpatialAuditionRoute.FrontLeft => "Front Left only",
        SpatialAuditionRoute.FrontRight => "Front Right only",
        SpatialAuditionRoute.RearLeft => "Rear Left only",
        SpatialAuditionRoute.RearRight => "Rear Right only",
        SpatialAuditionRoute.Underseat => "Underseat only",
        _ => "All outputs"
    };

    private static TestClip ReadClip(string filePath)
    {
        using var reader = new AudioFileReader(filePath);
        var sampleRate = reader.WaveFormat.SampleRate;
        // Stereo is downmixed by averaging the two channels at half volume each. Files with more
        // than two channels are rejected.
        ISampleProvider stream = reader.WaveFormat.Channels == 2
            ? new StereoToMonoSampleProvider(reader) { LeftVolume = 0.5f, RightVolume = 0.5f }
            : reader.WaveFormat.Channels == 1
                ? reader
                : throw new NotSupportedException("Test WAVs must be mono or stereo.");
        var samples = new List<float>();
        var buffer = new float[8192];
        int read;
        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) samples.AddRange(buffer.AsSpan(0, read).ToArray());
        return new TestClip(filePath, [.. samples], sampleRate);
    }

    private void OnPlaybackStopped(object? sender, StoppedEventArgs e)
    {
        // Only errors that occur outside a deliberate stop are reported.
        if (!stopping && e.Exception != null) Failed?.Invoke(e.Exception);
    }

    public void Dispose() => Stop();
}
