/*
 * Captures a stereo source (an endpoint loopback, a per-process loopback or a delay tap) and fans
 * each captured block out to several independent playback endpoints, each with its own mix route,
 * gain ramps, delay and queue. Start checks the targets, builds one chain per output (buffer,
 * QueueHold, CalibratedDelayProvider, player) and starts playback before capture. OnDataAvailable
 * then decodes each frame once, mixes and scales it per output, and queues it. Live setters change
 * gains, delays and solo under the shared gate lock, which also guards the output list against the
 * capture thread. Stop clears state under that lock and tears devices down after releasing it.
 */
using System.Diagnostics;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;

namespace CalvaTo;

/// <summary>Captures the chosen source and renders it to independent stereo outputs.</summary>
internal sealed class AudioRouter : IDisposable
{
    /// <summary>
    /// Guards the output list and all gain, lift and solo state; public setters, the capture
    /// callback and the playback-stopped handler all lock it.
    /// </summary>
    private readonly object gate = new();
    private readonly List<ActiveOutput> outputs = [];
    /// <summary>
    /// Throttles PublishStatus from the capture callback to about once every 250 ms.
    /// </summary>
    private readonly Stopwatch statusClock = new();
    private IWaveIn? capture;
    /// <summary>
    /// masterGain is what Retarget applies: the override when one is set, otherwise
    /// masterPercentGain, which SetLevels keeps current either way.
    /// </summary>
    private float masterGain = 1, masterPercentGain = 1, rearGain = 1, verticalGain = 1;
    /// <summary>
    /// Integer copies of the clamped rear and vertical levels, kept so SetOwnLevel can recompute a
    /// row gain without the caller passing them again.
    /// </summary>
    private int rearLevel = 100, verticalLevel = 100;
    private float balanceBias;
    private Thread? sourceVolumeFollower;
    private volatile bool sourceVolumeStop;
    /// <summary>
    /// Linear gain from the source's endpoint volume, written by the follower thread and read on
    /// the capture thread; it is applied only when capturing a process.
    /// </summary>
    private volatile float sourceVolumeGain = 1f;
    /// <summary>
    /// Counts single-frame drops in CorrectDrift and block stretches in HoldQueue; it is shown as
    /// "sync trims" when more than one output runs.
    /// </summary>
    private int corrections;
    /// <summary>
    /// Set by Stop so that late capture and playback callbacks return without touching the cleared
    /// state.
    /// </summary>
    private bool stopping;

    private float? masterOverride;

    /// <summary>
    /// When set, replaces the plain endpoint loopback capture; the replacement is not counted in
    /// RealDeviceOpens.
    /// </summary>
    internal static Func<MMDevice, int, IWaveIn>? CaptureFactory;
    internal static Func<IWaveIn>? TapCaptureFactory;
    internal Action? CaptureChanged;
    /// <summary>
    /// When set, replaces WasapiOut for each output, and those opens are not counted either.
    /// </summary>
    internal static Func<MMDevice, int, IWavePlayer>? OutputFactory;
    /// <summary>
    /// Incremented with Interlocked for each real process capture, endpoint loopback or WasapiOut
    /// constructed.
    /// </summary>
    internal static int RealDeviceOpens;
    internal static bool LegacyShaker;
    internal const float ShakerBoost = 3f;
    private int? shakerLevel;
    internal static int EndpointVolumeAccesses;
    /// <summary>
    /// Receives the Stopwatch timestamps taken before and after a block is queued, plus the raw
    /// captured bytes and their format.
    /// </summary>
    internal Action<long, long, byte[], int, WaveFormat>? TimingProbe;
    /// <summary>
    /// Selects the older queue control (CorrectDrift dropping frames against the first output)
    /// instead of QueueHold measurement and block stretching.
    /// </summary>
    internal static bool LegacyDriftTrim;
    internal const string Version = V7Shell.AppVersion;

    /// <summary>
    /// 500 ms of weighted depth samples must accumulate before an output's target is fixed.
    /// </summary>
    private const double HoldSettleMs = 500d;
    private const double HoldSmoothingMs = 500d;
    /// <summary>
    /// With the 10 ms factor in HoldQueue this caps a single correction at about 4 frames per 10 ms
    /// of block.
    /// </summary>
    private const double HoldMaxStepPer10Ms = 4d;
    /// <summary>
    /// Upper bound in milliseconds for the queue lift; it is also passed to each GainRamp.
    /// </summary>
    private const int MaxHoldLiftMs = 20;
    private const int HoldHeadroomMs = 1;
    /// <summary>
    /// Besides the wait between underrun lifts, this 1000 is the divisor that turns a sample rate
    /// into frames per millisecond in HoldQueue and LiftOnUnderrun.
    /// </summary>
    private const double HoldLiftCooldownMs = 1000d;
    /// <summary>
    /// Extra queue depth, in milliseconds, added on top of every output's settled target; it only
    /// grows during a run and is reset by Start.
    /// </summary>
    private int holdLiftMs;
    /// <summary>
    /// Largest capture block, in mix-format bytes, seen since Start.
    /// </summary>
    private int holdBlockBytes;
    private double holdLiftCooldown;

    public event Action<string>? StatusChanged;
    public event Action<Exception>? Failed;
    /// <summary>
    /// Running means a capture object exists; Stop clears it before tearing anything down.
    /// </summary>
    public bool IsRunning => capture is not null;
    internal int? NativeProcessId { get; private set; }
    internal bool UsingSourceDelayTap { get; private set; }

    /// <summary>True while the N/B mute button is on: the handoff muted the source, so
    /// flagged shakers produce all the sound (full level + optional safety limiter).</summary>
    internal bool MutedSource { get; set; }
    /// <summary>
    /// Both checks take the current MutedSource, so changing that property affects later Start and
    /// level calls but does not retarget outputs already running.
    /// </summary>
    internal bool IsShaker(PhysicalOutputSetting s) => ShakerRule.IsShaker(s, MutedSource);
    internal bool Treated(PhysicalOutputSetting s) => ShakerRule.Treated(s, MutedSource);

