using NAudio.CoreAudioApi;

namespace CalvaTo;

// The window's construction (control factories, header, control zone, footer), the handlers the
// constructor wires, and the feature switches Program and the tests turn on.
internal sealed partial class MainForm : Form
{
    // ─── Control factories: called from field initializers, so static ───
    private static ComboBox NewComboBox()
    {
        var box = new BrandComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList, DrawMode = DrawMode.OwnerDrawFixed, FlatStyle = FlatStyle.Flat,
            Width = 300, BackColor = Field, ForeColor = TextMain, Font = UiFont(20f), Margin = new Padding(0, 8, 10, 0)
        };
        StyleCombo(box);
        return box;
    }

    private static Button NewButton(string text, bool primary)
    {
        var button = new Button
        {
            Text = text, AutoSize = true, Height = 44, Padding = new Padding(14, 4, 14, 4), Margin = new Padding(0, 6, 10, 0),
            FlatStyle = FlatStyle.Flat, UseVisualStyleBackColor = false, Cursor = Cursors.Hand,
            Font = UiFont(18f, FontStyle.Bold), BackColor = primary ? Accent : Field, ForeColor = primary ? Color.Black : TextMain
        };
        button.FlatAppearance.BorderColor = primary ? Accent : Border;
        button.FlatAppearance.MouseOverBackColor = primary ? AccentHover : Border;
        return button;
    }

    private static Label NewValueLabel(string text) => new()
    {
        Text = text, AutoSize = true, ForeColor = TextMain, Font = UiFont(18f, FontStyle.Bold), Margin = new Padding(4, 10, 14, 0)
    };

    private static CheckBox NewSoloButton(string text)
    {
        var box = new CheckBox
        {
            Text = text, Appearance = Appearance.Button, AutoSize = true, FlatStyle = FlatStyle.Flat, TextAlign = ContentAlignment.MiddleCenter,
            BackColor = Field, ForeColor = TextMain, Font = UiFont(16f, FontStyle.Bold), Cursor = Cursors.Hand, Margin = new Padding(0, 8, 10, 0)
        };
        box.FlatAppearance.BorderColor = Border;
        box.FlatAppearance.CheckedBackColor = Accent;
        return box;
    }

    private static NumericUpDown NewDelayBox() => new()
    {
        Minimum = 0, Maximum = 500, Value = 0, Width = 86, Height = 32, Margin = new Padding(0, 10, 10, 0),
        BackColor = Field, ForeColor = TextMain, BorderStyle = BorderStyle.FixedSingle
    };

    // Item i is SpeakerLocations.All[i]; BuildControls renames item 0 after the row's own role.
    private static ComboBox NewLocationBox()
    {
        var box = NewComboBox();
        box.Width = 230;
        box.Items.AddRange(SpeakerLocations.All.Select(SpeakerLocations.Label).Cast<object>().ToArray());
        box.SelectedIndex = 0;
        return box;
    }

    // The layout is drawn at 100% (AutoScaleMode.None): the chosen UI scale applies from the next
    // launch only, so pixels are taken as they are.
    private static int Scale(int px) => px;

    // ─── Layout ───
    private Control BuildHeader()
    {
        var header = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, BackColor = Back, WrapContents = false, Padding = new Padding(24, 26, 24, 0), Margin = new Padding(0)
        };
        var title = new Label { Text = "CALVATO", AutoSize = true, ForeColor = TextMain, Font = UiFont(34f, FontStyle.Bold), Margin = new Padding(0, 0, 18, 0) };
        header.Controls.AddRange([title, Eyebrow("SPEAKER LOCATIONS", Accent), Eyebrow("THEME", TextMuted), greenThemeBox, yellowThemeBox,
            Eyebrow("UI SCALE", TextMuted), uiScaleBox]);
        uiScaleBox.DrawMode = DrawMode.OwnerDrawFixed;
        StyleCombo((BrandComboBox)uiScaleBox);
        return header;
    }

    private Control BuildControls()
    {
        var zone = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, BackColor = Back, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            AutoScroll = true, Padding = new Padding(24, 4, 24, 4), Margin = new Padding(0)
        };
        ComboBox[] devices = [sourceBox, leftBox, rightBox, underseatBox, additionalBox];
        NumericUpDown[] delays = [frontDelay, rearLeftDelay, rearRightDelay, verticalDelay, additionalDelay];
        ComboBox[] locations = [frontLocationBox, rearLeftLocationBox, rearRightLocationBox, underLocationBox, fifthLocationBox];
        CheckBox[] solos = [frontSolo, rearLeftSolo, rearRightSolo, verticalSolo, additionalSolo];
        for (var i = 0; i < 5; i++)
        {
            rowLabels[i] = new Label
            {
                AutoSize = false, Width = 260, Height = 56, ForeColor = TextMain, Font = UiFont(17f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(0, 0, 10, 0)
            };
            // Item 0 is the row's own position: "Default (Lower)" routes as the row always did.
            var index = locations[i].SelectedIndex;
            originalRoleTexts[i] = locations[i].Items[0].ToString()!;
            locations[i].Items[0] = $"Default ({DefaultRoleNames[i]})";
            locations[i].SelectedIndex = index;
            var row = Row(rowLabels[i], devices[i], delays[i], locations[i], solos[i]);
            if (i == 4) row.Controls.AddRange([fifthLevelSlider, fifthLevelValue, fifthMute]);
            zone.Controls.Add(row);
        }
        UpdateRowLabels();
        zone.Controls.Add(Row(Eyebrow("MASTER", TextMuted), masterVolumeSlider, masterVolumeValue,
            Eyebrow("FRONT / REAR", TextMuted), rearVolumeSlider, rearVolumeValue,
            Eyebrow("L / R", TextMuted), balanceSlider, balanceValue,
            Eyebrow("UNDERSEAT", TextMuted), verticalVolumeSlider, verticalVolumeValue));
        var captureFrame = new System.Windows.Forms.Panel { Width = 354, Height = 52, BackColor = Back, Margin = new Padding(0) };
        captureFrame.Controls.Add(captureInputBox);
        StyleDivetComboBox(captureInputBox);
        zone.Controls.Add(Row(Eyebrow("CAPTURE SOURCE", TextMuted), captureFrame, Eyebrow("BUFFER MS", TextMuted), latencyBox));
        zone.Controls.Add(Row(startButton, spatialButton, toneButton, clickButton, refreshButton, manageOutputsButton));
        zone.Controls.Add(Row(saveCalibrationButton, loadCalibrationButton, calibrationStateLabel));
        RoundControl(startButton, 8);
        RoundControl(spatialButton, 8);
        manageOutputsButton.Click += (_, _) => ManageOutputs();
        return zone;
    }

    private static FlowLayoutPanel Row(params Control[] controls)
    {
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, BackColor = Back, Margin = new Padding(0, 2, 0, 2) };
        row.Controls.AddRange(controls);
        return row;
    }

    private static EyebrowLabel Eyebrow(string text, Color color) => new()
    {
        Text = text, ForeColor = color, Font = UiFont(13f, FontStyle.Bold), Width = text.Length * 12 + 12, Margin = new Padding(12, 10, 4, 0)
    };

    private Control BuildStatusBar()
    {
        var bar = new FlowLayoutPanel { BackColor = Panel, WrapContents = false, Padding = new Padding(24, 22, 24, 0) };
        statusDot.Font = UiFont(18f);
        statusLabel.Font = UiFont(18f);
        bar.Controls.AddRange([statusDot, statusLabel]);
        return bar;
    }

    // Coalesced: one arrange per burst of size changes, none while a deferred drag runs.
    private bool layoutRequested;
    private void RequestPrimaryLayout()
    {
        if (sizing && DeferLayoutWhileSizing && arrangedOnce) return;
        if (!IsHandleCreated) { ArrangeWindow(); return; }
        if (layoutRequested) return;
        layoutRequested = true;
        BeginInvoke(() => { layoutRequested = false; ArrangeWindow(); });
    }

    internal event EventHandler? SizingBegin;
    internal event Action? SizingEnded;
    internal bool Sizing => sizing;

    private void ApplyTheme()
    {
        var oldAccent = Accent;
        var oldHover = AccentHover;
        Accent = yellowThemeBox.Checked ? BrandYellow : Color.FromArgb(137, 204, 29);
        AccentHover = yellowThemeBox.Checked ? BrandYellowHover : Color.FromArgb(158, 226, 43);
        greenThemeBox.ForeColor = greenThemeBox.Checked ? TextMain : TextMuted;
        yellowThemeBox.ForeColor = yellowThemeBox.Checked ? TextMain : TextMuted;
        if (oldAccent == Accent) return;
        void Recolor(Control control)
        {
            if (control.ForeColor == oldAccent) control.ForeColor = Accent;
            if (control.BackColor == oldAccent) control.BackColor = Accent;
            if (control is ButtonBase { FlatAppearance: var flat })
            {
                if (flat.BorderColor == oldAccent) flat.BorderColor = Accent;
                if (flat.CheckedBackColor == oldAccent) flat.CheckedBackColor = Accent;
                if (flat.MouseOverBackColor == oldHover) flat.MouseOverBackColor = AccentHover;
            }
            foreach (Control child in control.Controls) Recolor(child);
        }
        Recolor(this);
        Invalidate(true);
        // Only a user's pick is saved; the constructor and Load apply the saved choice.
        if (IsHandleCreated) SavePreferences();
    }

    private void ApplyUiScale() =>
        SetStatus($"UI scale {uiScaleBox.SelectedItem} takes effect the next time CalvaTo starts", router.IsRunning);

    // ─── Handlers wired in the constructor ───
    private string appliedDelays = "", appliedRoute = "";

    // Every control change comes here: labels, live levels, then a live delay patch or a route
    // rebuild only when delays or devices really changed. Unsaved moves are not persisted.
    private void UpdateLevels()
    {
        masterVolumeValue.Text = $"{masterVolumeSlider.Value}%";
        rearVolumeValue.Text = $"{rearVolumeSlider.Value}%";
        verticalVolumeValue.Text = $"{verticalVolumeSlider.Value}%";
        fifthLevelValue.Text = $"{fifthLevelSlider.Value}%";
        balanceValue.Text = balanceSlider.Value == 0 ? "CENTRE"
            : balanceSlider.Value < 0 ? $"L {-balanceSlider.Value}%" : $"R {balanceSlider.Value}%";
        router.SetLevels(masterVolumeSlider.Value, rearVolumeSlider.Value, balanceSlider.Value, verticalVolumeSlider.Value);
        ApplyFifthLevelLive();
        var delays = $"{frontDelay.Value},{rearLeftDelay.Value},{rearRightDelay.Value},{verticalDelay.Value},{additionalDelay.Value}";
        var route = string.Join("|", SelectedDeviceSetting(sourceBox), SelectedDeviceSetting(leftBox), SelectedDeviceSetting(rightBox),
            SelectedDeviceSetting(underseatBox), SelectedDeviceSetting(additionalBox), fifthMute.Checked);
        if (route != appliedRoute)
        {
            appliedRoute = route;
            appliedDelays = delays;
            UpdateSoloAvailability();
            LiveRouteChanged();
        }
        else if (delays != appliedDelays)
        {
            appliedDelays = delays;
            DelayChanged();
        }
        CalibrationChanged();
    }

    private static readonly string[] SoloIds = ["front-stereo", "rear-left", "rear-right", "under", ShakerRule.FifthId];
    private CheckBox[] Solos => [frontSolo, rearLeftSolo, rearRightSolo, verticalSolo, additionalSolo];
    private string? SoloId => selectedSolo is null ? null : SoloIds[Array.IndexOf(Solos, selectedSolo)];

    // One SOLO at a time: the newest wins. It is handed to the router even while stopped, so
    // routing that starts later starts soloed.
    private void SoloChanged(object? sender, EventArgs e)
    {
        if (changingSolo || sender is not CheckBox box) return;
        changingSolo = true;
        try
        {
            if (box.Checked)
            {
                foreach (var other in Solos)
                    if (!ReferenceEquals(other, box)) other.Checked = false;
                selectedSolo = box;
            }
            else if (ReferenceEquals(selectedSolo, box)) selectedSolo = null;
        }
        finally { changingSolo = false; }
        router.SetSolo(SoloId);
        systemMaster?.SoloMuteSource(SoloMutesSource(router.IsRunning, router.UsingSourceDelayTap, SoloId, calibrationRouting));
        if (diagnosticPlayer?.Mode == DiagnosticMode.Click) RestartClickPath();
        else UpdateDiagnosticLevels();
    }

    // SOLO mutes the TV only while the rears play from the Source Delay tap (the loopback copy
    // would go silent with it), never for the TV's own row or the click's calibration route.
    private static bool SoloMutesSource(bool running, bool tap, string? soloRow, bool calibration) =>
        running && tap && soloRow is not null && soloRow != "front-stereo" && !calibration;

    // A SOLO needs a speaker on its row; the fifth also needs it unmuted. A disabled SOLO is off.
    private void UpdateSoloAvailability()
    {
        ComboBox[] devices = [sourceBox, leftBox, rightBox, underseatBox, additionalBox];
        for (var i = 0; i < 5; i++)
        {
            var solo = Solos[i];
            solo.Enabled = devices[i].SelectedItem is AudioEndpoint && (i < 4 || !fifthMute.Checked);
            if (!solo.Enabled && solo.Checked) solo.Checked = false;
        }
    }

    private void WireCaptureChanged()
    {
        // The router reports each capture start and stop; the master re-reads which volume the
        // capture carries, and the TV's SOLO mute follows the new tap state.
        router.CaptureChanged ??= () => OnUiThread(() =>
        {
            systemMaster?.Reapply();
            systemMaster?.SoloMuteSource(SoloMutesSource(router.IsRunning, router.UsingSourceDelayTap, SoloId, calibrationRouting));
        });
        // The constructor only wires; the rest follows a capture pick.
        if (captureInputBox.Items.Count == 0) return;
        router.MutedSource = CaptureSourceSetting() != null;
        UpdateFrontRowAvailability();
        LiveRouteChanged();
        CalibrationChanged();
    }

    private void OnUiThread(Action action)
    {
        if (!InvokeRequired) action();
        else if (IsHandleCreated) BeginInvoke(action);
    }

    private void ApplyLocationPolicy()
    {
        SyncAdditionalOutput();
        UpdateRowLabels();
        if (SpeakerLocations.Conflict(CurrentLocations()) is { } conflict) SetStatus(conflict, router.IsRunning);
        LiveRouteChanged();
        CalibrationChanged();
    }

    private void ToggleRouter()
    {
        if (router.IsRunning && !calibrationRouting) StopRouting();
        else StartRouting();
    }

    private bool IntegratedCaptureUsable => integratedNativeRequested && spatialAudioActive;

    private void StartIntegratedLite()
    {
        // UpdateSpatialOwnership starts the integrated route again with the new layout.
        router.Stop();
        UpdateSpatialOwnership();
    }

    private void StopSpatialMixer()
    {
        if (spatialMixer is { IsDisposed: false } mixer) mixer.Close();
        spatialMixer = null;
        if (engineProof is { IsDisposed: false } proof) proof.Close();
        engineProof = null;
    }

    // ─── Locations ───
    private static SpeakerLocation LocationOf(ComboBox box) =>
        box.SelectedIndex < 0 ? SpeakerLocation.Original : SpeakerLocations.All[box.SelectedIndex];

    private static void SetLocation(ComboBox box, SpeakerLocation location) =>
        box.SelectedIndex = Array.IndexOf(SpeakerLocations.All, location);

    // A row saved at its own natural position shows as "Default (<role>)"; both route the same.
    private static SpeakerLocation OwnAsDefault(SpeakerLocation saved, SpeakerLocation own) =>
        saved == own ? SpeakerLocation.Original : saved;

    // ─── Levels on the Source ───
    private float MasterRoutedGain() => systemMaster?.RoutedGain ?? masterVolumeSlider.Value / 100f;

    // What plays ON the Source: Windows already applies its own volume there once bound.
    private float MasterSourceGain() => systemMaster is { Bound: true } ? 1f : masterVolumeSlider.Value / 100f;

    // ─── Feature switches (Program) and their test hooks ───
    private bool safeStartPending;

    internal void EnableSystemMaster()
    {
        if (systemMaster is null)
        {
            systemMaster = new V7SystemMaster(masterVolumeSlider, g => router.SetMasterOverride(g),
                () => { UpdateDiagnosticLevels(); PublishSpatialControls(); })
            {
                CaptureBeforeVolume = () => router.IsRunning && router.UsingSourceDelayTap,
                Log = FocusWatch.Note
            };
            systemMaster.Reconnected = () => { if (safeStartPending) ApplySafeStartMaster(); };
            sourceBox.SelectedIndexChanged += (_, _) => BindSystemMaster();
        }
        BindSystemMaster();
    }

    private void BindSystemMaster()
    {
        systemMaster?.Bind((sourceBox.SelectedItem as AudioEndpoint)?.Device);
        ApplySafeStartMaster();
    }

    internal V7SystemMaster? SystemMasterForTest => systemMaster;

    // First run only, once per window: a Windows volume above 50 is led down to Master 50. A
    // Source volume that opens late gets it when it binds.
    private void ApplySafeStartMaster()
    {
        if (!firstRun || safeStartMasterDone) return;
        if (systemMaster is not { Bound: true }) { safeStartPending = true; return; }
        safeStartPending = false;
        safeStartMasterDone = true;
        if (masterVolumeSlider.Value > SafeStart.Master) masterVolumeSlider.Value = SafeStart.Master;
    }

    internal void EnableKeepAwake()
    {
        keepAwake ??= new SpeakerKeepAwake(KeepAwakeTargets) { Log = FocusWatch.Note };
        keepAwake.Set(keepSpeakersAwake);
    }

    internal SpeakerKeepAwake? KeepAwakeForTest => keepAwake;

    internal bool KeepSpeakersAwake
    {
        get => keepSpeakersAwake;
        set
        {
            keepSpeakersAwake = value;
            keepAwake?.Set(value);
            SavePreferences();
        }
    }

    // The speakers a keep-awake signal may reach: never the Source, the capture source, or a
    // device that also serves a row that must stay quiet (the shaker, the under row).
    internal IReadOnlyList<MMDevice> KeepAwakeTargets()
    {
        var mutedSource = CaptureSourceSetting() != null;
        var rows = CurrentSpeakerLayout(true);
        var quiet = rows.Where(r => r.Enabled && !SpeakerKeepAwake.Eligible(r, mutedSource)).Select(r => r.EndpointId).ToHashSet();
        if (SelectedEndpointId(sourceBox) is { } source) quiet.Add(source);
        if (CaptureSourceSetting() is { } capture) quiet.Add(capture);
        return rows.Where(r => SpeakerKeepAwake.Eligible(r, mutedSource) && !quiet.Contains(r.EndpointId))
            .Select(FindEndpoint).OfType<AudioEndpoint>().Select(e => e.Device)
            .GroupBy(d => d.ID).Select(g => g.First()).ToList();
    }

    internal void EnableSafeSpeakers()
    {
        foreach (var box in new[] { leftBox, rightBox, underseatBox, additionalBox })
            StyleArmedCombo((BrandComboBox)box);
    }

    internal void EnableDial(Action pushPage, bool register = true)
    {
        // Front/Rear is the rear slider. The three SOLO keys are rear left, centre (under), rear right.
        dial ??= new V8Dial(rearVolumeSlider, masterVolumeSlider, pushPage)
        {
            Solo = i => { var box = i == 0 ? rearLeftSolo : i == 1 ? verticalSolo : rearRightSolo; box.Checked = !box.Checked; }
        };
        if (!register) return;
        if (IsHandleCreated) dial.Start();
        else HandleCreated += StartDialOnceCreated;
    }

    internal V8Dial? DialForTest => dial;
}
