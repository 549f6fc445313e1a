namespace CalvaTo;

/// <summary>
/// V7.5 system master. The source card's knob follows the source's own
/// Windows volume in both directions: 71% in the flyout is knob 71,
/// moving the knob sets the flyout to 71, and the tick keeps the knob
/// honest when Windows moves on its own. The router master gain and
/// the extra-speaker tone gain are derived from the endpoint's dB, so
/// Windows' volume is applied once, never stacked on top of a knob gain.
///
/// NEVER-THROW: every Windows read and every gain push is inside
/// try/catch. A dead endpoint (device gone, mode change, exclusive-mode
/// client grabbing the volume) must not throw into the audio thread or
/// the UI. On failure the last good gains are kept and the tick retries
/// the open with a capped backoff (CoreAudio must NOT be restarted).
/// </summary>
sealed class V7SystemMaster : IDisposable
{
    readonly System.Windows.Forms.TrackBar knob;
    readonly Action<float?> setRouterMaster;   // null = none / V6 percent law
    readonly Action gainsChanged;
    IEndpointVolume? endpoint;        // null = V6 percent law, knob volume
    bool syncing;                     // our own knob write, not a user move
    long lastOwnSet;                  // ticks of our last endpoint.Scalar write

    // Last applied (Db, Mute, HardwareVolume) of the source.
    (float Db, bool Mute, bool Hw)? lastState;
    Func<IEndpointVolume?>? reopen;   // how to reopen the source after it died
    bool dead;                        // endpoint observation died this bind
    bool knobDirty;                   // the knob moved while the link was down
    long nextRetry;                   // Environment.TickCount64 backoff
    int retries;
    readonly System.Windows.Forms.Timer poll = new() { Interval = 100 };
    internal Action? Reconnected;     // raised after the source came back
    internal Action<string>? Log;
    internal Func<bool>? CaptureBeforeVolume;
    internal Func<NAudio.CoreAudioApi.MMDevice, IEndpointVolume> Open = d => new WindowsEndpointVolume(d);

    internal bool Bound => endpoint is not null;
    internal int Reconnects { get; private set; }
    internal bool LinkDead => dead;

    float lastRouted;                 // last good results: a dead link
    float lastLoopback;               // must never throw or go silent here
    bool pending;                     // retry opening the source after start

    internal V7SystemMaster(System.Windows.Forms.TrackBar knob,
                            Action<float?> setRouterMaster,
                            Action gainsChanged)
    {
        this.knob = knob;
        this.setRouterMaster = setRouterMaster;
        this.gainsChanged = gainsChanged;
        knob.ValueChanged += (_, _) => KnobMoved();
        poll.Tick += (_, _) => Follow();
    }

    /// <summary>CalvaTo's own extra-speaker tone: the source's Windows
    /// volume in dB as linear gain (V6 played the knob percent here).
    /// Our own solo mute does not silence it.</summary>
    internal float RoutedGain
    {
        get
        {
            // When unbound, both gains follow the knob percent linearly: knob 50 gives 0.5.
            if (endpoint is null)
                return knob.Value / 100f;        // V6 law, no source wired
            if (dead)
                return lastRouted;                // never throw on the audio thread
            // A mute the user set silences the tone, but our own solo mute does not. The dB value
            // becomes a linear gain: -6 dB gives 10^(-0.3), about 0.50.
            try { lastRouted = endpoint.Mute && !OwnsCurrent ? 0f : (float)Math.Pow(10.0, endpoint.Db / 20f); }
            catch (Exception ex) { MarkDead(ex); }
            return lastRouted;
        }
    }

    /// <summary>Gain on the loopback copy (and monitor): on a device
    /// without a hardware volume control the copy already carries
    /// Windows' volume, so it stays 1; on a real hardware volume
    /// control the copy is taken at full level and CalvaTo applies
    /// the dB itself. Our own solo mute does not silence it.</summary>
    internal float LoopbackGain
    {
        get
        {
            if (endpoint is null)
                return knob.Value / 100f;        // V6 law, no source wired
            if (dead)
                return lastLoopback;
            try
            {
                // Software volume gives 1, because the copy is already attenuated. Hardware volume
                // gives the dB value as a linear gain. Either way, Windows' volume is applied only
                // once.
                lastLoopback = endpoint.Mute && !OwnsCurrent
                    ? 0f
                    : endpoint.HardwareVolume
                        ? (float)Math.Pow(10.0, endpoint.Db / 20f)
                        : 1f;
            }
            catch (Exception ex) { MarkDead(ex); }
            return lastLoopback;
        }
    }