    /// <summary>Applies the user's Shaker level immediately to every Shaker-treated
    /// output and makes it stick for later level changes.</summary>
    internal void SetShakerLevel(int percent)
    {
        // Stores the clamped level so SetLevels and SetOwnLevel keep putting it back on
        // Shaker-treated outputs after recomputing their gains.
        lock (gate)
        {
            shakerLevel = Math.Clamp(percent, 0, 100);
            foreach (var output in outputs.Where(o => Treated(o.Setting)))
            {
                output.Setting.GainPercent = shakerLevel.Value;
                Retarget(output);
            }
        }
    }
    internal int StartCount { get; private set; }

    /// <summary>Applies control/output gains live: master and rear on the private stream
    /// (a pure software attenuation, allowed end-to-end), balance folded into the rear
    /// pair exactly as the normal path does.</summary>
    public void SetLevels(int masterPercent, int rearPercent, int balance, int verticalPercent)
    {
        lock (gate)
        {
            // Each percentage is clamped to 0..100 before use; for example masterPercent 150
            // becomes a gain of 1.0.
            masterPercentGain = Math.Clamp(masterPercent, 0, 100) / 100f;
            // An active override wins, so moving the master control during an override only
            // updates masterPercentGain for later.
            masterGain = masterOverride ?? masterPercentGain;
            rearGain = Math.Clamp(rearPercent, 0, 100) / 100f;
            verticalGain = Math.Clamp(verticalPercent, 0, 100) / 100f;
            rearLevel = Math.Clamp(rearPercent, 0, 100);
            verticalLevel = Math.Clamp(verticalPercent, 0, 100);
            balanceBias = Math.Clamp(balance, -100, 100);
            // Balance cuts only the opposite side: balance 40 gives leftBalance 0.6 and
            // rightBalance 1.0, so with rear at 80 rear-left gets 48 percent and rear-right 80.
            float leftBalance = balanceBias > 0 ? (100 - balanceBias) / 100f : 1f;
            float rightBalance = balanceBias < 0 ? (100 + balanceBias) / 100f : 1f;
            foreach (var output in outputs)
            {
                output.Setting.Balance = (int)balanceBias;
                // Outputs placed at a speaker location take their gain from RowGainPercent;
                // Original outputs fall back to the fixed ids below, and any other Original id
                // keeps its gain.
                if (output.Setting.Location != SpeakerLocation.Original)
                    // Location identity stays visible even when the user has moved the
                    // output to Mono or a different endpoint: it still follows its row.
                    output.Setting.GainPercent = SpeakerLocations.RowGainPercent(
                        output.Setting.Id, output.Setting.Location,
                        Math.Clamp(rearPercent, 0, 100), (int)balanceBias,
                        Math.Clamp(verticalPercent, 0, 100), output.Setting.OwnLevel);
                else if (output.Setting.Id == "rear-left")
                    output.Setting.GainPercent = (int)(rearGain * leftBalance * 100f);
                else if (output.Setting.Id == "rear-right")
                    output.Setting.GainPercent = (int)(rearGain * rightBalance * 100f);
                else if (output.Setting.Id == "under")
                    output.Setting.GainPercent = (int)(verticalGain * 100f);
                // The Shaker level is applied last, so it overrides whatever gain the row or id
                // rules produced.
                if (shakerLevel is { } shakerValue && Treated(output.Setting))
                    output.Setting.GainPercent = shakerValue;
                // Retarget must follow each gain change, since the GainRamps, not GainPercent,
                // scale the audio.
                Retarget(output);
            }
        }
    }

    /// <summary>Live per-output level (its own speaker only), 0-100. Changes the output's
    /// effective gain immediately on the already-routed private stream — a software
    /// attenuation, which the architecture allows end-to-end.</summary>
    public void SetOwnLevel(string outputId, int levelPercent)
    {
        // Every running output with this id is updated; an unknown id changes nothing.
        lock (gate)
            foreach (var output in outputs.Where(x => x.Setting.Id == outputId))
            {
                var setting = output.Setting;
                setting.OwnLevel = Math.Clamp(levelPercent, 0, 100);
                // An Original output plays its own level directly; a located output folds it into
                // the row gain using the stored rear, balance and vertical levels.
                setting.GainPercent = setting.Location == SpeakerLocation.Original
                    ? setting.OwnLevel
                    : SpeakerLocations.RowGainPercent(setting.Id, setting.Location,
                        rearLevel, (int)balanceBias, verticalLevel, setting.OwnLevel);
                // A Shaker-treated output ignores its own level while a Shaker level is set.
                if (shakerLevel is { } lockedValue && Treated(setting))
                    setting.GainPercent = lockedValue;
                Retarget(output);
            }
    }

    /// <summary>Changes every output's delay on the running stream. False when the map
    /// does not cover every running output.</summary>
    public bool SetDelays(IReadOnlyDictionary<string, int> delayMsById)
    {
        lock (gate)
        {
            // Nothing changes unless every running output has an entry; extra ids in the map are
            // ignored.
            if (capture is null || outputs.Count == 0 || outputs.Any(x => !delayMsById.ContainsKey(x.Setting.Id)))
                return false;
            foreach (var output in outputs)
            {
                // Bounded by the same contract as the normal path's delay slider.
                int milliseconds = Math.Clamp(delayMsById[output.Setting.Id], 0, 1000);
                // Unchanged delays are skipped, so the delay provider is only reset for outputs
                // whose value moved.
                if (output.Setting.DelayMs == milliseconds) continue;
                output.Setting.DelayMs = milliseconds;
                output.Delay.SetDelay(milliseconds);
            }
            return true;
        }
    }

    /// <summary>
    /// Reports each output's configured delay beside the byte length the delay provider reports for
    /// it.
    /// </summary>
    internal IReadOnlyList<(string Id, int Milliseconds, int Bytes)> DelaysForTest()
    { lock (gate) return outputs.Select(x => (x.Setting.Id, x.Setting.DelayMs, x.Delay.DelayBytes)).ToArray(); }

    /// <summary>Recomputes the output's left/right gain targets from its speaker layout,
    /// the master gain and the solo state.</summary>
    private void Retarget(ActiveOutput output)
    {
        // Callers already hold gate. The target is layout gain times masterGain times 0 or 1 for
        // solo; GainsForTest reports Target and Current separately, and the ramps' Next calls in
        // the capture loop produce the per-sample factors.
        var gains = SpeakerLayouts.ChannelGains(output.Setting);
        float soloGain = SoloGain(output.Setting.Id);
        output.Left.SetTarget(gains.Left * masterGain * soloGain);
        output.Right.SetTarget(gains.Right * masterGain * soloGain);
    }

