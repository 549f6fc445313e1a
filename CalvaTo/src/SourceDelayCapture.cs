using System;

namespace CalvaTo;

/// <summary>
/// The three-way choice and its captions. The primary — Tap — is the one that holds
/// back the Source and nothing else; the two Endpoint causes name their OWN reason.
/// </summary>
internal static class SourceDelayCapture
{
    internal const string TapText = "Source Delay on — only the Source is held back; the extra speakers play everything on time";
    internal const string NeedsUpdateText = "Source Delay: the patch needs updating, so the extra speakers are late with the TV";
    internal const string StoppedText = "Source Delay: the patch is not running, so the extra speakers are late with the TV";

    /// <summary>
    /// Settle time before a mid-round front-end flip restarts the capture, counted from the
    /// observation that first saw the new capture. Inside it the running capture stays put.
    /// </summary>
    internal const int DebounceMs = 1500;

    /// <summary>How often the mid-round front-end re-reads the patch and the tap.</summary>
    internal const int PollMs = 1000;

    /// <summary>
    /// A tap rendezvous that FAILED for a standing cause — ONE honest sentence, and a
    /// rendezvous tried again after a pause.
    /// </summary>
    internal const string TapFailedText =
        "Source Delay: the extra speakers could not read the patch, so they are late with the TV";

    /// <summary>The pause after a standing tap failure before another rendezvous — no busy loop.</summary>
    internal const int TapRetryMs = 30000;

    /// <summary>
    /// Pure: the start-time decision. The note is the caption's reason, or "" when Source
    /// Delay is off for this round.
    /// </summary>
    internal static SourceDelaySelection Select(bool patchOnSourceDevice, int delayMs,
        bool mutedSourceOn, SourceDelayTapState tap, int tapRate = 0, int tapChannels = 0)
    {
        // Any one of these turns Source Delay off for the round: plain endpoint capture, an empty
        // note (no caption) and no tap format.
        if (mutedSourceOn || !patchOnSourceDevice || delayMs <= 0)
            return new(SourceDelayCaptureKind.Endpoint, "", 0, 0);
        // Only a live tap holds back the Source alone and passes its rate and channels on. Stopped
        // gets its own caption; Missing and every other state read as a patch that needs updating.
        return tap switch
        {
            SourceDelayTapState.Alive => new(SourceDelayCaptureKind.Tap, TapText, tapRate, tapChannels),
            SourceDelayTapState.Stopped => new(SourceDelayCaptureKind.Endpoint, StoppedText, 0, 0),
            _ => new(SourceDelayCaptureKind.Endpoint, NeedsUpdateText, 0, 0),
        };
    }

    private static (bool on, int ms) LivePatch(string id)
    {
        var on = SourceDelayPatch.IsOnDevice(id);
        // The delay is read only when the mapping matches, so an off patch always reports 0 ms.
        return (on, on ? SourceDelayPatch.DelayMs : 0);
    }

    private static (SourceDelayTapState state, int rate, int channels) LiveTap()
    {
        // TryOpen may give null; the header is then null, Classify gets null and rate and channels
        // come back 0.
        using var tap = SourceDelayTap.TryOpen();
        var h = tap?.ReadHeader();
        return (SourceDelayTap.Classify(h, SourceDelayTap.Now()), h?.SampleRate ?? 0, h?.Channels ?? 0);
    }

    internal static SourceDelaySelection Current(string sourceDeviceId, bool mutedSourceOn)
    {
        // Muted decides everything, so neither the registry nor the tap is touched.
        if (mutedSourceOn) return Select(false, 0, true, SourceDelayTapState.Missing);
        var (on, ms) = ReadPatch(sourceDeviceId);
        // The tap is probed only when the patch would delay; Select returns before it looks at the
        // Missing passed here.
        if (!on || ms <= 0) return Select(on, ms, false, SourceDelayTapState.Missing);
        var (state, rate, channels) = ReadTap();
        return Select(on, ms, false, state, rate, channels);
    }

    /// <summary>Restore the live readers (tests swap the seams and always restore here).</summary>
    internal static void ResetSeams()
    {
        ReadPatch = LivePatch;
        ReadTap = LiveTap;
    }

    /// <summary>The patch read as (on the Source's device, delay ms) — a seam so the start-time
    /// decision tests without the real patch.</summary>
    internal static Func<string, (bool on, int ms)> ReadPatch = LivePatch;

    /// <summary>The live tap read as (state, rate, channels) — one probe per call, a seam for
    /// the same reason.</summary>
    internal static Func<(SourceDelayTapState state, int rate, int channels)> ReadTap = LiveTap;
}

/// <summary>
/// The debounce + settle gate for the mid-round front-end (pure, tested apart from the
/// watcher thread): a changed, sustained mapping reports a restart; a bounce back to the
/// running capture inside the window cancels everything without a dropout.
/// </summary>
internal sealed class SourceDelayChangeWatch
{
    private readonly long debounceMs;
    private SourceDelaySelection? applied;
    private SourceDelaySelection? pending;
    private long pendingSince;

    internal SourceDelayChangeWatch(long debounceMs = SourceDelayCapture.DebounceMs) => this.debounceMs = debounceMs;

    internal SourceDelaySelection? Applied => applied;

    internal void Apply(SourceDelaySelection s) { applied = s; pending = null; }

    /// <summary>Forget both — the round's bridge stopped under us (its own producer ended).</summary>
    internal void Reset() { applied = pending = null; }

    /// <summary>
    /// True once the observed mapping has differed from the applied one, unchanged, for
    /// the debounce window.
    /// </summary>
    internal bool Observe(SourceDelaySelection now, long nowMs)
    {
        // Before the first Apply, or after Reset, nothing ever asks for a restart.
        if (applied is not { } a) return false;
        // Clearing pending here means a later flip starts its window from zero again.
        if (now.SameCapture(a)) { pending = null; return false; }           // settled back
        // A mapping that differs from the pending one restarts the clock. With 1500 ms, a flip
        // seen at 10000 and still seen at 11000 gives false, and at 11500 gives true.
        if (pending is not { } p || !now.SameCapture(p))
        { pending = now; pendingSince = nowMs; return false; }              // a new flip
        // Stays true on every later poll until Apply clears pending.
        return nowMs - pendingSince >= debounceMs;
    }
}
