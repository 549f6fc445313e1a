/*
 * Plays one FMOD Studio event at a time for audition, either in its own FMOD system or in a
 * PreviewSession shared by several players, and can pass that event's mixed PCM to a callback.
 * Play first tears down any earlier audition. It then loads banks, or asks the shared session to,
 * creates and starts an event instance, and attaches a pass-through DSP tap to the instance's
 * channel group. The host calls Update repeatedly: it pumps FMOD, reattaches the tap if the group
 * changes and restarts looping events that stop. Stop releases the tap, the instance, the banks
 * this player loaded and, when it owns it, the FMOD system; Dispose only calls Stop.
 */
using FMOD;
using FMOD.Studio;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using DropFlip.Domain;

namespace DropFlip.Services;

public sealed class PreviewPlayer : IDisposable
{
    /// <summary>
    /// Pass-through DSP created on first need by EnsureTap and kept until Stop; tappedGroup is the
    /// channel group it is currently attached to.
    /// </summary>
    private DSP? tap;
    private ChannelGroup? tappedGroup;
    private FMOD.System? lowSystem;
    public delegate void AudioBlock(ReadOnlySpan<float> samples, int frames, int channels, int sampleRate);
    /// <summary>
    /// Maps each tap's native DSP handle to its player, so the static ReadPcm callback, which only
    /// receives the DSP state, can find the PcmAvailable handler and sample rate.
    /// </summary>
    private static readonly ConcurrentDictionary<IntPtr, PreviewPlayer> Taps = new();
    /// <summary>
    /// Held in a static field so the delegate handed to native FMOD stays reachable by the garbage
    /// collector while any tap uses it.
    /// </summary>
    private static readonly DSP_READCALLBACK ReadCallback = ReadPcm;
    /// <summary>
    /// Mixer rate read from FMOD after initialization, or copied from the shared session; ReadPcm
    /// passes it to PcmAvailable.
    /// </summary>
    private int sampleRate;
    public AudioBlock? PcmAvailable { get; set; }
    /// <summary>
    /// Only a value above zero has an effect: rpms inputs are then clamped to 0..ceiling before
    /// mapping. Null, zero or negative leaves them unchanged.
    /// </summary>
    public float? AuditionRpmCeiling { get; set; }
    private readonly bool noSound;
    private readonly PreviewSession? sharedSession;
    public int SampleRate => sampleRate;
    public bool ApplyProfileGain { get; set; } = true;
    /// <summary>
    /// headless is the same as noSound: silent NOSOUND output. requireOutput keeps the default
    /// output device even when one of those is set.
    /// </summary>
    public PreviewPlayer(bool noSound = false, PreviewSession? sharedSession = null, bool headless = false, bool requireOutput = false)
    {
        // requireOutput wins: with it set, the player keeps the default output even if noSound or
        // headless is true.
        this.noSound = (noSound || headless) && !requireOutput;
        this.sharedSession = sharedSession;
    }

    public bool IsPlaying { get; private set; }
    public string PlaybackState { get; private set; } = "STOPPED";
    private FMOD.Studio.System? studio;
    private EventInstance instance;
    private readonly List<Bank> banks = [];
    private Guid activeId;
    private DropFlip.Domain.SoundEvent? activeSound;
    public Guid ActiveId => activeId;