    /// <summary>Independent-stage solo: only the named output renders; masters and level
    /// state are untouched. Null clears the solo.</summary>
    private string? soloId;
    /// <summary>
    /// With no solo every output gets 1; with a solo only the matching id gets 1 and all others 0.
    /// </summary>
    private float SoloGain(string id) => soloId is null || soloId == id ? 1f : 0f;

    /// <summary>
    /// Only the solo factor changes; GainPercent, master and own levels stay as they were, so
    /// clearing the solo with null restores the previous mix.
    /// </summary>
    public void SetSolo(string? outputId)
    {
        lock (gate)
        {
            soloId = outputId;
            foreach (var output in outputs) Retarget(output);
        }
    }

    /// <summary>Temporary master override; null restores the control's own value without
    /// losing it.</summary>
    public void SetMasterOverride(float? gain)
    {
        // The override is clamped to 0..1; null falls back to masterPercentGain, which SetLevels
        // kept current in the meantime.
        lock (gate)
        {
            masterOverride = gain is { } g ? Math.Clamp(g, 0f, 1f) : null;
            masterGain = masterOverride ?? masterPercentGain;
            foreach (var output in outputs) Retarget(output);
        }
    }

    /// <summary>
    /// Reads the gain Retarget currently applies, override included.
    /// </summary>
    internal float MasterGainForTest { get { lock (gate) return masterGain; } }

    internal IReadOnlyList<(string Id, float Left, float Right, float CurrentLeft, float CurrentRight)> GainsForTest()
    { lock (gate) return outputs.Select(x => (x.Setting.Id, x.Left.Target, x.Right.Target, x.Left.Current, x.Right.Current)).ToArray(); }

    /// <summary>
    /// Returns a Copy of the live setting, or null when no running output has the id.
    /// </summary>
    internal PhysicalOutputSetting? SettingForTest(string id)
    { lock (gate) return outputs.FirstOrDefault(x => x.Setting.Id == id)?.Setting.Copy(); }

    /// <summary>Observes a private downstream stream in tests without requiring a device.</summary>
    internal int ReadOutputForTest(int index, byte[] buffer)
    {
        // The buffer reference is taken under the lock, but the read happens outside it; capping
        // the count at BufferedBytes keeps ReadFully from padding the result with silence.
        BufferedWaveProvider buffer_;
        lock (gate) buffer_ = outputs[index].Buffer;
        return buffer_.Read(buffer, 0, Math.Min(buffer.Length, buffer_.BufferedBytes));
    }

    internal void ClearOutputForTest(int index)
    { lock (gate) outputs[index].Buffer.ClearBuffer(); }

    /// <summary>
    /// Builds up to three fixed outputs (rear-left, rear-right, under) from whichever devices are
    /// non-null, with gains from the current rear, vertical and balance levels, then uses the
    /// general Start.
    /// </summary>
    public void Start(MMDevice source, MMDevice? left, MMDevice? right, MMDevice? vertical,
        int outputLatencyMs, int leftDelayMs, int rightDelayMs, int verticalDelayMs)
    {
        var targets = new List<PhysicalOutputTarget>();
        // Balance attenuates only the opposite side of the rear pair.
        float leftBalance = balanceBias > 0 ? (100 - balanceBias) / 100f : 1f;
        // Example: balance -25 leaves the left factor at 1.0 and makes the right factor 0.75.
        float rightBalance = balanceBias < 0 ? (100 + balanceBias) / 100f : 1f;

        if (left is not null)
            targets.Add(new PhysicalOutputTarget(new PhysicalOutputSetting
            {
                Id = "rear-left",
                Name = "Rear Left",
                EndpointId = left.ID,
                DefaultMix = DefaultMixRoute.Left,
                GainPercent = (int)(rearGain * leftBalance * 100),
                DelayMs = leftDelayMs
            }, left));
        if (right is not null)
            targets.Add(new PhysicalOutputTarget(new PhysicalOutputSetting
            {
                Id = "rear-right",
                Name = "Rear Right",
                EndpointId = right.ID,
                DefaultMix = DefaultMixRoute.Right,
                GainPercent = (int)(rearGain * rightBalance * 100),
                DelayMs = rightDelayMs
            }, right));
        if (vertical is not null)
            targets.Add(new PhysicalOutputTarget(new PhysicalOutputSetting
            {
                Id = "under",
                Name = "Under",
                EndpointId = vertical.ID,
                DefaultMix = DefaultMixRoute.Mono,
                GainPercent = (int)(verticalGain * 100),
                DelayMs = verticalDelayMs
            }, vertical));

        Start(source, targets, outputLatencyMs);
    }