    /// <summary>
    /// Take over from the source card: wire the source device's REAL
    /// endpoint volume (or nothing, for V6 laptops and USB speakers).
    /// Called on start and on every source pick.
    /// </summary>
    internal void Bind(NAudio.CoreAudioApi.MMDevice? source)
    {
        if (source is null) { Bind(null, null); return; }
        string id = source.ID;
        Bind(SafeOpen(source), () => ReopenById(id), id);
    }

    IEndpointVolume? SafeOpen(NAudio.CoreAudioApi.MMDevice d)
    {
        try { return Open(d); }
        catch { return null; }
    }

    IEndpointVolume? ReopenById(string id)
    {
        try
        {
            using var enumerator = new NAudio.CoreAudioApi.MMDeviceEnumerator();
            var d = enumerator.GetDevice(id);
            return d.State == NAudio.CoreAudioApi.DeviceState.Active ? Open(d) : null;
        }
        catch { return null; }
    }

    internal void Bind(IEndpointVolume? volume)
        => Bind(volume, null, volume);

    internal void Bind(IEndpointVolume? volume, Func<IEndpointVolume?>? reopen)
    {
        Bind(volume, reopen, volume);
    }

    internal void Bind(IEndpointVolume? volume, Func<IEndpointVolume?>? reopen, object? key)
    {
        endpoint?.Dispose();
        endpoint = volume;
        this.reopen = reopen;
        currentKey = key;
        dead = false;
        // This runs after currentKey has been replaced. A hold on the previous source therefore no
        // longer counts as current and is released through its captured handle. If solo is still
        // wanted, the new endpoint is muted.
        SyncSolo();
        dead = false;
        knobDirty = false;
        retries = 0;
        nextRetry = 0;
        lastState = null;

        // These are zeroed so that a new source that is dead at bind reports silence rather than
        // the previous source's gains. Apply below refills them if the new source answers.
        lastRouted = lastLoopback = 0f;
        // A retry is only pending when there is a way to reopen. Binding null with no reopen just
        // stops the tick.
        pending = endpoint is null && reopen is not null;
        if (endpoint is null)
        {
            // Passing null clears the router override, so the router goes back to the knob
            // percent.
            setRouterMaster.Invoke(null);     // V6 percent law: router keeps knob
            gainsChanged.Invoke();
            if (pending)
            {
                Log?.Invoke("master: the source's volume did not open; retrying");
                poll.Start();
            }
            else poll.Stop();
            return;
        }

        // On bind, Windows wins. The knob takes the endpoint's percent, and nothing is written
        // back, because the syncing flag suppresses KnobMoved.
        try { SyncKnobFromWindows(force: true); }
        catch (Exception ex) { MarkDead(ex); }
        Apply();
        poll.Start();
    }

    // ---------------------------------------------------------------------
    // Never-throw: the link died. Keep the last good state and retry the
    // open from the tick with bounded backoff (the USB device comes back;
    // CoreAudio is never restarted).
    // ---------------------------------------------------------------------

    void MarkDead(Exception ex)
    {
        // Once the link is down, later failures neither reset the backoff nor log again.
        if (dead || endpoint is null) return;    // already down: don't spam
        dead = true;
        retries = 0;
        // First retry on the next tick (100 ms), then backoff: the device
        // is designed to come back; the moment it does, this rebinds.
        nextRetry = Environment.TickCount64;
        Log?.Invoke($"master: lost the source's volume ({ex.GetType().Name} 0x{ex.HResult:X8}); reconnecting");
    }