    public void Play(DropFlip.Domain.SoundEvent sound, IReadOnlyDictionary<string, float> values, IEnumerable<string>? dependencies = null)
    {
        // Stop runs first so a new audition never overlaps the last one, and so the previous
        // call's banks and FMOD system are released before new ones load.
        Stop();
        if (!sound.Resolved || sound.Id == Guid.Empty) throw new InvalidOperationException("This event was not resolved from the FMOD bank.");
        if (!File.Exists(sound.Bank)) throw new FileNotFoundException("The event bank is unavailable.", sound.Bank);
        // Any failure in this block runs Stop before rethrowing, so a failed Play leaves the
        // player idle with nothing held.
        try
        {
            if (sharedSession is null)
            {
                // Without a shared session, each Play builds a new Studio system with 32 virtual
                // channels and its own bank set, which Stop releases.
                Check(FMOD.Studio.System.create(out studio), "Create FMOD preview");
                Check(studio.getLowLevelSystem(out var lowSystem), "Access FMOD preview output");
                this.lowSystem = lowSystem;
                if (noSound) Check(lowSystem.setOutput(OUTPUTTYPE.NOSOUND), "Configure silent preview test");
                Check(studio.initialize(32, FMOD.Studio.INITFLAGS.NORMAL, FMOD.INITFLAGS.NORMAL, IntPtr.Zero), "Initialize FMOD preview");
                // Only the sample rate is kept; the speaker mode and raw speaker count are
                // discarded.
                Check(lowSystem.getSoftwareFormat(out sampleRate, out _, out _), "Read preview sample rate");
                Check(DistanceFilterStub.Register(lowSystem, out _), "Register preview compatibility DSP");
                // Taken as a full path so the strings-bank scan below can skip it by
                // case-insensitive comparison.
                var commonStrings = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "common.strings.bank"));
                LoadOptional(commonStrings);
                LoadOptional(Path.Combine(AppContext.BaseDirectory, "common.bank"));
                // Strings banks load before the event bank, in sorted order, so the load sequence
                // is the same on every run. The common strings bank, loaded above, is not loaded again.
                foreach (var strings in Directory.EnumerateFiles(Path.GetDirectoryName(sound.Bank)!, "*.strings.bank").Order().Where(p => !Path.GetFullPath(p).Equals(commonStrings, StringComparison.OrdinalIgnoreCase))) LoadOptional(strings);
                // The event bank is required: a failed load throws here, whereas LoadOptional
                // skips missing files.
                Check(studio.loadBankFile(Path.GetFullPath(sound.Bank), LOAD_BANK_FLAGS.NORMAL, out var masterBank), "Load event bank");
                banks.Add(masterBank);
                // Dependencies whose full path equals the event bank are skipped, and repeated
                // entries (ignoring case) are loaded once.
                foreach (var dependency in (dependencies ?? []).Where(p => !Path.GetFullPath(p).Equals(Path.GetFullPath(sound.Bank), StringComparison.OrdinalIgnoreCase)).Distinct(StringComparer.OrdinalIgnoreCase))
                    LoadOptional(dependency);
                // The event bank's sample data is loaded and flushed before the instance is
                // created, so the event can sound as soon as it starts.
                Check(masterBank.loadSampleData(), "Load event sample data");
                Check(studio.flushSampleLoading(), "Prepare event sample data");
            }
            else
            {
                // The shared session loads only what it lacks and keeps banks across Plays. This
                // player just borrows its systems and sample rate, so Stop does not release them.
                sharedSession.Prepare(sound, dependencies);
                studio = sharedSession.Studio;
                lowSystem = sharedSession.Low;
                sampleRate = sharedSession.SampleRate;
            }
            Check(studio.getEventByID(sound.Id, out var description), "Resolve preview event");
            Check(description.createInstance(out instance), "Create preview instance");
            // The emitter sits one unit ahead on z. The listener is at the origin facing the same
            // way, so spatialised events are heard from straight ahead at a fixed distance.
            var attributes = new ATTRIBUTES_3D { position = new VECTOR { z = 1 }, forward = new VECTOR { z = 1 }, up = new VECTOR { y = 1 } };
            var listener = attributes; listener.position = default;
            Check(studio.setListenerAttributes(0, listener), "Set audition listener");
            Check(instance.set3DAttributes(attributes), "Set audition emitter");
            // Volume is 0.25 times the profile's dB level as linear gain. For example, LevelDb -6
            // gives 10^(-0.3) ≈ 0.501, so 0.125; with ApplyProfileGain false it is 0.25.
            Check(instance.setVolume((float)(0.25 * (ApplyProfileGain ? Math.Pow(10, sound.LevelDb / 20) : 1))), "Set audition level");
            foreach (var p in sound.Parameters.Where(x => x.Type == "GAME_CONTROLLED"))
            {
                // Only game-controlled parameters are set. A missing value falls back to the
                // parameter's default, passes LimitAuditionInput and AudioMappings, then is
                // clamped to the parameter's own minimum and maximum.
                var input = values.GetValueOrDefault(p.Name, p.Default);
                Check(instance.setParameterValue(p.Name, Math.Clamp(AudioMappings.Map(sound, p.Name,LimitAuditionInput(p.Name,input)), p.Minimum, p.Maximum)), $"Set {p.Name}");
            }
            // With a PCM consumer, the instance starts paused until EnsureTap has attached the
            // tap, so the first audio blocks also reach PcmAvailable.
            if (PcmAvailable != null) Check(instance.setPaused(true), "Pause audition for tap setup");
            Check(instance.start(), "Start event preview");
            activeId = sound.Id;
            activeSound = sound;
            IsPlaying = true;
            Check(studio.update(), "Update event preview");
            EnsureTap();
            if (PcmAvailable != null)
            {
                Check(instance.setPaused(false), "Start tapped audition");
                Check(studio.update(), "Update tapped audition");
            }
        }
        catch { Stop(); throw; }
    }

    /// <summary>
    /// Returns false without touching FMOD when nothing is playing. Otherwise the value is limited
    /// and mapped as in Play, without the min/max clamp, and FMOD is updated so it applies at once.
    /// </summary>
    public bool SetParameter(string name, float value)
    {
        if (!IsPlaying || instance == null) return false;
        value = LimitAuditionInput(name, value);
        Check(instance.setParameterValue(name, activeSound is null ? value : AudioMappings.Map(activeSound, name, value)), $"Set {name}");
        studio?.update();
        return true;
    }
    public float? ParameterReadback(string name) => instance!=null && instance.getParameterValue(name,out var v)==RESULT.OK ? v : null;
    /// <summary>
    /// Non-finite input such as NaN or infinity throws. With a ceiling of 6000, rpms 7200 becomes
    /// 6000 and -50 becomes 0; other names pass through unchanged.
    /// </summary>
    private float LimitAuditionInput(string name,float value){ if(!float.IsFinite(value)) throw new ArgumentOutOfRangeException(nameof(value)); return name=="rpms" && AuditionRpmCeiling is >0 ? Math.Clamp(value,0,AuditionRpmCeiling.Value):value; }
    public void Update()
    {
        // Called repeatedly by the host; a failed FMOD update stops the audition.
        if (!IsPlaying || studio == null || instance == null) return;
        if (studio.update() != RESULT.OK) { Stop(); return; }
        EnsureTap();
        if (instance.getPlaybackState(out var state) == RESULT.OK)
        {
            PlaybackState = state.ToString();
            // A looping (non-one-shot) event that is stopping or stopped is restarted, at most
            // once per 250 ms of tick time. Within that window control falls through, and a
            // STOPPED state ends IsPlaying.
            if (activeSound is { OneShot: false } && (state == PLAYBACK_STATE.STOPPING || state == PLAYBACK_STATE.STOPPED))
            {
                if (Environment.TickCount64 - lastLoopRestart >= 250)
                {
                    lastLoopRestart = Environment.TickCount64;
                    Check(instance.start(), "Resume looping audition");
                    Check(studio.update(), "Update resumed audition");
                    EnsureTap();
                    return;
                }
            }
            if (state == PLAYBACK_STATE.STOPPED) IsPlaying = false;
        }
    }

    /// <summary>
    /// Tick count of the last loop restart; it starts at zero, so the first restart is not delayed.
    /// </summary>
    private long lastLoopRestart;

    public void Stop()
    {
        IsPlaying = false;
        activeId = Guid.Empty;
        activeSound = null;
        // The tap leaves the registry before it is detached and released, so a later ReadPcm
        // lookup for its handle finds nothing.
        if (tap != null) { Taps.TryRemove(tap.getRaw(), out _); tappedGroup?.removeDSP(tap); tap.release(); tap = null; tappedGroup = null; }
        if (instance != null) { instance.stop(STOP_MODE.IMMEDIATE); instance.release(); instance = null; }
        // Banks are unloaded in reverse of load order. With a shared session this list stays
        // empty, so its banks remain loaded.
        foreach (var bank in banks.AsEnumerable().Reverse()) bank.unload();
        banks.Clear();
        if (sharedSession is null) studio?.release();
        studio = null;
        lowSystem = null;
        PlaybackState = "STOPPED";
    }
    /// <summary>
    /// Runs after each start and update because the instance's channel group may not exist yet or
    /// may change. It does nothing without a PcmAvailable handler.
    /// </summary>
    private void EnsureTap()
    {
        if (PcmAvailable is null || instance is null || lowSystem is null) return;
        if (instance.getChannelGroup(out var group) != RESULT.OK) return;
        // Created once per player; the 32-char name array holds the label and the rest stays zero.
        if (tap == null)
        {
            var name = new char[32];
            "Spatial offline audition".CopyTo(0, name, 0, 24);
            var description = new DSP_DESCRIPTION { pluginsdkversion = 104, name = name, version = 1, numinputbuffers = 1, numoutputbuffers = 1, read = ReadCallback };
            Check(lowSystem.createDSP(ref description, out tap), "Create audition audio tap");
            Taps[tap.getRaw()] = this;
        }
        // If the tap is already in this group's DSP list, only tappedGroup is refreshed. Otherwise
        // it moves from the previous group to the tail of this one.
        if (group.getNumDSPs(out int count) == RESULT.OK)
            for (int i = 0; i < count; i++)
                if (group.getDSP(i, out var existing) == RESULT.OK && existing.getRaw() == tap.getRaw())
                {
                    tappedGroup = group;
                    return;
                }
        tappedGroup?.removeDSP(tap);
        Check(group.addDSP(CHANNELCONTROL_DSP_INDEX.TAIL, tap), "Attach audition audio tap");
        tappedGroup = group;
    }
    private static RESULT ReadPcm(ref DSP_STATE state, IntPtr input, IntPtr output, uint length, int channels, ref int outputChannels)
    {
        outputChannels = channels;
        // Audio passes through unchanged. For example, 512 frames of stereo copies 512 * 2 * 4 =
        // 4096 bytes.
        long bytes = (long)length * channels * sizeof(float);
        unsafe { Buffer.MemoryCopy((void*)input, (void*)output, bytes, bytes); }
        // The handler sees the same input block. An exception from it is swallowed and recorded in
        // PlaybackState, so the callback still returns OK to FMOD.
        if (channels > 0 && Taps.TryGetValue(state.instance, out var player))
            try { unsafe { player.PcmAvailable?.Invoke(new ReadOnlySpan<float>((void*)input, checked((int)length * channels)), checked((int)length), channels, player.sampleRate); } }
            catch { player.PlaybackState = "AUDITION_PROCESSING_FAILED"; }
        return RESULT.OK;
    }
    /// <summary>
    /// Missing files are skipped silently, but an existing bank that fails to load throws. Loaded
    /// banks are tracked so Stop can unload them.
    /// </summary>
    private void LoadOptional(string path) { if (!File.Exists(path) || studio == null) return; Check(studio.loadBankFile(path, LOAD_BANK_FLAGS.NORMAL, out var bank), $"Load {Path.GetFileName(path)}"); banks.Add(bank); Check(bank.loadSampleData(), $"Load samples {Path.GetFileName(path)}"); }
    private static void Check(RESULT result, string action) { if (result != RESULT.OK) throw new InvalidOperationException($"{action} failed ({result})."); }
    public void Dispose() => Stop();
}