    /// <summary>
    /// Throws when already running, when no output is left after filtering, when two outputs share
    /// an endpoint, or when the source is also an output. Any failure after those checks runs Stop
    /// before rethrowing, so partly opened devices are released.
    /// </summary>
    public void Start(MMDevice source, IEnumerable<PhysicalOutputTarget> configuredTargets,
        int outputLatencyMs, int? nativeProcessId = null, bool sourceDelayTap = false)
    {
        if (IsRunning) throw new InvalidOperationException("CalvaTo is already running.");

        // Disabled and muted outputs are dropped first.
        var enabled = configuredTargets.Where(x => x.Setting.Enabled && !x.Setting.Muted).ToArray();
        // If any remaining output is Isolated, only the isolated ones run.
        var active = enabled.Any(x => x.Setting.Isolated)
            ? enabled.Where(x => x.Setting.Isolated).ToArray() : enabled;
        if (active.Length == 0) throw new InvalidOperationException("Enable at least one output channel.");
        if (active.GroupBy(x => x.Device.ID).Any(x => x.Count() > 1))
            throw new InvalidOperationException("Each independently routed output must use a different Windows endpoint.");
        if (active.Any(x => source.ID == x.Device.ID))
            throw new InvalidOperationException("The capture source must not also be a routed output.");

        try
        {
            // Per-run counters and lift state are reset here, so values from an earlier run do not
            // carry over.
            stopping = false;
            corrections = 0;
            holdLiftMs = 0;
            holdLiftCooldown = 0;
            holdBlockBytes = 0;
            // The capture period is held to 10..30 ms whatever latency the outputs use; for
            // example 50 ms gives a 30 ms capture.
            int captureLatencyMs = Math.Clamp(outputLatencyMs, 10, 30);
            NativeProcessId = nativeProcessId;
            // The capture is chosen in order: a process loopback when a process id is given, then
            // the delay tap, then the injected factory, then the low-latency endpoint loopback.
            if (nativeProcessId is { } processId)
            {
                Interlocked.Increment(ref RealDeviceOpens);
                capture = new ProcessLoopbackCapture(processId);
            }
            else if (sourceDelayTap)
            {
                // The built-in path: taps the master output at Windows' lowest endpoint
                // callback and defers the rest. Process-session tapping stays an explicit
                // advanced choice (it cannot see downstream endpoint effects).
                capture = TapCaptureFactory?.Invoke() ?? new SourceDelayTapCapture(null);
            }
            else if (CaptureFactory is { } createCapture)
            {
                capture = createCapture(source, captureLatencyMs);
            }
            else
            {
                Interlocked.Increment(ref RealDeviceOpens);
                capture = new LowLatencyLoopbackCapture(source, captureLatencyMs);
            }
            // True only when the tap was chosen, since a process id takes precedence over it.
            UsingSourceDelayTap = nativeProcessId is null && sourceDelayTap;
            RuntimeObservation.State("LiteCaptureIdentity", new {
                nativeProcessId,
                alternateLocalSource = false,
                owner = nativeProcessId is null
                    ? UsingSourceDelayTap ? "SourceDelayTap" : "EndpointLite"
                    : "AssettoProcessOnly"
            });
            // Only process capture follows the source endpoint volume; OnDataAvailable uses a gain
            // of 1 for the other captures.
            if (nativeProcessId is not null) FollowSourceVolume(source);
            // Rejects non-stereo or unsupported bit depths before any output is opened; the catch
            // below then stops the capture.
            ValidateCaptureFormat(capture.WaveFormat);

            // Every output queue holds 32-bit float stereo at the capture's sample rate, so all
            // outputs share one format and byte rate.
            var mixFormat = WaveFormat.CreateIeeeFloatWaveFormat(capture.WaveFormat.SampleRate, 2);
            // Each queue starts with at most 5 ms of silence so the first device reads do not find
            // it empty; a 3 ms latency gives 3 ms.
            int queuedSilenceMilliseconds = Math.Min(5, outputLatencyMs);
            foreach (var item in active)
            {
                // Changes below are made to the result of Copy, while the router keeps working on
                // its own setting object.
                var setting = item.Setting.Copy();
                // Marks the delay as handled by CalibratedDelayProvider, which makes CorrectDrift
                // treat this output's delay as zero.
                setting.DelayInProvider = true;
                // Balance lands here only: left set left, right set right, identity at zero.
                setting.Balance = (int)balanceBias;
                // Shaker: a flagged output while the source is muted plays a mono mix.
                bool shaker = Treated(setting);
                // A Shaker-treated output is forced to the mono mix route.
                if (shaker) setting.DefaultMix = DefaultMixRoute.Mono;
                var buffer = NewBuffer(mixFormat);
                AddSilence(buffer, mixFormat, queuedSilenceMilliseconds);
                IWavePlayer playback;
                if (OutputFactory is { } createOutput)
                    playback = createOutput(item.Device, outputLatencyMs);
                else
                {
                    Interlocked.Increment(ref RealDeviceOpens);
                    playback = new WasapiOut(item.Device, AudioClientShareMode.Shared, true, outputLatencyMs);
                }
                // QueueHold sits between the buffer and the delay provider so it sees every device
                // read; in legacy mode it is built but bypassed.
                var hold = new QueueHold(buffer);
                var calibrated = new CalibratedDelayProvider(LegacyDriftTrim ? buffer : (IWaveProvider)hold, setting.DelayMs);
                playback.Init(calibrated);
                var gains = SpeakerLayouts.ChannelGains(setting);
                var shakerStage = shaker ? new ShakerStage(mixFormat.SampleRate) : null;
                // Initial ramp targets use the same product as Retarget: layout gain, master and
                // solo.
                outputs.Add(new ActiveOutput(setting, buffer, playback, calibrated,
                    new GainRamp(gains.Left * masterGain * SoloGain(setting.Id), mixFormat.SampleRate, MaxHoldLiftMs),
                    new GainRamp(gains.Right * masterGain * SoloGain(setting.Id), mixFormat.SampleRate, MaxHoldLiftMs))
                { Hold = hold, Shaker = shakerStage });
            }

            // Handlers are attached and every output is playing before capture starts, so the
            // first captured block finds each queue already draining its silence.
            capture.DataAvailable += OnDataAvailable;
            capture.RecordingStopped += OnRecordingStopped;
            foreach (var output in outputs)
            {
                output.Output.PlaybackStopped += OnPlaybackStopped;
                output.Output.Play();
            }
            statusClock.Restart();
            capture.StartRecording();
            // Counts successful starts only; a start that throws never reaches this line.
            StartCount++;
            // Outputs with a Shaker stage are tagged in the note.
            FocusWatch.Note("routing started to " + string.Join(", ", outputs.Select(o => o.Setting.Id
                + (o.Shaker is null ? "" : " (shaker x3, 2 s fade-in, limiter)"))));
            PublishStatus();
            CaptureChanged?.Invoke();
        }
        catch
        {
            // Stop also sets stopping and raises "Stopped" before the exception goes back to the
            // caller.
            Stop();
            throw;
        }
    }

    /// <summary>Private source stream only: the source's own session volume is internal
    /// stream attenuation and may change as it likes. Windows volume is logarithmic
    /// (level(dB) = 20 log10 x), so the scalar actually applied must be 10^(dB/20) —
    /// a linear read of MasterVolumeLevel would over-attenuate every stage below it.</summary>
    private void FollowSourceVolume(MMDevice source)
    {
        // Reads the volume once on the calling thread so the first captured block already has the
        // right gain.
        Interlocked.Increment(ref EndpointVolumeAccesses);
        sourceVolumeGain = SourceVolumeGain(source.AudioEndpointVolume);
        sourceVolumeStop = false;
        string id = source.ID;
        // The thread opens its own enumerator and device from the id rather than reusing the
        // caller's objects, and polls every 50 ms until Stop sets sourceVolumeStop.
        sourceVolumeFollower = new Thread(() =>
        {
            // Polled every 50 ms on its own background thread.
            try
            {
                using var enumerator = new MMDeviceEnumerator();
                using var source = enumerator.GetDevice(id);
                var volume = source.AudioEndpointVolume;
                while (!sourceVolumeStop)
                {
                    sourceVolumeGain = SourceVolumeGain(volume);
                    Thread.Sleep(50);
                }
            }
            catch (Exception exception) { RuntimeObservation.State("LiteSourceVolumeFollowerStopped", new { exception.Message }); }
        }) { IsBackground = true, Name = "Lite source volume" };
        sourceVolumeFollower.Start();
    }