    void TryReconnect()
    {
        long now = Environment.TickCount64;
        if (now < nextRetry) return;
        var fresh = reopen?.Invoke();
        if (fresh is null)
        {
            // Device busy/gone: capped exponential backoff, and nothing
            // else (CoreAudio is never restarted from here).
            retries++;
            // The shift is capped at 5 so it cannot grow without bound. Retries 1 to 4 wait 400,
            // 800, 1600 and 3200 ms; from retry 5 on, 6400 is capped to 5000 ms.
            nextRetry = now + Math.Min(200L << Math.Min(retries, 5), 5000);
            return;
        }
        endpoint?.Dispose();
        endpoint = fresh;
        dead = false;
        pending = false;
        retries = 0;
        lastState = null;
        try
        {
            // A knob move made while the link was down wins and is pushed to Windows. Otherwise
            // Windows' current volume wins. Recording lastOwnSet keeps the tick from reading back
            // the old value.
            if (knobDirty) { endpoint.Scalar = knob.Value / 100f; lastOwnSet = now; }
            else SyncKnobFromWindows(force: true);
            knobDirty = false;
        }
        catch (Exception ex) { MarkDead(ex); return; }
        Reconnects++;
        Log?.Invoke("master: reconnected to the source's volume");
        Apply();
        SyncSolo();
        Reconnected?.Invoke();
    }

    void KnobMoved()
    {
        if (syncing || endpoint is null) return;
        // The move is remembered so the reconnect pushes it instead of reading Windows' value over
        // it.
        if (dead) { knobDirty = true; return; }   // retry on the tick picks it up
        try
        {
            endpoint.Scalar = knob.Value / 100f;
            lastOwnSet = Environment.TickCount64;
        }
        catch (Exception ex) { knobDirty = true; MarkDead(ex); return; }
        Apply();
    }

    void Follow()
    {
        // Finish a cross-device split whenever the link is back — even
        // mid-reconnect (Codex R1: a source swap must not leave it).
        if (SoloCleanupPending && Environment.TickCount64 >= nextSoloRetry)
        {
            nextSoloRetry = Environment.TickCount64 + 1000;
            SyncSolo();
        }

        if (endpoint is null)
        {
            // Source didn't open at start (device busy, not enumerated late):
            // retry until it does.
            if (pending && reopen is not null) TryReconnect();
            return;
        }
        if (dead)
        {
            if (reopen is not null) TryReconnect();
            return;
        }
        try
        {
            // Don't race our own knob write: right after it, let the
            // device settle first.
            if (Environment.TickCount64 - lastOwnSet > 400)
                SyncKnobFromWindows(force: false);

            var now = (endpoint.Db, endpoint.Mute, endpoint.HardwareVolume);
            // Gains are re-applied only when dB, mute or hardware support changed since the last
            // Apply.
            if (lastState != now)                 // tuple inequality is fine: three scalars, no alloc
            {
                Apply();
            }
        }
        catch (Exception ex) { MarkDead(ex); }
    }

    void SyncKnobFromWindows(bool force)
    {
        if (endpoint is null) return;
        // The knob follows the source's Windows percent.
        int want = (int)Math.Round(endpoint.Scalar * 100f);
        // Assigning a TrackBar.Value outside Minimum..Maximum throws, so the value is clamped
        // first.
        want = Math.Clamp(want, knob.Minimum, knob.Maximum);
        if (!force && want == knob.Value) return;
        if (want == knob.Value) return;
        // The flag makes KnobMoved ignore this change, so the value read from Windows is never
        // written back to it.
        syncing = true;
        try { knob.Value = want; }
        finally { syncing = false; }
    }

    void Apply()
    {
        if (endpoint is null) return;
        if (!dead)
        {
            // State is captured before the gains are read, so Follow compares against what was
            // actually applied.
            try { lastState = (endpoint.Db, endpoint.Mute, endpoint.HardwareVolume); }
            catch (Exception ex) { MarkDead(ex); }
        }
        // Only one of the two gains is pushed below. Reading this one too keeps lastRouted
        // current, so a later failure still tones at this source's level.
        _ = RoutedGain;      // refresh so the last good value is current

        // Exactly one application of Windows' volume: a capture taken
        // before the endpoint volume gets the full routed gain, otherwise
        // only what the loopback copy still lacks.
        setRouterMaster((CaptureBeforeVolume?.Invoke() ?? false) ? RoutedGain : LoopbackGain);
        gainsChanged();
    }

    /// <summary>Re-evaluate the gains (device kind or player/default
    /// change).</summary>
    internal void Reapply()
    {
        // Unbound, the router already uses the knob percent and there is no override to push.
        if (endpoint is not null) Apply();
    }