/// <summary>
/// Holds one FMOD Studio system with 128 virtual channels, silent output by default, for several
/// PreviewPlayer instances; banks loaded through it stay loaded until Dispose.
/// </summary>
public sealed class PreviewSession : IDisposable
{
    internal FMOD.Studio.System Studio { get; }
    internal FMOD.System Low { get; }
    internal int SampleRate { get; }
    /// <summary>
    /// Keyed by full path ignoring case, so each bank file loads once for the session's lifetime.
    /// </summary>
    private readonly Dictionary<string, Bank> banks = new(StringComparer.OrdinalIgnoreCase);
    private bool disposed;
    public PreviewSession(bool noSound = true)
    {
        Check(FMOD.Studio.System.create(out var studio), "Create group FMOD preview");
        Studio = studio;
        // If any setup step fails, the Studio system is released before the exception propagates.
        try
        {
            Check(studio.getLowLevelSystem(out var low), "Access group preview output");
            Low = low;
            if (noSound) Check(low.setOutput(OUTPUTTYPE.NOSOUND), "Configure group preview");
            Check(studio.initialize(128, FMOD.Studio.INITFLAGS.NORMAL, FMOD.INITFLAGS.NORMAL, IntPtr.Zero), "Initialize group preview");
            Check(low.getSoftwareFormat(out var rate, out _, out _), "Read group sample rate");
            SampleRate = rate;
            Check(DistanceFilterStub.Register(low, out _), "Register group compatibility DSP");
        }
        catch { studio.release(); throw; }
    }
    /// <summary>
    /// Follows the standalone Play load order: common strings, common bank, the event folder's
    /// strings banks sorted, the event bank, then dependencies. Only the event bank must exist.
    /// </summary>
    internal void Prepare(DropFlip.Domain.SoundEvent sound, IEnumerable<string>? dependencies)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        Load(Path.Combine(AppContext.BaseDirectory, "common.strings.bank"), false);
        Load(Path.Combine(AppContext.BaseDirectory, "common.bank"), false);
        foreach (var strings in Directory.EnumerateFiles(Path.GetDirectoryName(sound.Bank)!, "*.strings.bank").Order()) Load(strings, false);
        Load(sound.Bank, true);
        foreach (var dependency in dependencies ?? []) Load(dependency, false);
        Check(Studio.flushSampleLoading(), "Prepare group sample data");
    }
    private void Load(string path, bool required)
    {
        path = Path.GetFullPath(path); if (banks.ContainsKey(path)) return;
        if (!File.Exists(path)) { if (required) throw new FileNotFoundException("Event bank unavailable.", path); return; }
        Check(Studio.loadBankFile(path, LOAD_BANK_FLAGS.NORMAL, out var bank), $"Load group bank {Path.GetFileName(path)}");
        banks.Add(path, bank);
        Check(bank.loadSampleData(), "Load group sample data");
    }
    private static void Check(RESULT result, string action) { if (result != RESULT.OK) throw new InvalidOperationException($"{action} failed ({result})."); }
    /// <summary>
    /// Repeated calls do nothing. Banks are unloaded, then the system is released, and afterwards
    /// Prepare throws ObjectDisposedException.
    /// </summary>
    public void Dispose() { if (disposed) return; disposed = true; foreach (var bank in banks.Values.Reverse()) bank.unload(); banks.Clear(); Studio.release(); }
}
