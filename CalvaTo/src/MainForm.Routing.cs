/*
 * Runs the Lite session, which sends one source endpoint's audio to the extra output endpoints
 * through `router`, and keeps it in step with Spatial mode and the native `acs` process.
 * `StartRouting` builds its targets with `RoutingTargets` and picks either a source-delay tap or a
 * plain endpoint start, falling back to the plain start with a growing retry backoff.
 * `SourceDelayTick` restarts the session when `sourceDelayWatch` reports a capture change.
 * `UpdateSpatialOwnership` reconciles the router with `spatialControl.IsActive` and the integrated
 * flags, then refreshes the controls through `SetRunning`. The shared flags `wiredRequested`,
 * `calibrationRouting`, `integratedNativeRequested`, `integratedCapture` and `integratedNativePid`
 * are set and cleared across these methods, so each start and stop path has to reset the ones it
 * owns.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using CalvaTo.Spatial;
using NAudio.CoreAudioApi;

namespace CalvaTo;

internal sealed partial class MainForm : Form {
    /// <summary>
    /// Shared palette, also read by the nested `EyebrowLabel` and `BrandComboBox` through
    /// `MainForm.TextMuted`, `Field` and `Accent`.
    /// </summary>
    static readonly Color Back = Color.FromArgb(10, 10, 10), Panel = Color.FromArgb(20, 20, 20), Field = Color.FromArgb(28, 28, 28),
        Border = Color.FromArgb(46, 46, 46), TextMain = Color.FromArgb(242, 242, 240), TextMuted = Color.FromArgb(150, 146, 138),
        BrandYellow = Color.FromArgb(245, 196, 0), BrandYellowHover = Color.FromArgb(255, 212, 38), StateGo = Color.FromArgb(61, 190, 107), StateStop = Color.FromArgb(229, 72, 77);
    // Rebindable for tests: switching Accent between the two CalvaTo designs
    // must recolor every accent pixel, which only works if this is not a constant.
    static Color Accent = Color.FromArgb(137, 204, 29), AccentHover = Color.FromArgb(158, 226, 43);
    static readonly string[] DefaultRoleNames = ["Front Stereo", "Rear Left", "Rear Right", "Lower", "Fifth Output"];
    /// <summary>
    /// Chosen once when the type initializes: Inter if it is installed, otherwise Segoe UI. A font
    /// installed later is only picked up after the app restarts.
    /// </summary>
    static readonly string UiFamily = FontFamily.Families.Any(f => f.Name == "Inter") ? "Inter" : "Segoe UI";

    // ─── Lite session ───
    void StartRouting() {
        // If Spatial fails to stop, `ShowFailure` resets the Lite state and the early return keeps
        // Lite from starting on outputs Spatial may still hold.
        try {
            // Both modes use the same split outputs. Starting Lite takes them
            // over from Spatial instead of refusing the user.
            if (spatialMixer?.RuntimeRequested == true) spatialMixer.StopForWiredStereo();
        } catch (Exception exception) {
            ShowFailure(exception);
            return;
        }
        // This refreshes `spatialAudioActive`; if Spatial still reports itself active after the
        // stop request, Lite does not start.
        UpdateSpatialOwnership();
        if (spatialAudioActive) return;
        if (sourceBox.SelectedItem is not AudioEndpoint source) return;
        // Clearing this makes the `SetRunning(router.IsRunning && !calibrationRouting)` call in
        // `UpdateSpatialOwnership` report the session as running rather than as calibration.
        calibrationRouting = false;
        _ = leftBox.SelectedItem;
        _ = rightBox.SelectedItem;
        try {
            // Stopping first lets `SourceDelayTick` reuse this method as a full restart that
            // replaces the running stream.
            router.Stop();
            // This can throw on a location conflict or a missing output; the outer catch passes
            // that to `ShowFailure`.
            var targets = RoutingTargets();
            // A saved capture source replaces the selected source as the input;
            // it must still be connected.
            var inputId = CaptureSourceSetting();
            var inputSource = inputId == null ? source
                : activeEndpoints.FirstOrDefault(e => e.Device.ID == inputId)
                ?? throw new InvalidOperationException("The selected capture source is unavailable. Reconnect it or deliberately choose another source.");
            // The capture choice is judged from the selected source's ID even when a capture
            // source supplies the audio; the flag only tells it a capture source is in use.
            var captured = SourceDelayCapture.Current(source.Device.ID, inputId != null);
            // Set before starting so `SourceDelayTick` follows this session; if the start throws,
            // `ShowFailure` clears it again.
            wiredRequested = true;
            sourceDelayNote = SourceDelayPatch.StatusNote(SourceDelayPatch.ActiveMs(source.Device.ID, inputId != null), captured.Reason);
            // Records what was applied; `SourceDelayTick` compares later captures with this value.
            sourceDelayWatch.Apply(captured);
            RuntimeObservation.State("SourceDelayCapture", new { Kind = captured.Kind.ToString(), captured.TapRate, captured.TapChannels });
            if (captured.UseTap) {
                try {
                    router.Start(inputSource.Device, targets, (int)latencyBox.Value,
                        sourceDelayTap: true);
                    // A successful tap start resets the backoff count.
                    tapFailures = 0;
                } catch (Exception tap) {
                    RuntimeObservation.State("SourceDelayTapFallback", new { tap.Message });
                    var endpoint = new SourceDelaySelection(SourceDelayCaptureKind.Endpoint,
                        "Source Delay: the extra speakers could not read the patch, so they are late with the TV", 0, 0);
                    sourceDelayWatch.Apply(endpoint);
                    tapFailures++;
                    // Exponential backoff capped at the fifth failure: 1 failure waits 30 s, 2
                    // wait 60 s, 3 wait 120 s, 4 wait 240 s, and 5 or more wait 30_000 << 4 = 480
                    // s. `SourceDelayTick` checks the result.
                    tapRetryAfter = Environment.TickCount64 + (30_000L << Math.Min(tapFailures - 1, 4));
                    sourceDelayNote = SourceDelayPatch.StatusNote(SourceDelayPatch.ActiveMs(source.Device.ID, false), endpoint.Reason);
                    // If this plain start also throws, the outer catch stops everything through
                    // `ShowFailure`.
                    router.Start(inputSource.Device, targets, (int)latencyBox.Value, sourceDelayTap: false);
                }
            } else {
                router.Start(inputSource.Device, targets, (int)latencyBox.Value,
                    sourceDelayTap: false);
            }
            RuntimeObservation.State("LiteLifecycle", new { action = "start", running = router.IsRunning });
            // Only updates controls and the button; the status text is set by `SetStatus` only
            // when stopping.
            SetRunning(true);
        } catch (Exception exception) {
            ShowFailure(exception);
        }
    }
    // Restarts Lite when the source-delay capture changes, backing off for a
    // while after a failed tap.
    void SourceDelayTick() {
        // Only plain Lite routing follows the source delay; Spatial, integrated
        // and diagnostic modes keep their own timing.
        if (!wiredRequested || spatialAudioActive || integratedNativeRequested
            || integratedCapture || calibrationRouting || diagnosticPlayer != null) return;
        // With no source selected there is nothing to compare, so the tick does nothing.
        if (sourceBox.SelectedItem is not AudioEndpoint source) return;
        var providerSource = CaptureSourceSetting() != null;
        var captured = SourceDelayCapture.Current(source.Device.ID, providerSource);
        // After `Reset`, nothing is applied yet, so the current capture stands in and its reason
        // feeds the note.
        var applied = sourceDelayWatch.Applied ?? captured;
        // Same note formula as the start path.
        var note = SourceDelayPatch.StatusNote(SourceDelayPatch.ActiveMs(source.Device.ID, providerSource), applied.Reason);
        // A running stream picks the new copy up only through the restart path;
        // the module's own note stays accurate meanwhile.
        if (router.IsRunning && note != sourceDelayNote) { sourceDelayNote = note; ShowRouterStatus(); }
        // During backoff a switch back to the tap is held off while the session runs on the
        // endpoint fallback. For example, after 2 failures no tap retry happens for 60 s, while a
        // switch from tap to endpoint still passes.
        if (Environment.TickCount64 < tapRetryAfter && captured.UseTap && !applied.UseTap) return;
        // Restarts only when the watch, given the current time, reports that the capture should be
        // switched.
        if (!sourceDelayWatch.Observe(captured, Environment.TickCount64)) return;
        RuntimeObservation.State("SourceDelaySwitch", new { from = sourceDelayWatch.Applied?.Kind.ToString(), to = captured.Kind.ToString(), captured.TapRate });
        // `StartRouting` stops the router, re-applies the new capture and resets or extends the
        // backoff.
        StartRouting();
    }

    /// <summary>
    /// Before building the list it also pushes the muted-source flag and shaker level into the
    /// router, so every start path picks up the current values. It throws rather than dropping an
    /// unavailable output, which keeps that output's saved assignment.
    /// </summary>
    PhysicalOutputTarget[] RoutingTargets() {
        router.MutedSource = CaptureSourceSetting() != null;
        router.SetShakerLevel(ShakerKnob());
        // Source rows, disabled rows and muted rows are left out; only the rest receive audio.
        var settings = CurrentSpeakerLayout(true); var active = settings.Where(x => !x.IsSource && x.Enabled && !x.Muted).ToArray();
        var location = SpeakerLocations.RoutedConflict(active);
        if (location != null) throw new InvalidOperationException(location);
        if (active.Any(x => !activeEndpoints.Any(e => e.Device.ID == x.EndpointId))) throw new InvalidOperationException("A configured output is unavailable. Its saved assignment is retained; reconnect it or disable that output.");
        return active.Select(x => { var d = activeEndpoints.FirstOrDefault(e => e.Device.ID == x.EndpointId); return d == null ? null : new PhysicalOutputTarget(x, d.Device); }).OfType<PhysicalOutputTarget>().ToArray();
    }

    void SetIntegratedNative(bool enabled) {
        if (enabled) {
            // Integrated capture means a saved capture source feeds Lite; without one, Lite
            // attaches to the native `acs` process in `UpdateSpatialOwnership`.
            integratedCapture = CaptureSourceSetting() != null;
            // The chosen ACS route the speakers receive is also what Spatial
            // would play: the two engines would each replay the other's output.
            if (integratedCapture) {
                var conflict = CaptureFeedbackConflict();
                if (conflict != null) {
                    integratedNativeRequested = integratedCapture = false;
                    // Kept so the test hook can report the refusal when `clickTestMode` suppresses
                    // the dialog.
                    lastClickRefusal = conflict;
                    if (!clickTestMode) MessageBox.Show(this, conflict, "Lite + Spatial", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }
            // Only records the request; `UpdateSpatialOwnership` does the actual start.
            integratedNativeRequested = true;
        }
        else if (integratedNativeRequested) {
            // Ending integrated capture only clears the flags here and leaves the router as it is.
            if (integratedCapture) { integratedNativeRequested = integratedCapture = false; return; }
            // While an `acs` process is still running, Lite is kept attached; routing stops only
            // once none is left.
            var nativeRunning = Process.GetProcessesByName("acs").Length > 0;
            if (nativeRunning) return;
            StopRouting();
        }
    }

    // ACS's capture endpoint is the visible mirror of the chosen route's output,
    // so it must never be chosen as a routing input. Checked only on enable —
    // user actions, not the housekeeping tick.
    string? CaptureFeedbackConflict() {
        // Without a saved capture source there is no feedback loop to check.
        var capture = CaptureSourceSetting();
        if (capture == null) return null;
        var spatial = CurrentSpatialRows().Select(r => r.DeviceId);
        // Compares against the saved enabled, unmuted Lite outputs from the settings store, not
        // the layout currently shown in the form.
        var lite = SettingsStore.Load().Outputs?.Where(o => o.Enabled && (!o.Muted)).Select(o => o.EndpointId) ?? [];
        return spatial.Concat(lite).Any(id => id == capture)
            ? "The capture source is also one of Spatial's outputs, so Spatial would be fed back into Lite. Lite stays off while Spatial plays. Choose a capture source that is not a speaker output."
            : null;
    }

    /// <summary>
    /// Every integrated and calibration flag is cleared before the router stops, so the next
    /// `UpdateSpatialOwnership` does not start Lite again.
    /// </summary>
    void StopRouting() {
        integratedNativeRequested = false;
        integratedCapture = false;
        integratedNativePid = 0;
        calibrationRouting = false;
        ClearSourceDelayRouting();
        // Read before `Stop` so the log shows whether a stream was actually ended.
        var wasRunning = router.IsRunning;
        router.Stop();
        RuntimeObservation.State("LiteLifecycle", new { action = "stop", wasRunning, running = router.IsRunning });
        SetRunning(false);
    }

    /// <summary>
    /// Clearing `wiredRequested` makes `SourceDelayTick` ignore source-delay changes until the next
    /// `StartRouting`.
    /// </summary>
    void ClearSourceDelayRouting() { wiredRequested = false; sourceDelayNote = ""; sourceDelayWatch.Reset(); }

    /// <summary>
    /// Stops the session before showing the dialog. It does not clear the integrated flags; the
    /// callers in `UpdateSpatialOwnership` clear those themselves.
    /// </summary>
    void ShowFailure(Exception ex) {
        calibrationRouting = false;
        ClearSourceDelayRouting();
        router.Stop();
        SetRunning(false);
        V7PlainErrors.Show(this,
            "Wired stereo stopped",
            V7PlainErrors.AudioText(ex, "Wired stereo",
                "the sound CalvaTo copies to your extra speakers; your main speakers keep playing as normal"),
            ex);
    }

    void SetStatus(string status, bool running) {
        // While Spatial is active, this fixed text and the accent dot replace any Lite status.
        if (spatialAudioActive) { statusLabel.Text = "SPATIAL AUDIO ACTIVE • live calibration controls connected"; statusLabel.ForeColor = TextMain; statusDot.ForeColor = Accent; return; }
        statusLabel.Text = status;
        statusLabel.ForeColor = running ? TextMain : TextMuted;
        statusDot.ForeColor = running ? Accent : TextMuted;
    }

    void SetRunning(bool running) {
        // Despite its name, true means the device and layout controls can be edited: neither
        // running nor requested Spatial holds them.
        var controlsLocked = !spatialAudioActive && spatialMixer?.RuntimeRequested != true;
        sourceBox.Enabled = leftBox.Enabled = rightBox.Enabled = underseatBox.Enabled = additionalBox.Enabled = controlsLocked;
        captureInputBox.Enabled = controlsLocked; fifthMute.Enabled = controlsLocked;
        foreach (var box in new[] { rearLeftLocationBox, rearRightLocationBox, underLocationBox, fifthLocationBox }) box.Enabled = controlsLocked;
        // The front location only applies when a capture source feeds Lite.
        frontLocationBox.Enabled = controlsLocked && CaptureSourceSetting() != null;
        additionalDelay.Enabled = true; latencyBox.Enabled = controlsLocked; refreshButton.Enabled = controlsLocked;
        var spatialRequested = spatialMixer?.RuntimeRequested == true;
        // Label priority: a Spatial request wins, then active Spatial, then running, then stopped.
        startButton.Text = spatialRequested ? "SWITCH TO WIRED STEREO" : spatialAudioActive ? "SPATIAL AUDIO ACTIVE" : running ? "STOP WIRED STEREO" : "START WIRED STEREO";
        // A requested spatial switch keeps the button usable so wired stereo can
        // take over again.
        startButton.Tag = null;
        startButton.BackColor = running ? StateStop : StateGo;
        startButton.ForeColor = running ? Color.White : Color.Black;
        startButton.FlatAppearance.BorderColor = startButton.BackColor;
        startButton.FlatAppearance.MouseOverBackColor = running ? Color.FromArgb(240, 96, 100) : Color.FromArgb(84, 210, 128);
        // Disabled only while Spatial is active without a request to switch back.
        startButton.Enabled = spatialRequested || !spatialAudioActive;
        saveCalibrationButton.Enabled = true;
        if (!running) SetStatus("Stopped", false);
    }
    /// <summary>
    /// Takes the current slider and delay values as one normalized snapshot for the Spatial engine.
    /// </summary>
    CalvaTo.Live.SpatialControlSnapshot CurrentSpatialControls() =>
        new CalvaTo.Live.SpatialControlSnapshot(
            masterVolumeSlider.Value, rearVolumeSlider.Value, balanceSlider.Value, verticalVolumeSlider.Value,
            (int)rearLeftDelay.Value, (int)rearRightDelay.Value, (int)verticalDelay.Value).Normalize();

    /// <summary>
    /// Skipped outside Spatial; `UpdateSpatialOwnership` publishes once when Spatial becomes
    /// active.
    /// </summary>
    void PublishSpatialControls() { if (spatialAudioActive) spatialControl.TryPublish(CurrentSpatialControls()); }

    /// <summary>
    /// Reconciles the router with whether Spatial runs and with the integrated request, then
    /// refreshes the controls. Each branch can stop or start the router, so the order of the checks
    /// matters.
    /// </summary>
    void UpdateSpatialOwnership() {
        var spatialRunning = spatialControl.IsActive;
        // Calibration playback cannot share outputs with a running Spatial engine.
        if (spatialRunning && calibrationRouting) StopDiagnostics();
        // Spatial Audio owns ACS and the exact selected endpoints while it runs.
        // Stopping native Lite here releases its source WASAPI client instead of
        // leaving the lock or startup failure for a later tick to discover.
        if (spatialRunning && wiredRequested && router.IsRunning && router.NativeProcessId is not null && !integratedNativeRequested && !integratedCapture) { ClearSourceDelayRouting(); router.Stop(); }
        // A Lite router with no native process is stopped whenever Spatial runs, unless integrated
        // capture keeps it.
        if (spatialRunning && router.IsRunning && router.NativeProcessId is null && !integratedCapture) router.Stop();
        // Integrated capture starts the router from the saved capture device, with the current
        // levels, whenever it is not running.
        if (integratedNativeRequested && integratedCapture) {
            if (!router.IsRunning) {
                try {
                    var captureDevice = activeEndpoints.FirstOrDefault(e => e.Device.ID == CaptureSourceSetting())
                        ?? throw new InvalidOperationException("The selected capture source is unavailable. Reconnect it or choose another source.");
                    router.SetLevels(masterVolumeSlider.Value, rearVolumeSlider.Value, balanceSlider.Value, verticalVolumeSlider.Value);
                    router.Start(captureDevice.Device, RoutingTargets(), (int)latencyBox.Value);
                    RuntimeObservation.State("IntegratedCaptureStarted", new { captureDevice.Device.ID });
                } catch (Exception exception) { integratedNativeRequested = integratedCapture = false; spatialMixer?.StopForWiredStereo(); ShowFailure(exception); }
            }
        } else if (integratedNativeRequested) {
            var nativeProcess = Process.GetProcessesByName("acs").FirstOrDefault();
            var nativePid = nativeProcess?.Id ?? 0;
            nativeProcess?.Dispose();
            // Adopt native restarts even while Lite remains connected.
            if (nativePid != integratedNativePid) { router.Stop(); integratedNativePid = 0; }
            // Restarts from the selected source, bound to the found PID, which is then remembered
            // for the next comparison.
            if (nativePid > 0 && !router.IsRunning && sourceBox.SelectedItem is AudioEndpoint source) {
                try { router.SetLevels(masterVolumeSlider.Value, rearVolumeSlider.Value, balanceSlider.Value, verticalVolumeSlider.Value); router.Start(source.Device, RoutingTargets(), (int)latencyBox.Value, nativePid); integratedNativePid = nativePid; RuntimeObservation.State("IntegratedNativeStarted", new { pid = nativePid, adopted = true }); } catch (Exception exception) { integratedNativeRequested = false; spatialMixer?.StopForWiredStereo(); ShowFailure(exception); }
            }
        }
        var stateChanged = spatialRunning != spatialAudioActive;
        spatialAudioActive = spatialRunning;
        // Publishing only on the transition into Spatial gives the engine the current sliders once
        // when it starts.
        if (spatialRunning && stateChanged) PublishSpatialControls();
        SetRunning(router.IsRunning && !calibrationRouting);
    }
    /// <summary>
    /// Runs one reconciliation and returns the resulting Spatial flag, button state and status
    /// text.
    /// </summary>
    internal (bool Active, bool Enabled, string Button, string Status) VerifySpatialOwnershipForTest() { UpdateSpatialOwnership(); return (spatialAudioActive, startButton.Enabled, startButton.Text, statusLabel.Text); }

    internal (bool Lite, bool Audio, bool Request, bool Eligible, bool Usable, bool Retained, string Refusal) CaptureCoexistForTest(string step) {
        // `clickTestMode` suppresses the conflict dialog, so a refusal surfaces only through
        // `lastClickRefusal`.
        clickTestMode = true; lastClickRefusal = null;
        if (step == "devices") RefreshDevices();
        else if (step == "live") SetIntegratedNative(true);
        else if (step == "live-ended") SetIntegratedNative(false);
        else if (step == "stop") StopRouting();
        else if (step.StartsWith("rear-left-delay:")) rearLeftDelay.Value = int.Parse(step[16..]);
        else if (step.StartsWith("master:")) masterVolumeSlider.Value = int.Parse(step[7..]);
        else if (step == "under:none") underseatBox.SelectedItem = underseatBox.Items.Cast<object>().First(x => x.ToString() == DisabledOutput);
        else if (step.StartsWith("capture:")) captureInputBox.SelectedItem = captureInputBox.Items.OfType<AudioEndpoint>().First(e => e.Device.ID == step[8..]);
        // Pumps messages for 500 ms in 10 ms steps so the handlers raised by the changed control
        // values run before the state is read.
        var settle = Environment.TickCount64 + 500;
        while (Environment.TickCount64 < settle) { Application.DoEvents(); System.Threading.Thread.Sleep(10); }
        UpdateSpatialOwnership();
        // Usable means the source, capture and rear-left location controls all accept input.
        return (router.IsRunning, router.NativeProcessId is not null, integratedNativeRequested, integratedCapture,
            leftBox.Enabled && captureInputBox.Enabled && rearLeftLocationBox.Enabled, rearLeftDelay.Enabled, lastClickRefusal);
    }

    /// <summary>
    /// Same steps as the capture hook, but without the message-pumping settle or the value-setting
    /// steps.
    /// </summary>
    internal (bool Running, int? Pid, bool Requested) VerifyIntegratedNativeForTest(string step) {
        if (step == "devices") RefreshDevices();
        else if (step == "live") SetIntegratedNative(true);
        else if (step == "live-ended") SetIntegratedNative(false);
        else if (step == "stop") StopRouting();
        UpdateSpatialOwnership();
        return (router.IsRunning, router.NativeProcessId, integratedNativeRequested);
    }

    /// <summary>
    /// Null when nothing is selected or the item is not an `AudioEndpoint`.
    /// </summary>
    internal static string? SelectedEndpointId(ComboBox box) => (box.SelectedItem as AudioEndpoint)?.Device.ID;

    void StartDialOnceCreated(object? sender, EventArgs e) {
        // Unsubscribes itself so the dial starts only once, after the window handle exists.
        HandleCreated -= StartDialOnceCreated;
        dial?.Start();
    }

    /// <summary>
    /// Maps solo IDs to checkboxes; "under" uses the vertical solo, and an unknown ID gives null.
    /// </summary>
    CheckBox? SoloFor(string id) => id switch {
        "front" => frontSolo,
        "rear-left" => rearLeftSolo,
        "rear-right" => rearRightSolo,
        "under" => verticalSolo,
        _ => null
    };

    [System.ComponentModel.DesignerCategory("")]
    sealed class EyebrowLabel : Label {
        public float Tracking { get; set; } = .22f;
        public EyebrowLabel() { AutoSize = false; Height = 24; SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.SupportsTransparentBackColor, true); }
        /// <summary>
        /// Draws one character at a time so letter spacing can be added. At 10 pt with the default
        /// 0.22 tracking, each gap grows by round(2.2) = 2 px. Text is centered vertically on the
        /// height of "A" and stops once it passes the width.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) {
            const TextFormatFlags formatFlags = TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
            var x = 0; var tracking = (int)Math.Round(Font.Size * Tracking);
            var textHeight = TextRenderer.MeasureText(e.Graphics, "A", Font, Size.Empty, formatFlags).Height;
            var y = Math.Max(0, (Height - textHeight) / 2);
            foreach (var c in Text) {
                var s = c.ToString();
                TextRenderer.DrawText(e.Graphics, s, Font, new Point(x, y), Enabled ? ForeColor : MainForm.TextMuted, formatFlags);
                x += TextRenderer.MeasureText(e.Graphics, s, Font, Size.Empty, formatFlags).Width + tracking;
                if (x > Width) break;
            }
        }
    }

    sealed class BrandComboBox : ComboBox {
        /// <summary>
        /// Repaints on enabled and focus changes so the custom chevron color follows the state.
        /// </summary>
        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
        protected override void WndProc(ref Message m) {
            base.WndProc(ref m);
            // Draws only after the native paint message (0x000F, WM_PAINT) and skips controls too
            // small to hold the overlay.
            if (m.Msg != 0x000F || Width < 4 || Height < 4) return;
            using var g = Graphics.FromHwnd(Handle);
            var buttonWidth = SystemInformation.VerticalScrollBarWidth + 4;
            // Covers the native drop-down button with a field-colored rectangle one scrollbar
            // width plus 4 px wide.
            var buttonRect = new Rectangle(Width - buttonWidth - 1, 1, buttonWidth, Height - 2);
            using (var fill = new SolidBrush(MainForm.Field)) g.FillRectangle(fill, buttonRect);
            // Windows still paints its ordinary edge even though FlatStyle is Flat;
            // cover it with the field color after each repaint.
            using (var border = new Pen(MainForm.Field, 2)) g.DrawRectangle(border, 1, 1, Width - 2, Height - 2);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var cx = buttonRect.Left + buttonRect.Width / 2f;
            var cy = Height / 2f;
            using var chevron = new Pen(Enabled ? MainForm.Accent : MainForm.TextMuted, 2.2f);
            // A chevron 12 px wide and 6 px tall, centered in the button area; it is
            // accent-colored when enabled and muted when disabled.
            g.DrawLines(chevron, [new Point((int)cx - 6, (int)cy - 3), new Point((int)cx, (int)cy + 3), new Point((int)cx + 6, (int)cy - 3)]);
        }
    }

    private readonly partial record struct FifthCalibration(string EndpointId, int GainPercent, int DelayMs, bool Muted, bool Enabled, DefaultMixRoute Mix) {
        // A disabled fifth output that still has its default gain, no delay and
        // no mute carries no calibration.
        internal static FifthCalibration? From(PhysicalOutputSetting? item, string? device = null, int? delay = null) {
            // `device` and `delay` override the item's own values. A gain of 100 or 75 both count
            // as default, so for example a disabled row at 75 %, 0 ms and unmuted yields null,
            // while the same row at 0 ms but muted yields a record.
            if (item == null) return null;
            var id = device ?? item.EndpointId;
            var on = item.Enabled && device != MainForm.DisabledOutput;
            if (!on && id is MainForm.DisabledOutput or "DISABLED"
                && (item.GainPercent == 100 || item.GainPercent == 75)
                && (delay ?? item.DelayMs) == 0 && !item.Muted) return null;
            return new FifthCalibration(id, item.GainPercent, delay ?? item.DelayMs, item.Muted, on, item.DefaultMix);
        }
    }
}