    /// <summary>
    /// Converts the decibel level to a linear factor: -6 dB gives 10^(-0.3), about 0.50, and muted
    /// gives 0.
    /// </summary>
    private static float SourceVolumeGain(AudioEndpointVolume volume)
        => volume.Mute ? 0f : (float)Math.Pow(10, volume.MasterVolumeLevel / 20f);

    /// <summary>
    /// A full queue drops incoming audio instead of throwing; ReadFully makes every read return the
    /// whole count, padding with silence on underrun.
    /// </summary>
    private static BufferedWaveProvider NewBuffer(WaveFormat format) => new(format)
    {
        DiscardOnBufferOverflow = true,
        ReadFully = true
    };

    private static void AddSilence(BufferedWaveProvider buffer, WaveFormat format, int milliseconds)
    {
        // At 48 kHz float stereo (384000 bytes/s) 5 ms is 1920 bytes; the result is trimmed to
        // whole frames.
        int bytes = format.AverageBytesPerSecond * milliseconds / 1000;
        bytes -= bytes % format.BlockAlign;
        buffer.AddSamples(new byte[bytes], 0, bytes);
    }

    private static void ValidateCaptureFormat(WaveFormat format)
    {
        // Only two-channel input is accepted; ReadSample reads exactly two samples per frame.
        if (format.Channels != 2)
            throw new NotSupportedException("This build requires a 2-channel capture source. Select a stereo Windows input bus; mono, 5.1 and 7.1 sources are not accepted by this standard capture path.");
        if (format.BitsPerSample is not (16 or 24 or 32))
            throw new NotSupportedException($"Unsupported source format: {format}. Use 16-, 24-, or 32-bit shared-mode audio.");
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        // Timestamps for the optional timing probe, taken before and after the block is queued.
        long beforeCapt = TimingProbe is null ? 0 : Stopwatch.GetTimestamp();
        try
        {
            // The whole block is processed under gate, so setters and output loss cannot change
            // the list during a callback.
            lock (gate)
            {
                // Returns quietly during or after Stop, or if every output has been dropped.
                if (stopping || capture is null || outputs.Count == 0) return;

                var captureFormat = capture.WaveFormat;
                int blockAlign = captureFormat.BlockAlign;
                int sourceSampleBytes = captureFormat.BitsPerSample / 8;
                // A trailing partial frame, if any, is ignored.
                int frames = e.BytesRecorded / blockAlign;
                // Process capture is scaled by the followed endpoint volume; other captures pass
                // through at 1.
                float masterVolume = NativeProcessId is null ? 1f : sourceVolumeGain;
                // One buffer per output per callback, decoded once and mixed per output.
                byte[]? nativeTap = RuntimeObservation.Enabled ? new byte[frames * 2 * 4] : null;
                // Each output gets its own float stereo block of 8 bytes per frame; 480 frames
                // give 3840 bytes.
                var buffers = outputs.Select(_ => new byte[frames * 2 * 4]).ToArray();
                for (int frame = 0; frame < frames; frame++)
                {
                    int sampleOffset = frame * blockAlign;
                    // Samples are decoded once per frame and shared by all outputs.
                    float left = ReadSample(e.Buffer, sampleOffset, captureFormat) * masterVolume;
                    float right = ReadSample(e.Buffer, sampleOffset + sourceSampleBytes, captureFormat) * masterVolume;
                    int targetOffset = frame * 2 * 4;
                    if (nativeTap is not null) WriteStereoFloat(nativeTap, targetOffset, left, right);
                    for (int index = 0; index < outputs.Count; index++)
                    {
                        var output = outputs[index];
                        // Per output: route the stereo pair, optionally run the Shaker stage, then
                        // multiply by the ramped gains, which advance one step per frame.
                        var mixed = SpeakerLayouts.Mix(left, right, output.Setting.DefaultMix);
                        if (output.Shaker is { } shaker) mixed = shaker.Process(mixed.Left, mixed.Right);
                        WriteStereoFloat(buffers[index], targetOffset, mixed.Left * output.Left.Next(), mixed.Right * output.Right.Next());
                    }
                }
                // The decoded source block is published only when RuntimeObservation is enabled.
                if (nativeTap is not null)
                    RuntimeObservation.Pcm("A.NativeStereoToLite", nativeTap, 0, nativeTap.Length,
                        0, "LiteCapturePcm");

                if (LegacyDriftTrim)
                {
                    // Every other output is compared with the first, which is never trimmed
                    // itself.
                    if (outputs.Count > 1)
                        foreach (var output in outputs.Skip(1))
                            CorrectDrift(outputs[0], output);
                }
                else
                {
                    // Bounded-latency control: lift only on underrun and steer each
                    // output's averaged queue depth toward its target.
                    LiftOnUnderrun(buffers[0].Length);
                    // HoldQueue may return a stretched or shrunk block, so the replacement is what
                    // gets queued.
                    for (int index = 0; index < outputs.Count; index++)
                        buffers[index] = HoldQueue(outputs[index], buffers[index]);
                }
                for (int index = 0; index < outputs.Count; index++)
                {
                    // Blocks are queued before Observe so the depth measurement reflects the new
                    // level.
                    outputs[index].Buffer.AddSamples(buffers[index], 0, buffers[index].Length);
                    if (!LegacyDriftTrim) outputs[index].Hold.Observe();
                    RuntimeObservation.Pcm("A.LiteQueued." + outputs[index].Setting.Id, buffers[index], 0,
                        buffers[index].Length, 0, "LiteQueuedPcm");
                }
                TimingProbe?.Invoke(beforeCapt, Stopwatch.GetTimestamp(), e.Buffer, e.BytesRecorded, captureFormat);

                // PublishStatus runs inside the lock, at most about every 250 ms.
                if (statusClock.ElapsedMilliseconds >= 250)
                {
                    statusClock.Restart();
                    PublishStatus();
                }
            }
        }
        catch (Exception ex)
        {
            // Exceptions from processing are passed to Failed rather than thrown back into the
            // capture thread.
            Failed?.Invoke(ex);
        }
    }

