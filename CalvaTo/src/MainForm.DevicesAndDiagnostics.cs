/*
 * Enumerates the active playback endpoints, fills the device combo boxes and restores saved
 * choices. It also opens the Spatial windows and runs the tone and timing-click output
 * diagnostics. The diagnostics share state with the Wired Stereo route: `diagnosticPlayer` holds
 * the running tone or click, `calibrationRouting` marks a `router` session started only for a
 * click, and `StopDiagnostics` tears both down. Route or level changes either push new gains into
 * a running diagnostic or stop it and rebuild the route, then restart the diagnostic in the same
 * mode.
 */
using CalvaTo.Live;
using CalvaTo.Spatial;
using NAudio.CoreAudioApi;
using System.Text.Json;

namespace CalvaTo;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// `suppressCalibrationTracking` stays true while the boxes are refilled and reselected. It is
    /// cleared on both the success and failure paths, and on success before
    /// `RefreshCalibrationState` runs.
    /// </summary>
    private void RefreshDevices()
    {
        try
        {
            suppressCalibrationTracking = true;
            // The previous enumerator is disposed before a new one is made, so each refresh holds
            // only one enumerator.
            enumerator?.Dispose();
            enumerator = new MMDeviceEnumerator();
            var devices = enumerator
                .EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active)
                .ToList();
            string? windowsDefault = null;
            // Looking up the default endpoint can throw, for example when no playback device is
            // active. The error is swallowed and the id stays null, so no DEFAULT label is added
            // and `SelectDevice` gets "" as its fallback.
            try
            {
                windowsDefault = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia).ID;
            }
            catch
            {
            }

            windowsDefaultId = windowsDefault;
            // Counts each friendly name so that duplicates can be numbered in list order. Two
            // devices named "Speakers" become "Speakers [1]" and "Speakers [2]", a unique name
            // gets no suffix, and the default device gets "  •  DEFAULT" after any suffix.
            var names = devices
                .GroupBy(d => d.FriendlyName)
                .ToDictionary(g => g.Key, g => g.Count());
            var seen = new Dictionary<string, int>();
            var endpoints = new List<AudioEndpoint>();
            foreach (var device in devices)
            {
                seen.TryGetValue(device.FriendlyName, out var number);
                number++;
                seen[device.FriendlyName] = number;
                var suffix = names[device.FriendlyName] > 1 ? $" [{number}]" : string.Empty;
                var defaultLabel = device.ID == windowsDefault ? "  •  DEFAULT" : string.Empty;
                endpoints.Add(new AudioEndpoint(device, device.FriendlyName + suffix + defaultLabel));
            }
            activeEndpoints = endpoints;

            Fill(sourceBox, endpoints);
            FillOptional(leftBox, endpoints);
            FillOptional(rightBox, endpoints);
            FillOptional(underseatBox, endpoints);
            // The capture source id comes from the current setting first, then the calibration
            // snapshot, then the saved settings. A null id leaves the capture box with no saved
            // choice to restore.
            var sourceId = CaptureSourceSetting()
                ?? savedCalibration?.CaptureSourceDeviceId
                ?? savedSettings.CaptureSourceDeviceId;
            FillOptional(additionalBox, endpoints);
            FillOptional(captureInputBox, endpoints);
            SelectDeviceById(captureInputBox, sourceId);
            // A saved capture id that matches no active endpoint is added as a plain string item
            // and selected, so the choice stays visible. Code that reads the box with `as
            // AudioEndpoint` sees null for it.
            if (sourceId is not null && captureInputBox.SelectedItem is not AudioEndpoint)
            {
                var unavailableLabel = "UNAVAILABLE • " + sourceId;
                captureInputBox.Items.Add(unavailableLabel);
                captureInputBox.SelectedItem = unavailableLabel;
            }
            // Each saved output id prefers the calibration snapshot and falls back to the saved
            // settings.
            var savedSource = savedCalibration?.SourceDeviceId ?? savedSettings.SourceDeviceId;
            var savedLeft = savedCalibration?.LeftDeviceId ?? savedSettings.LeftDeviceId;
            var savedRight = savedCalibration?.RightDeviceId ?? savedSettings.RightDeviceId;
            var savedUnderseat = savedCalibration?.UnderseatDeviceId ?? savedSettings.UnderseatDeviceId;
            // The Source box falls back to the Windows default, then to its first item, then to no
            // selection if it is empty.
            SelectDevice(sourceBox, savedSource, windowsDefault ?? "");
            SelectOptionalDevice(leftBox, savedLeft);
            SelectOptionalDevice(rightBox, savedRight);
            SelectOptionalDevice(underseatBox, savedUnderseat);
            // Only the first additional output is restored. Its delay is clamped to 0..500 ms, so
            // 750 becomes 500 and a missing entry becomes 0.
            var savedAdditional = additionalOutputs.FirstOrDefault();
            SelectRetainingMissing(additionalBox, savedAdditional?.EndpointId);
            additionalDelay.Value = Math.Clamp(savedAdditional?.DelayMs ?? 0, 0, 500);
            // The snapshot is built from settings only on the first refresh. Later refreshes keep
            // whatever `savedCalibration` then holds.
            if (!calibrationLoaded)
            {
                savedCalibration = savedSettings.CalibrationSaved
                    ? CalibrationSnapshot.FromSettings(savedSettings)
                    : null;
                calibrationLoaded = true;
            }
            suppressCalibrationTracking = false;
            RefreshCalibrationState();
            SetStatus($"{endpoints.Count} active output devices found", false);
        }
        catch (Exception ex)
        {
            // The flag is cleared here as well, so a failed enumeration never leaves calibration
            // tracking suppressed. The boxes may be left partly filled.
            suppressCalibrationTracking = false;
            MessageBox.Show(this, ex.Message, "Could not enumerate audio devices", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// `Cast` throws if the box holds anything other than `AudioEndpoint` items. Selection tries
    /// the preferred id, then the fallback id, then the first item, then null for an empty box.
    /// </summary>
    private static void SelectDevice(ComboBox box, string preferredId, string fallbackId)
    {
        var preferred = box.Items.Cast<AudioEndpoint>().FirstOrDefault(x => x.Device.ID == preferredId);
        var fallback = box.Items.Cast<AudioEndpoint>().FirstOrDefault(x => x.Device.ID == fallbackId);
        box.SelectedItem = preferred ?? fallback ?? (box.Items.Count > 0 ? box.Items[0] : null);
    }

    /// <summary>
    /// Either disabled marker selects index 0. `OfType` skips non-endpoint entries such as a string
    /// placeholder. A null or unmatched preferred id falls through to the fallback, then to item 0.
    /// </summary>
    private static void SelectOptionalDevice(ComboBox box, string? preferredId, string? fallbackId = null)
    {
        if (preferredId == DisabledOutput || preferredId == "DISABLED")
        {
            box.SelectedIndex = 0;
            return;
        }
        var preferred = box.Items.OfType<AudioEndpoint>().FirstOrDefault(x => x.Device.ID == preferredId);
        var fallback = box.Items.OfType<AudioEndpoint>().FirstOrDefault(x => x.Device.ID == fallbackId);
        box.SelectedItem = preferred ?? fallback ?? (box.Items.Count > 0 ? box.Items[0] : null);
    }

    /// <summary>
    /// Routes are resolved only when some row is moved off its Original location. Each route is
    /// then mapped to a currently active device, and any unmatched route aborts with a message
    /// naming its labels. With no relocated row, an already open mixer is just brought forward.
    /// </summary>
    private void OpenSpatialMixer(string? importedProfilePath = null)
    {
        SpatialRoute[]? resolvedRoutes = null;
        MMDevice?[]? routeDevices = null;
        if (CurrentLocations().Any(x => x != SpeakerLocation.Original))
        {
            try
            {
                resolvedRoutes = SpatialRoutes.FromRows(CurrentSpatialRows());
                routeDevices = [.. resolvedRoutes.Select(r =>
                    activeEndpoints.FirstOrDefault(e => e.Device.ID == r.DeviceId)?.Device)];
                // The indexed `Where` pairs each route with the device at the same position in
                // `routeDevices`.
                var missingLabels = resolvedRoutes.Where((_, i) => routeDevices[i] is null)
                    .Select(r => r.Label).ToList();
                if (missingLabels.Count > 0)
                    throw new InvalidOperationException(
                        "Not connected: " + string.Join(", ", missingLabels) +
                        ". Reconnect it or change that output.");
            }
            catch (InvalidOperationException ex)
            {
                MessageBox.Show(this, ex.Message, "Spatial", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var saved = savedCalibration;
            // The warning is informational only and does not stop the window from opening.
            if (saved is null || !CurrentCalibration().Equals(savedCalibration!.Value))
                MessageBox.Show(this,
                    "Audition will use the outputs shown here.\n\n" +
                    "LIVE (EXPERIMENTAL) uses the SAVED layout: press SAVE CALIBRATION " +
                    "first so live Spatial uses these Locations too.",
                    "Spatial", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // The open mixer is closed here so that the check below builds a new window with the
            // freshly resolved routes. Its `FormClosed` handler clears the field.
            if (spatialMixer is not null && !spatialMixer.IsDisposed)
                spatialMixer.Close();
        }

        var front = sourceBox.SelectedItem as AudioEndpoint;
        var left = leftBox.SelectedItem as AudioEndpoint;
        var right = rightBox.SelectedItem as AudioEndpoint;
        var under = underseatBox.SelectedItem as AudioEndpoint;
        if (spatialMixer is null || spatialMixer.IsDisposed)
        {
            spatialMixer = new SpatialWorkspaceForm(Accent, StopRouting, front?.Device, left?.Device, right?.Device, under?.Device,
                importedProfilePath, spatialStateDirectory, CurrentSpatialControls, resolvedRoutes, routeDevices,
                SetIntegratedNative);
            // Clearing the field on close lets the next call build a fresh window instead of
            // activating a disposed one.
            spatialMixer.FormClosed += (_, _) => spatialMixer = null;
            spatialMixer.Show();
        }
        else
        {
            spatialMixer.Activate();
        }
    }
    /// <summary>
    /// Needs a Front endpoint and a successful `ValidateSpatialDevices` check. Routing is stopped
    /// before the window opens, and the window receives the slider and latency values as they stand
    /// at creation.
    /// </summary>
    private void OpenEngineProof()
    {
        var front = sourceBox.SelectedItem as AudioEndpoint;
        if (front is null) { MessageBox.Show(this, "Select the Front/Source endpoint first.", "Spatial Engine Proof", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        var left = leftBox.SelectedItem as AudioEndpoint; var right = rightBox.SelectedItem as AudioEndpoint; var under = underseatBox.SelectedItem as AudioEndpoint;
        if (!ValidateSpatialDevices(front, left, right, under)) return;
        StopRouting();
        if (engineProof is null || engineProof.IsDisposed)
        {
            engineProof = new SpatialEngineProofForm(Accent, rearVolumeSlider.Value, balanceSlider.Value, front.Device, left?.Device, right?.Device, under?.Device, (int)latencyBox.Value);
            engineProof.FormClosed += (_, _) => engineProof = null;
            engineProof.Show(this);
        }
        else engineProof.Activate();
    }

    /// <summary>
    /// Pressing the button for the mode already playing stops it. The click is handed to
    /// `StartClickThroughLite`, and only the tone is built here from `ToneTargets`.
    /// </summary>
    private void ToggleDiagnostic(DiagnosticMode mode)
    {
        if (diagnosticPlayer?.Mode == mode)
        {
            StopDiagnostics();
            // The status is marked active only when a route the user started is still running, not
            // one started for a click.
            SetStatus("Output diagnostic stopped", router.IsRunning && !calibrationRouting);
            return;
        }
        if (mode == DiagnosticMode.Click) { StartClickThroughLite(); return; }
        DiagnosticTarget[] targets;
        try { targets = ToneTargets(); }
        catch (Exception ex)
        {
            V7PlainErrors.Show(this, "Test tone did not start",
                V7PlainErrors.AudioText(ex, "The test tone", "only the test tone; your speaker settings are unchanged"), ex);
            return;
        }
        if (targets.Length == 0)
        {
            MessageBox.Show(this, "Select at least one physical output first.", "Output diagnostic", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        try
        {
            // Any running diagnostic is stopped first, which also stops a route that was started
            // only for a click.
            StopDiagnostics();
            diagnosticPlayer = new OutputDiagnosticPlayer(targets, mode, (int)latencyBox.Value);
            diagnosticPlayer.Start();
            toneButton.Text = mode == DiagnosticMode.Tone ? "STOP TONE" : "TONE";
            clickButton.Text = mode == DiagnosticMode.Click ? "STOP CLICK" : "CLICK";
            SetStatus(mode == DiagnosticMode.Tone
                ? "Calibration tone • " + (selectedSolo is null ? "all outputs" : selectedSolo.Text)
                : "Timing click • " + (selectedSolo is null ? "all outputs" : selectedSolo.Text),
                router.IsRunning);
        }
        catch (Exception ex)
        {
            StopDiagnostics();
            V7PlainErrors.Show(this, "Test tone did not start",
                V7PlainErrors.AudioText(ex, "The test tone", "only the test tone; your speaker settings are unchanged"), ex);
        }
    }

    /// <summary>
    /// Gains follow the sliders. With balance 30, left is 0.7 and right is 1; with balance -20,
    /// right is 0.8. With rear volume 80 and balance 30, an Original rear-left row plays at routed
    /// × 0.8 × 0.7.
    /// </summary>
    private DiagnosticTarget[] ToneTargets()
    {
        var routed = MasterRoutedGain();
        var rearScale = rearVolumeSlider.Value / 100f;
        var left = balanceSlider.Value > 0 ? (100 - balanceSlider.Value) / 100f : 1f;
        var right = balanceSlider.Value < 0 ? (100 + balanceSlider.Value) / 100f : 1f;
        var vertical = verticalVolumeSlider.Value / 100f;
        // A configured capture source counts as the front being routed, which feeds the shaker
        // treatment test below.
        bool frontRouted = CaptureSourceSetting() is not null;
        // The routing layout already holds each row's location law, own level and shaker
        // treatment. The Source plays at the master source gain; a row left at its own place
        // keeps V6's rear, balance and vertical law.
        var targets = new List<DiagnosticTarget>();
        foreach (var x in CurrentSpeakerLayout(forRouting: true))
        {
            // Disabled or muted outputs (a muted shaker among them) get no tone.
            if (!x.Enabled || x.Muted || FindEndpoint(x) is not { } endpoint) continue;
            // The Source row uses the master source gain. A relocated row or a shaker-treated row
            // uses routed × its own percentage. Any other row falls to the per-id law.
            float gain = x.IsSource ? MasterSourceGain()
                : x.Location != SpeakerLocation.Original || ShakerRule.Treated(x, frontRouted) ? routed * x.GainPercent / 100f
                : x.Id switch
                {
                    "rear-left" => routed * rearScale * left,
                    "rear-right" => routed * rearScale * right,
                    "under" => routed * vertical,
                    _ => routed * x.GainPercent / 100f
                };
            // Every target starts as Both sides; `PerSide` splits only rear stereo pairs.
            targets.Add(PerSide(new DiagnosticTarget(endpoint.Device, DiagnosticSide.Both, gain, x.DelayMs, Location: x.Location), x.Location));
        }
        return [.. targets];
    }

    /// <summary>
    /// For a rear stereo pair, the single gain is split into left and right gains by the balance
    /// bias. Every other location is returned unchanged.
    /// </summary>
    private DiagnosticTarget PerSide(DiagnosticTarget target, SpeakerLocation location)
    {
        if (location != SpeakerLocation.RearStereoPair) return target;
        var (leftBias, rightBias) = SpeakerLocations.ChannelBias(location, balanceSlider.Value);
        return target with { Gain = target.Gain * leftBias, RightGain = target.Gain * rightBias };
    }

    /// <summary>
    /// The new gains are pushed into the running player first. Only when `SetGains` refuses them is
    /// the diagnostic stopped and restarted.
    /// </summary>
    private void UpdateDiagnosticLevels()
    {
        if (diagnosticPlayer is null) return;
        if (diagnosticPlayer.Mode == DiagnosticMode.Click)
        {
            // The click plays from a single target, so only the first one is updated, and only to
            // the master source gain.
            var target = diagnosticPlayer.Targets.FirstOrDefault();
            if (target is not null && diagnosticPlayer.SetGains([target with { Gain = MasterSourceGain() }])) return;
        }
        else if (diagnosticPlayer.SetGains(ToneTargets())) return;
        RestartDiagnosticIfRunning();
    }

    /// <summary>
    /// The additional-output level applies only when an additional output exists. The shaker level,
    /// Spatial controls and diagnostic gains are then refreshed in that order.
    /// </summary>
    private void ApplyFifthLevelLive()
    {
        if (additionalOutputs.FirstOrDefault() is { } x)
            router.SetOwnLevel(x.Id, fifthLevelSlider.Value);
        router.SetShakerLevel(ShakerKnob());
        if (spatialAudioActive) PublishSpatialControls();
        UpdateDiagnosticLevels();
    }

    /// <summary>
    /// The click restart timer is stopped first so a pending debounced restart cannot fire after
    /// teardown. The router is stopped only when it was started for a click, which leaves a route
    /// the user started running.
    /// </summary>
    private void StopDiagnostics()
    {
        clickRestart.Stop();
        diagnosticPlayer?.Dispose();
        diagnosticPlayer = null;
        if (calibrationRouting)
        {
            calibrationRouting = false;
            router.Stop();
        }
        toneButton.Text = "TONE";
        clickButton.Text = "CLICK";
    }

    /// <summary>
    /// The click is refused while any Spatial Live path is active or requested. The refusal text is
    /// kept for the test hook, and the dialog is skipped in click test mode.
    /// </summary>
    private void StartClickThroughLite()
    {
        if (spatialControl.IsActive || spatialAudioActive || integratedNativeRequested
            || (spatialMixer?.RuntimeRequested ?? false))
        {
            lastClickRefusal = "Stop Spatial Live to calibrate with clicks.";
            if (!clickTestMode)
                MessageBox.Show(this,
                    lastClickRefusal,
                    "Timing click", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (sourceBox.SelectedItem is not AudioEndpoint front)
        {
            MessageBox.Show(this, "Select the Front output first.", "Timing click", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var captureId = CaptureSourceSetting();
        // The click plays on the capture source when one is set, otherwise on the Front endpoint.
        // A capture id that matches no active endpoint gives null.
        var input = captureId is null
            ? front
            : activeEndpoints.FirstOrDefault(e => e.Device.ID == captureId);
        if (input is null)
        {
            MessageBox.Show(this, "The selected capture source is unavailable. Reconnect it or choose another source.",
                "Timing click", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        try
        {
            StopDiagnostics();
            // A route that is already running is reused as it is. A route is built here only when
            // none is running, and it is then flagged as calibration routing.
            bool running = router.IsRunning;
            if (!running)
            {
                // Click testing runs through the Wired Stereo Lite path with only
                // the soloed outputs. A running Lite session is untouched.
                var soloId = ReferenceEquals(selectedSolo, frontSolo) ? "front-stereo"
                    : ReferenceEquals(selectedSolo, rearLeftSolo) ? "rear-left"
                    : ReferenceEquals(selectedSolo, rearRightSolo) ? "rear-right"
                    : ReferenceEquals(selectedSolo, verticalSolo) ? "under"
                    : ReferenceEquals(selectedSolo, additionalSolo) ? "additional"
                    : null;
                // A solo on one of the four named roles keeps only that target. The additional
                // solo keeps every target whose id is not one of those four, and no solo keeps all
                // targets.
                var targets = RoutingTargets()
                    .Where(t => soloId is null
                        || (soloId is "additional"
                            ? t.Setting.Id is not "front-stereo"
                                and not "rear-left"
                                and not "rear-right"
                                and not "under"
                            : t.Setting.Id == soloId))
                    .ToArray();
                // With no matching targets no route starts, but the click below still plays.
                if (targets.Length > 0)
                {
                    router.SetLevels(masterVolumeSlider.Value, rearVolumeSlider.Value, balanceSlider.Value,
                        verticalVolumeSlider.Value);
                    // The synchronized tap starts with the route when the source-delay
                    // selection allows it; otherwise the plain route starts.
                    SourceDelaySelection delay = SourceDelayCapture.Current(front.Device.ID, captureId is not null);
                    // A failed tap start is recorded and the plain route is tried instead.
                    // `tapStarted` stays false, so the plain route starts in that case or when the
                    // tap is not selected.
                    bool tapStarted = false;
                    calibrationRouting = true;
                    try
                    {
                        if (delay.UseTap)
                        {
                            try
                            {
                                router.Start(input.Device, targets, (int)latencyBox.Value, sourceDelayTap: true);
                                tapStarted = true;
                            }
                            catch (Exception tapEx)
                            {
                                RuntimeObservation.State("SourceDelayTapFallback", ("click", tapEx.Message));
                            }
                        }
                        if (!tapStarted)
                            router.Start(input.Device, targets, (int)latencyBox.Value);
                    }
                    catch
                    {
                        // The flag is reset before rethrowing so the outer `StopDiagnostics` does
                        // not stop a route that never started.
                        calibrationRouting = false;
                        throw;
                    }
                }
            }
            // Then the click itself, at the master source gain.
            diagnosticPlayer = new OutputDiagnosticPlayer(
                [new DiagnosticTarget(input.Device, DiagnosticSide.Both, MasterSourceGain())],
                DiagnosticMode.Click, (int)latencyBox.Value);
            diagnosticPlayer.Start();
            clickButton.Text = "STOP CLICK";
            var scope = selectedSolo is null ? "all outputs" : selectedSolo.Text;
            SetStatus(
                $"Timing click via Lite (Wired Stereo path) • {scope} • Spatial Live adds ~20 ms to the rears, not included",
                running);
        }
        catch (Exception ex)
        {
            StopDiagnostics();
            V7PlainErrors.Show(this, "Timing click did not start",
                V7PlainErrors.AudioText(ex, "The timing click", "only the timing click; your speaker settings are unchanged"), ex);
        }
    }

    /// <summary>
    /// This test hook runs one named step, then pumps messages for about 400 ms so queued UI work
    /// and timers settle. It returns router, calibration and click state, the start button text and
    /// any refusal.
    /// </summary>
    internal (bool Running, bool Calibration, bool Click, string StartButton, string? Refusal) ClickCalibrationForTest(string step)
    {
        clickTestMode = true;
        lastClickRefusal = null;
        switch (step)
        {
            case "devices":
                RefreshDevices();
                break;
            case "click":
            // Both steps toggle the click, so "stop-click" stops only a click that is running and
            // starts one otherwise.
            case "stop-click":
                ToggleDiagnostic(DiagnosticMode.Click);
                break;
            // The text after the five-character prefix names the role, so "solo:under" passes
            // "under". An unmatched name unchecks the current solo.
            case var s when s.StartsWith("solo:"):
                var box = SoloFor(s[5..]);
                if (box is null) // no matching role: all outputs
                {
                    if (selectedSolo is not null)
                        selectedSolo.Checked = false;
                }
                else
                    box.Checked = true;
                break;
            case var s when s.StartsWith("rear-left-delay:"):
                // The text after the sixteen-character prefix is parsed, so "rear-left-delay:12"
                // sets 12. Non-numeric text throws.
                rearLeftDelay.Value = int.Parse(s[16..]);
                break;
            case "wired":
                StartRouting();
                break;
            case "stop-wired":
                StopRouting();
                break;
        }
        // `DoEvents` with short sleeps lets timers and queued handlers run before the state is
        // read.
        long wait = Environment.TickCount64 + 400;
        while (Environment.TickCount64 < wait)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
        UpdateSpatialOwnership();
        return (router.IsRunning, calibrationRouting, diagnosticPlayer?.Mode == DiagnosticMode.Click,
            startButton.Text, lastClickRefusal);
    }

    /// <summary>
    /// Acts only while a click is playing. A route the user started is rebuilt before the click
    /// restarts, while a route that existed only for the click is left to `StartClickThroughLite`
    /// to rebuild.
    /// </summary>
    private void RestartClickPath()
    {
        if (diagnosticPlayer?.Mode != DiagnosticMode.Click)
        {
            return;
        }

        // The running state is captured before `StopDiagnostics`, because that call can stop the
        // router.
        var wasRunning = router.IsRunning && !calibrationRouting;
        StopDiagnostics();
        if (wasRunning)
        {
            StartRouting();
        }
        StartClickThroughLite();
    }

    /// <summary>
    /// `StopDiagnostics` clears the player, so `ToggleDiagnostic` starts the same mode fresh
    /// instead of treating the call as a stop.
    /// </summary>
    private void RestartDiagnosticIfRunning()
    {
        if (diagnosticPlayer is null)
        {
            return;
        }

        var mode = diagnosticPlayer.Mode;
        StopDiagnostics();
        ToggleDiagnostic(mode);
    }

    /// <summary>
    /// Spatial Live republishes its controls, and a Lite route running alongside it gets a
    /// debounced restart.
    /// </summary>
    private void LiveRouteChanged()
    {
        // In Spatial Live the native engine owns the slot, so changing the
        // Wired Stereo route must NOT tear down the live graph.
        if (spatialAudioActive)
        {
            PublishSpatialControls();
            // With the Lite route also running, rebuild that graph (debounced)
            // so live and Lite stay aligned.
            if (integratedNativeRequested && router.IsRunning)
            {
                liteRestart.Stop();
                liteRestart.Start();
            }
            return;
        }
        if (diagnosticPlayer?.Mode == DiagnosticMode.Click)
        {
            // Stopping and restarting the timer debounces bursts of changes into a single
            // `RestartClickPath`.
            clickRestart.Stop();
            clickRestart.Start();
            return;
        }
        // Outside Spatial Live and click mode, the route and any tone are stopped and then rebuilt
        // from the current settings.
        var wasRunning = router.IsRunning;
        var diagnosticMode = diagnosticPlayer?.Mode;
        StopDiagnostics();
        if (wasRunning)
        {
            StartRouting();
        }
        if (diagnosticMode is { } mode)
        {
            ToggleDiagnostic(mode);
        }
    }
}