    // ---------------------------------------------------------------------
    // Own solo mute (V7.5 R3). While solo is armed CalvaTo mutes the
    // source endpoint it is using, with the handle captured at arm time,
    // so the mute can still be released after a reconnect (a fresh
    // wrapper) or a source move.
    // ---------------------------------------------------------------------
    object? currentKey;        // current source's stable key (device ID)
    object? ownedKey;          // whose Mute is held NOW (may lag during a move)
    ISoloMutable? ownedHandle; // != null ⇔ Mute is held
    Func<IEndpointVolume?>? ownedReopen;
    bool soloWant;             // arm-time intent survives any reconnect
    long nextSoloRetry;        // cross-device unmute backoff (~1 s)

    internal bool SoloMuted => ownedHandle is not null;
    /// <summary>True while we hold Mute on the current source.</summary>
    bool OwnsCurrent => ownedHandle is not null && Equals(ownedKey, currentKey);
    /// <summary>
    /// Cleanup is pending when we hold a mute that is either no longer wanted or on a source other
    /// than the current one.
    /// </summary>
    bool SoloCleanupPending => ownedHandle is not null && (!soloWant || !OwnsCurrent);

    /// <summary>Mute <i>exactly the endpoint CalvaTo is using</i> (always),
    /// NEVER any other device.</summary>
    internal void SoloMuteSource(bool on)
    {
        soloWant = on;
        SyncSolo();
    }

    /// <summary>Called from the tick while a device is soloed: keep the
    /// owned endpoint muted if the wrapper was handed back silently.</summary>
    internal void RetrySoloMute()
    {
        SyncSolo();
    }

    void SyncSolo()
    {
        // 1) Release a hold on a device we no longer use (or never wanted).
        if (SoloCleanupPending)
        {
            // For the current source, the live wrapper is used, because the captured handle may
            // belong to a wrapper replaced by a reconnect. Otherwise the captured handle of the
            // old source is used.
            var ep = OwnsCurrent ? endpoint as ISoloMutable : null;
            ep ??= ownedHandle;                            // move: old handle
            bool done = false;
            try { ep!.SetMuteForSolo(false); done = true; }
            catch (Exception ex)
            {
                // Codex R1: if the old device is still alive but our
                // captured handle is not, retry through its own reopen
                // delegate.
                try
                {
                    // Only a hold on another source is retried this way, through the reopen
                    // captured when the mute was taken.
                    if (!OwnsCurrent && ownedReopen?.Invoke() is ISoloMutable revived)
                    {
                        revived.SetMuteForSolo(false);
                        done = true;
                    }
                }
                catch { }
                if (!done) Log?.Invoke($"solo: unmute failed ({ex.GetType().Name}); trying again");
            }
            // Ownership is cleared only after an unmute succeeds. Until then, cleanup stays
            // pending and Follow retries.
            if (done)
            {
                ownedHandle = null;
                ownedKey = null;
                ownedReopen = null;
                Log?.Invoke("solo: TV unmuted");
            }
        }
        // 2) Hold the current endpoint while wanted.
        if (soloWant && ownedHandle is null && !dead)
        {
            if (endpoint is ISoloMutable ep)
            {
                try
                {
                    // A mute the user already set is never taken over, so a later release cannot
                    // unmute it.
                    if (!endpoint.Mute)            // don't take over the user's own mute
                    {
                        ep.SetMuteForSolo(true);
                        ownedHandle = ep;
                        ownedKey = currentKey;
                        ownedReopen = reopen;      // the ORIGIN endpoint's reopen, not any future source's
                        Log?.Invoke($"solo: TV muted while a speaker is soloed");
                    }
                }
                catch (Exception ex) { MarkDead(ex); }
            }
        }
        // Gains depend on OwnsCurrent, which may have just changed.
        if (endpoint is not null) Apply();
    }

    public void Dispose()
    {
        // The release comes first, because it may go through the endpoint that is disposed below.
        SoloMuteSource(false);      // a closing app must not leave Windows muted,
        poll.Stop();              // nor hold a dead endpoint (Codex R1)
        poll.Dispose();
        endpoint?.Dispose();
        endpoint = null;
    }
}