    private static float ReadSample(byte[] data, int offset, WaveFormat format)
    {
        // Any 32-bit format whose encoding is not Pcm is read as IEEE float; 32-bit Pcm falls
        // through to integer scaling.
        if (format.BitsPerSample == 32 && format.Encoding != WaveFormatEncoding.Pcm)
            return BitConverter.Int32BitsToSingle(System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(offset, 4)));

        // Integers are scaled by 2^(bits-1) to roughly -1..1; other depths give 0, which
        // ValidateCaptureFormat has already excluded.
        return format.BitsPerSample switch {
            16 => System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(data.AsSpan(offset, 2)) / 32768f,
            24 => ReadInt24(data, offset) / 8_388_608f,
            32 => System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(offset, 4)) / 2_147_483_648f,
            _ => 0f,
        };
    }

    private static int ReadInt24(byte[] data, int offset)
    {
        // Assembles three little-endian bytes; if bit 23 is set the value is sign-extended, so FF
        // FF FF becomes -1.
        int value = data[offset] | (data[offset + 1] << 8) | (data[offset + 2] << 16);
        return (value & 0x00800000) == 0 ? value : value | unchecked((int)0xFF000000);
    }

    private static void WriteStereoFloat(byte[] target, int offset, float left, float right)
    {
        // Output samples are clamped to -1..1, so gains above unity clip instead of overflowing
        // the float range.
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(target.AsSpan(offset, 4), BitConverter.SingleToInt32Bits(Math.Clamp(left, -1f, 1f)));
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(target.AsSpan(offset + 4, 4), BitConverter.SingleToInt32Bits(Math.Clamp(right, -1f, 1f)));
    }

    private void CorrectDrift(ActiveOutput left, ActiveOutput right)
    {
        var format = left.Buffer.WaveFormat;
        // Queue sizes are compared after subtracting each side's delay, so an intended delay
        // difference is not trimmed; with the delay in the provider both delay terms are zero.
        int differenceBytes = NormalizedQueueDifference(
            left.Buffer.BufferedBytes, left.Setting.DelayInProvider ? 0 : left.Setting.DelayMs,
            right.Buffer.BufferedBytes, right.Setting.DelayInProvider ? 0 : right.Setting.DelayMs,
            format.AverageBytesPerSecond);
        // Two milliseconds of audio; at 384000 bytes/s that is 768 bytes.
        int thresholdBytes = format.AverageBytesPerSecond * 2 / 1000;
        if (Math.Abs(differenceBytes) <= thresholdBytes) return;

        // The fuller queue loses one frame per callback, so a large gap closes gradually over many
        // callbacks.
        var leading = differenceBytes > 0 ? left.Buffer : right.Buffer;
        byte[] oneFrame = new byte[format.BlockAlign];
        leading.Read(oneFrame, 0, oneFrame.Length);
        corrections++;
    }

    internal static Func<long>? ClockForTest;
    /// <summary>
    /// ClockForTest, when set, replaces the Stopwatch tick count used by QueueHold timing.
    /// </summary>
    private static long Now() => ClockForTest?.Invoke() ?? Stopwatch.GetTimestamp();

    // Steers each output's averaged queue depth toward its settled target (plus the
    // current lift) by stretching or shrinking the incoming block a few frames at a time.
    private byte[] HoldQueue(ActiveOutput output, byte[] block)
    {
        var hold = output.Hold;
        int frameBytes = output.Buffer.WaveFormat.BlockAlign;
        // Time-weighted average depth since the last call, converted from bytes to frames.
        double depthFrames = hold.TakeAverage() / frameBytes;
        int blockFrames = block.Length / frameBytes;
        double sampleRate = output.Buffer.WaveFormat.SampleRate;
        // Despite the name this is frames per millisecond: 48 at 48 kHz. controlFrames is then the
        // block length in milliseconds, 10 for a 480-frame block.
        double maxFramesPer10Ms = sampleRate / HoldLiftCooldownMs;
        double controlFrames = blockFrames / maxFramesPer10Ms;
        // Seed the slow measurement (~0.5 s) from the first window so every output starts
        // from its true level, not from a filter still climbing out of zero.
        if (!hold.Settled)
        {
            // Depth is weighted by block duration, so after 500 ms the target is the mean depth
            // over that window; the block passes through unchanged while settling.
            hold.Sum += depthFrames * controlFrames;
            hold.SettledMs += controlFrames;
            if (hold.SettledMs >= HoldSettleMs)
            {
                hold.Target = hold.Smoothed = hold.Sum / hold.SettledMs;
                hold.Settled = true;
            }
            return block;
        }
        // Exponential smoothing with a weight of block ms over 500: 10 ms blocks give 0.02 per
        // callback.
        hold.Smoothed += (depthFrames - hold.Smoothed) * Math.Min(1.0, controlFrames / HoldSmoothingMs);
        // Error in frames: positive when the queue sits below target plus lift. At 48 kHz a 3 ms
        // lift adds 144 frames.
        double error = hold.Target + holdLiftMs * maxFramesPer10Ms - hold.Smoothed;
        // More than 1 ms off counts as ramping, which makes LiftOnUnderrun wait.
        hold.Ramping = Math.Abs(error) > maxFramesPer10Ms;
        // Per-block step cap: 4 times the block ms over 10, so 4 frames for a 10 ms block, never
        // below 1.
        int oneMillisecondFrames = Math.Max(1, (int)Math.Round(HoldMaxStepPer10Ms * controlFrames / 10));
        // Blocks too short to stretch safely, and errors within half a millisecond, leave the
        // block untouched.
        if (blockFrames <= 2 * oneMillisecondFrames || Math.Abs(error) <= 0.5 * maxFramesPer10Ms) return block;
        // One frame per half millisecond of error, clamped to the cap: an error of 60 frames at 48
        // kHz gives 2, so 480 frames become 482.
        int steps = Math.Sign(error) * Math.Clamp((int)(Math.Abs(error) / (0.5 * maxFramesPer10Ms)), 1, oneMillisecondFrames);
        // The step is credited to Smoothed at once, so the next callbacks do not correct the same
        // error again before the measurement catches up.
        hold.Smoothed += steps;
        corrections++;
        return Stretch(block, blockFrames, blockFrames + steps);
    }

    // Test-visible: every output of a stereo set must converge without underrun.
    internal int HoldLiftMsForTest { get { lock (gate) return holdLiftMs; } }

    // Bounded-latency lift: sizes the queue from the measured read demand plus a 1 ms
    // margin, capped at MaxHoldLiftMs, and raises it further after an underrun once the
    // cooldown has passed.
    private void LiftOnUnderrun(int blockBytes)
    {
        // Both values are updated on every call, even when the method returns early below.
        int shortfallBytes = 0, bytesPerMillisecond = 1;
        holdBlockBytes = Math.Max(holdBlockBytes, blockBytes);
        foreach (var output in outputs)
        {
            // Each output's shortfall is consumed here, keeping the worst; shortfalls seen while
            // any output is still settling are discarded.
            shortfallBytes = Math.Max(shortfallBytes, Interlocked.Exchange(ref output.Hold.ShortfallBytes, 0));
            // All outputs share one mix format, so the last output's byte rate serves for all of
            // them.
            bytesPerMillisecond = Math.Max(1, output.Buffer.WaveFormat.AverageBytesPerSecond / 1000);
        }
        if (outputs.Any(x => !x.Hold.Settled)) return;   // measurement must be trustworthy first
        int certification = 0;
        foreach (var output in outputs)
        {
            int frameBytes = output.Buffer.WaveFormat.BlockAlign;
            // The expected transient is half of the largest device read plus the largest capture
            // block. With both at 3840 bytes and 8-byte frames that is 480 frames; against a
            // 240-frame target at 48 kHz it gives ceil(5) + 1 = 6 ms.
            double transientFrames = (Volatile.Read(in output.Hold.MaxReadBytes) + holdBlockBytes) / 2.0 / frameBytes;
            double maxFramesPer10Ms = output.Buffer.WaveFormat.SampleRate / HoldLiftCooldownMs;
            // The expected transient (half the longest read plus block) is the set point.
            certification = Math.Max(certification,
                (int)Math.Ceiling((transientFrames - output.Hold.Target) / maxFramesPer10Ms) + HoldHeadroomMs);
        }
        // The lift only ever rises during a run, and never above 20 ms.
        if (certification > holdLiftMs)
            holdLiftMs = Math.Min(MaxHoldLiftMs, certification);
        if (outputs.Any(x => x.Hold.Ramping)) return;    // a bounded move is underway
        if (holdLiftCooldown > 0)
        {
            // The cooldown counts down by each block's duration in ms, so 10 ms blocks need 100
            // callbacks to clear it.
            holdLiftCooldown -= (double)blockBytes / Math.Max(1, outputs[0].Buffer.WaveFormat.AverageBytesPerSecond) * HoldLiftCooldownMs;
            return;
        }
        // An underrun raises the lift by the shortfall rounded up to whole milliseconds plus 1 ms;
        // 500 bytes at 384 bytes/ms adds 3 ms, then the cooldown restarts.
        if (shortfallBytes > 0 && holdLiftMs < MaxHoldLiftMs)
        {
            holdLiftMs = Math.Min(MaxHoldLiftMs, holdLiftMs + (shortfallBytes + bytesPerMillisecond - 1) / bytesPerMillisecond + HoldHeadroomMs);
            holdLiftCooldown = HoldLiftCooldownMs;
        }
    }

    // Linear resampling of one float-stereo block to another duration.
    internal static byte[] Stretch(byte[] block, int from, int to)
    {
        // Output length is the requested frame count times 8 bytes, float stereo only.
        var result = new byte[to * 2 * 4];
        // The ratio maps the first output frame to the first input frame and the last to the last,
        // so block edges join the neighbouring blocks without a gap.
        double ratio = (from - 1.0) / (to - 1.0);
        for (int i = 0; i < to; i++)
        {
            double position = i * ratio;
            // Indices are clamped so the final position interpolates against the last frame
            // instead of reading past the block.
            int p0 = Math.Min((int)position, from - 1), p1 = Math.Min(p0 + 1, from - 1);
            float blend = (float)(position - p0);
            for (int channel = 0; channel < 2; channel++)
            {
                float a = BitConverter.ToSingle(block, (p0 * 2 + channel) * 4);
                float b = BitConverter.ToSingle(block, (p1 * 2 + channel) * 4);
                System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(
                    result.AsSpan((i * 2 + channel) * 4, 4),
                    BitConverter.SingleToInt32Bits(a + (b - a) * blend));
            }
        }
        return result;
    }

    /// <summary>
    /// Left minus right in bytes, less the byte equivalent of their delay difference: left 4000
    /// bytes at 10 ms against right 3000 at 5 ms, at 384000 bytes/s, gives 1000 - 1920 = -920.
    /// </summary>
    internal static int NormalizedQueueDifference(int leftBytes, int leftDelayMs, int rightBytes, int rightDelayMs, int bytesPerSecond)
        => leftBytes - rightBytes - bytesPerSecond * (leftDelayMs - rightDelayMs) / 1000;

    private void PublishStatus()
    {
        var queues = outputs.Select(x => $"{x.Setting.Name} {x.Buffer.BufferedDuration.TotalMilliseconds:0} ms").ToList();
        // With no outputs no status is sent.
        if (queues.Count == 0) return;
        string trims = outputs.Count > 1 ? $" | sync trims {corrections}" : string.Empty;
        StatusChanged?.Invoke("Running — queue " + string.Join(" | ", queues) + trims);
    }

    // Measures queue depth and underrun shortfall as the device reads.
    private sealed class QueueHold : IWaveProvider
    {
        /// <summary>
        /// Counts depth in bytes and time in Stopwatch ticks, so the averaged depth comes out in
        /// bytes.
        /// </summary>
        private readonly BufferedWaveProvider buffer;
        private long last, windowStart;
        private double depth, integral;
        /// <summary>
        /// Settling state and the settled Target and Smoothed depths (in frames) belong to
        /// HoldQueue; this class only measures.
        /// </summary>
        public bool Settled;
        // Set by HoldQueue while a bounded transfer is underway; LiftOnUnderrun defers
        // while Ramping.
        public bool Ramping;
        public double Sum, SettledMs;
        public double Target, Smoothed;
        /// <summary>
        /// Worst underrun since LiftOnUnderrun last consumed it, updated by the device thread.
        /// </summary>
        public int ShortfallBytes;
        public int MaxReadBytes;     // Largest read request seen after the first.
        /// <summary>
        /// Counts reads so the first, possibly oversized, request is left out of MaxReadBytes.
        /// </summary>
        private int reads;

        /// <summary>
        /// The depth starts at the pre-queued silence and the first averaging window opens at
        /// construction.
        /// </summary>
        public QueueHold(BufferedWaveProvider buffer)
        { this.buffer = buffer; last = windowStart = AudioRouter.Now(); depth = buffer.BufferedBytes; }

        public WaveFormat WaveFormat => buffer.WaveFormat;

        public int Read(byte[] target, int offset, int count)
        {
            // Underrun shortfall, measured the moment it happens, so a shortfall that
            // resolves before the next poll is still counted.
            if (Interlocked.Increment(ref reads) > 1)
            {
                int peak;
                // Compare-exchange loop that raises MaxReadBytes only when this request is larger,
                // without a lock against the capture thread.
                do { peak = Volatile.Read(in MaxReadBytes); }
                while (count > peak && Interlocked.CompareExchange(ref MaxReadBytes, count, peak) != peak);
            }
            // How many bytes this read lacks; ReadFully pads them with silence, so only this
            // record shows the gap.
            int deficit = count - buffer.BufferedBytes;
            if (deficit > 0)
            {
                int worst;
                do { worst = Volatile.Read(in ShortfallBytes); }
                while (deficit > worst && Interlocked.CompareExchange(ref ShortfallBytes, deficit, worst) != worst);
            }
            int read = buffer.Read(target, offset, count);
            // Records the drained depth after the read; the capture thread calls Observe after
            // queueing, which is why the lock is needed.
            Observe();
            return read;
        }

        public void Observe()
        {
            lock (clock)
            {
                long now = AudioRouter.Now();
                // Adds the previous depth times the time it was held, then switches to the current
                // depth.
                integral += depth * (now - last);
                last = now;
                depth = buffer.BufferedBytes;
            }
        }

        public double TakeAverage()
        {
            lock (clock)
            {
                long now = AudioRouter.Now();
                integral += depth * (now - last);
                last = now;
                // Average over the window; if no time has passed the current depth is returned.
                // Each call starts a fresh window.
                double average = now > windowStart ? integral / (now - windowStart) : depth;
                integral = 0;
                windowStart = now;
                return average;
            }
        }
        private readonly object clock = new();
    }

    /// <summary>
    /// One running output chain: its setting, queue, player, delay provider and left and right gain
    /// ramps.
    /// </summary>
    private sealed record ActiveOutput(PhysicalOutputSetting Setting, BufferedWaveProvider Buffer,
        IWavePlayer Output, CalibratedDelayProvider Delay, GainRamp Left, GainRamp Right)
    {
        public required QueueHold Hold { get; init; }
        // Shaker safety stage; null when the output is not Shaker-treated.
        public ShakerStage? Shaker { get; init; }
    }

    private void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        // A stop requested by Stop, or one without an exception, is not reported.
        if (!stopping && e.Exception is not null) Failed?.Invoke(e.Exception);
    }

    /// <summary>A child endpoint stopping unexpectedly logs its cause and lets the other
    /// outputs keep playing; with only one output left, the session fails.</summary>
    public event Action<string, Exception>? OutputLost;

    private void OnPlaybackStopped(object? sender, StoppedEventArgs e)
    {
        // Normal stops and stops during Stop are ignored; only faults are handled here.
        if (stopping || e.Exception is null) return;
        ActiveOutput? lost;
        lock (gate)
        {
            // Only one of two or more outputs may be dropped: with a single output, any
            // stop ends the session.
            lost = outputs.FirstOrDefault(o => ReferenceEquals(o.Output, sender));
            // An unknown sender or a session with a single output turns the fault into Failed;
            // otherwise the output is removed so the capture loop stops feeding it.
            if (lost is null || outputs.Count < 2) lost = null;
            else outputs.Remove(lost);
        }
        if (lost is null) { Failed?.Invoke(e.Exception); return; }
        // Detach and dispose happen outside the lock, and any error from them is swallowed so the
        // remaining outputs keep running.
        try { lost.Output.PlaybackStopped -= OnPlaybackStopped; lost.Output.Dispose(); } catch { }
        RuntimeObservation.State("LiteOutputLost", new { id = lost.Setting.Id, cause = e.Exception.Message });
        OutputLost?.Invoke(lost.Setting.Name, e.Exception);
    }

    public void Stop()
    {
        IWaveIn? localCapture;
        ActiveOutput[] localOutputs;

        lock (gate)
        {
            // Under the lock: mark stopping, take the capture and outputs, and clear the live
            // state, so any callback that gets the lock afterwards returns at once.
            stopping = true;
            localCapture = capture;
            localOutputs = outputs.ToArray();
            capture = null;
            NativeProcessId = null;
            UsingSourceDelayTap = false;
            outputs.Clear();
            statusClock.Reset();
        }

        // Device stop and dispose calls run after the lock is released, so a capture or playback
        // handler waiting for gate is not left blocked behind them.
        try { localCapture?.StopRecording(); } catch { }
        sourceVolumeStop = true;
        // Waits up to one second for the follower thread to see the stop flag, then restores the
        // neutral source gain.
        sourceVolumeFollower?.Join(1000);
        sourceVolumeFollower = null;
        sourceVolumeGain = 1f;
        foreach (var output in localOutputs)
            try { output.Output.Stop(); } catch { }

        localCapture?.Dispose();
        foreach (var output in localOutputs)
            output.Output.Dispose();

        // Calling Stop when nothing runs still raises "Stopped", but skips the note and
        // CaptureChanged.
        if (localOutputs.Length > 0) FocusWatch.Note("routing stopped");
        StatusChanged?.Invoke("Stopped");
        if (localCapture is not null) CaptureChanged?.Invoke();
    }

    public void Dispose() => Stop();
}
