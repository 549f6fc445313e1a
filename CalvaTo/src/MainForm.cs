/*
 * Builds the main routing window and keeps its many controls in step with saved settings and the
 * audio router. The constructor splits saved outputs into the four fixed primary rows and any
 * additional outputs, copies saved values into the controls (clamping each to its control's
 * range), then hooks nearly every control change to UpdateLevels or a narrower handler. On Load it
 * refreshes devices, restores calibration, applies the theme and arranges the window, then starts
 * the ownership and source-delay timers. Whether capture is native (CaptureSourceSetting returns
 * non-null) decides row 1's enabled state, its label text, its delay contribution and which shaker
 * knob gets capped. ArrangeWindow lays out the main panel and a 70-pixel footer by hand from the
 * client size.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using NAudio.CoreAudioApi;
using CalvaTo.Spatial;

namespace CalvaTo;

internal sealed partial class MainForm : Form
{
    private const string DisabledOutput = "NONE";

    private readonly ComboBox sourceBox = NewComboBox();
    private readonly ComboBox leftBox = NewComboBox();
    private readonly ComboBox rightBox = NewComboBox();
    private readonly ComboBox underseatBox = NewComboBox();
    private readonly ComboBox additionalBox = NewComboBox();
    /// <summary>
    /// Level for the fifth row, 0 to 100; the constructor overwrites the designer value with the
    /// first additional output's saved gain, or 75 when none exists.
    /// </summary>
    private readonly TrackBar fifthLevelSlider = new()
    {
        Minimum = 0, Maximum = 100, Value = 100, TickStyle = TickStyle.None,
        AutoSize = false, Width = 92, Height = 28, BackColor = Back
    };
    private readonly Label fifthLevelValue = NewValueLabel("100%");
    private readonly System.Windows.Forms.CheckBox fifthMute = NewSoloButton("MUTE");
    private readonly ComboBox captureInputBox = NewComboBox();
    /// <summary>
    /// Output buffer range is 10 to 200, and the constructor clamps the saved OutputBuffer into it,
    /// so a saved 5 opens as 10 and a saved 300 as 200.
    /// </summary>
    private readonly NumericUpDown latencyBox = new()
    {
        Minimum = 10, Maximum = 200, Value = 20, Width = 86, Height = 32,
        BackColor = Field, ForeColor = TextMain, BorderStyle = BorderStyle.FixedSingle
    };
    private readonly ComboBox uiScaleBox = new BrandComboBox
    {
        DropDownStyle = ComboBoxStyle.DropDownList, Width = 110, Font = UiFont(20f),
        FlatStyle = FlatStyle.Flat, BackColor = Field, ForeColor = TextMain
    };
    private readonly Button refreshButton = NewButton("REFRESH", false);
    private readonly Button startButton = NewButton("START WIRED STEREO", true);
    private readonly Button spatialButton = NewButton("SPATIAL", true);
    private readonly Button toneButton = NewButton("TONE", false);
    private readonly Button clickButton = NewButton("CLICK", false);
    private readonly Button manageOutputsButton = NewButton("+ ADD OUTPUT", false);
    private readonly System.Windows.Forms.CheckBox rearLeftSolo = NewSoloButton("SOLO");
    private readonly System.Windows.Forms.CheckBox rearRightSolo = NewSoloButton("SOLO");
    private readonly System.Windows.Forms.CheckBox verticalSolo = NewSoloButton("SOLO");
    private readonly System.Windows.Forms.CheckBox additionalSolo = NewSoloButton("SOLO");
    private readonly System.Windows.Forms.CheckBox frontSolo = NewSoloButton("SOLO");
    private readonly Button saveCalibrationButton = NewButton("SAVE CALIBRATION", false);
    private readonly Button loadCalibrationButton = NewButton("LOAD CALIBRATION", false);
    private readonly NumericUpDown rearLeftDelay = NewDelayBox();
    private readonly NumericUpDown rearRightDelay = NewDelayBox();
    private readonly NumericUpDown verticalDelay = NewDelayBox();
    private readonly NumericUpDown additionalDelay = NewDelayBox();
    private readonly NumericUpDown frontDelay = NewDelayBox();
    private readonly ComboBox frontLocationBox = NewLocationBox();
    private readonly ComboBox rearLeftLocationBox = NewLocationBox();
    private readonly ComboBox rearRightLocationBox = NewLocationBox();
    private readonly ComboBox underLocationBox = NewLocationBox();
    private readonly ComboBox fifthLocationBox = NewLocationBox();
    /// <summary>
    /// Five row captions, indexed 0 to 4 in row order; UpdateRowLabels skips any entry that is
    /// still null.
    /// </summary>
    private readonly Label[] rowLabels = new Label[5];
    private string[] originalRoleTexts = new string[5];
    private readonly Label calibrationStateLabel = NewValueLabel("NOT SAVED");
    private readonly RadioButton greenThemeBox = new()
    {
        Text = "GREEN", AutoSize = true, Checked = true, BackColor = Back, ForeColor = TextMuted,
        Margin = new Padding(14, 5, 0, 0), Font = UiFont(16f, FontStyle.Bold), Cursor = Cursors.Hand
    };
    private readonly RadioButton yellowThemeBox = new()
    {
        Text = "YELLOW", AutoSize = true, BackColor = Back, ForeColor = TextMuted,
        Margin = new Padding(9, 5, 0, 0), Font = UiFont(16f, FontStyle.Bold), Cursor = Cursors.Hand
    };
    private readonly TrackBar rearVolumeSlider = new()
    {
        Minimum = 0, Maximum = 100, Value = 100, TickStyle = TickStyle.None,
        AutoSize = false, Width = 108, Height = 28, BackColor = Back, Margin = new Padding(7, 0, 3, 0)
    };
    private readonly TrackBar masterVolumeSlider = new()
    {
        Minimum = 0, Maximum = 100, Value = 100, TickStyle = TickStyle.None,
        AutoSize = false, Width = 92, Height = 28, BackColor = Back, Margin = new Padding(7, 0, 3, 0)
    };
    private readonly TrackBar verticalVolumeSlider = new()
    {
        Minimum = 0, Maximum = 100, Value = 100, TickStyle = TickStyle.None,
        AutoSize = false, Width = 92, Height = 28, BackColor = Back, Margin = new Padding(7, 0, 3, 0)
    };
    /// <summary>
    /// Rear balance runs from -100 to 100 with 0 as the centre; its value is passed straight into
    /// RowGain for every non-Original row.
    /// </summary>
    private readonly TrackBar balanceSlider = new()
    {
        Minimum = -100, Maximum = 100, Value = 0, SmallChange = 5, LargeChange = 10, TickStyle = TickStyle.None,
        AutoSize = false, Width = 108, Height = 28, BackColor = Back, Margin = new Padding(7, 0, 3, 0)
    };
    private readonly Label rearVolumeValue = NewValueLabel("100%");
    private readonly Label masterVolumeValue = NewValueLabel("100%");
    private readonly Label verticalVolumeValue = NewValueLabel("100%");
    private readonly Label balanceValue = NewValueLabel("CENTRE");
    private readonly Label statusDot = new()
    {
        Text = "●", AutoSize = true, ForeColor = TextMuted, Margin = new Padding(0, 1, 8, 0)
    };
    private readonly Label statusLabel = new()
    {
        Text = "Stopped", AutoSize = true, ForeColor = TextMuted, Margin = new Padding(0, 2, 0, 0)
    };
    private readonly AudioRouter router = new();
    private readonly CalvaTo.Live.SpatialControlChannel spatialControl;
    /// <summary>
    /// Polls UpdateSpatialOwnership four times a second once Load starts it; Load also calls it
    /// once directly so the first reading does not wait 250 ms.
    /// </summary>
    private readonly System.Windows.Forms.Timer spatialOwnershipTimer = new() { Interval = 250 };
    /// <summary>
    /// Evaluated in the field initializer, before the constructor body or Load can write settings,
    /// so it reflects whether settings existed at launch.
    /// </summary>
    private readonly bool firstRun = !SettingsStore.Exists;
    private bool safeStartMasterDone;
    internal bool RememberCalibrationForTest;
    /// <summary>
    /// Loaded once at construction; every value the constructor restores is read from this
    /// snapshot, not from later reads of the store.
    /// </summary>
    private readonly UserSettings savedSettings = SettingsStore.Load();
    private CalibrationSnapshot? savedCalibration;
    private bool calibrationLayoutCommitted;
    private List<PhysicalOutputSetting> persistedPrimaryOutputs = [];
    private bool suppressCalibrationTracking;
    private bool calibrationLoaded;
    private MMDeviceEnumerator? enumerator;
    private SpatialWorkspaceForm? spatialMixer;
    private bool integratedNativeRequested;
    private int integratedNativePid;
    private bool calibrationRouting;
    private bool integratedCapture;
    private bool wiredRequested;
    private string sourceDelayNote = "";
    private string routerStatus = "";
    private readonly SourceDelayChangeWatch sourceDelayWatch = new(1500);
    private long tapRetryAfter;
    private int tapFailures;
    /// <summary>
    /// Drives SourceDelayTick once a second; started at the end of Load.
    /// </summary>
    private readonly System.Windows.Forms.Timer sourceDelayTimer = new() { Interval = 1000 };
    /// <summary>
    /// Both 150 ms timers act as one-shot delays: each Tick handler stops its timer before doing
    /// anything, so one Start gives at most one restart.
    /// </summary>
    private readonly System.Windows.Forms.Timer liteRestart = new() { Interval = 150 };
    private readonly System.Windows.Forms.Timer clickRestart = new() { Interval = 150 };

    private SpatialEngineProofForm? engineProof;
    private OutputDiagnosticPlayer? diagnosticPlayer;

    // The single-solo contract, iron from day one (founder 2026-10-04).
    private System.Windows.Forms.CheckBox? selectedSolo;
    private bool changingSolo;

    // Scale only takes effect on the next launch (no runtime rescale
    // exists). This records what the suite is running today.
    private float appliedUiScale = 1f;

    private readonly string? startupProfilePath;
    private readonly string? spatialStateDirectory;
    private readonly bool suppressPersistence;

    /// <summary>
    /// Every saved output whose Id is not one of the four fixed primary ids; the first entry, when
    /// present, seeds all fifth-row controls.
    /// </summary>
    private readonly List<PhysicalOutputSetting> additionalOutputs;
    /// <summary>
    /// Null when no additional output was saved, because FirstOrDefault yields null and the
    /// null-conditional carries it through.
    /// </summary>
    private bool? additionalEnabledOverride;

    private List<AudioEndpoint> activeEndpoints = [];
    private bool spatialAudioActive;
    private bool arrangedOnce;
    // The one system-level mixer, kept outside the router.
    private V7SystemMaster? systemMaster;

    // Set when the window is dropped into a snap layout: layout passes are
    // deferred until the drag ends instead of redrawing mid-gesture.
    internal bool DeferLayoutWhileSizing;
    /// <summary>
    /// True only between ResizeBegin and ResizeEnd.
    /// </summary>
    private bool sizing;

    private V8Dial? dial;

    // Safe speakers (founder 2026-09-12): one toggle at the START boundary.
    private bool safeSpeakersArmed;
    internal int SafeSpeakersLowered;
    private bool keepSpeakersAwake;
    private SpeakerKeepAwake? keepAwake;
    private bool clickTestMode;
    private string? lastClickRefusal;
    private string? windowsDefaultId;

    /// <summary>
    /// Joins the router text and the source-delay note with a bullet only while the router runs and
    /// the note is non-empty; for example "Running" and "x" give "Running • x", while a stopped
    /// router shows its status alone. The running flag is passed on so SetStatus can style the
    /// line.
    /// </summary>
    private void ShowRouterStatus()
    {
        SetStatus(router.IsRunning && sourceDelayNote.Length > 0
            ? routerStatus + " • " + sourceDelayNote : routerStatus, router.IsRunning);
    }

    /// <summary>
    /// Sizes are in pixels, not points, so text size does not follow system DPI; if building a font
    /// from UiFamily throws, Segoe UI at the same size and style is used instead.
    /// </summary>
    private static Font UiFont(float pixels, FontStyle style = FontStyle.Regular)
    {
        try
        {
            return new Font(UiFamily, pixels, style, GraphicsUnit.Pixel);
        }
        catch
        {
            return new Font("Segoe UI", pixels, style, GraphicsUnit.Pixel);
        }
    }

    /// <summary>
    /// Step order matters: saved outputs must be split before any fifth-row control reads
    /// additionalOutputs, and the shaker cap runs after the vertical slider is restored so it caps
    /// the restored value rather than the designer default.
    /// </summary>
    public MainForm(string? startupProfilePath = null, bool suppressPersistence = false,
        CalvaTo.Live.SpatialControlChannel? controlChannel = null,
        string? spatialStateDirectory = null)
    {
        this.startupProfilePath = startupProfilePath;
        this.suppressPersistence = suppressPersistence;
        // A null channel is replaced with a new one, so spatialControl is never null; FormClosing
        // writes to it without a check.
        spatialControl = controlChannel ?? new CalvaTo.Live.SpatialControlChannel(null);
        this.spatialStateDirectory = spatialStateDirectory;
        var saved = SpeakerLayouts.FromSettings(savedSettings);
        // Keeps only the four fixed primary ids, each through Copy().
        persistedPrimaryOutputs = saved
            .Where(x => x.Id is "front-stereo" or "rear-left" or "rear-right" or "under")
            .Select(x => x.Copy())
            .ToList();
        // This filter is the exact complement of the one above, so each saved output lands in
        // exactly one of the two lists.
        additionalOutputs = saved
            .Where(x => x.Id is not "front-stereo" and not "rear-left" and not "rear-right" and not "under")
            .Select(x => x.Copy())
            .ToList();
        ShakerRule.PinFifthId(additionalOutputs);

        WireCaptureChanged();
        additionalEnabledOverride = additionalOutputs.FirstOrDefault()?.Enabled;
        // Falls back to 75 when there is no additional output, then clamps; a saved gain of 130
        // opens as 100.
        fifthLevelSlider.Value = Math.Clamp(additionalOutputs.FirstOrDefault()?.GainPercent ?? 75, 0, 100);
        fifthLevelValue.Text = $"{fifthLevelSlider.Value}%";
        fifthMute.Checked = additionalOutputs.FirstOrDefault()?.Muted ?? false;
        // Delays clamp to 0 to 500 ms, matching the other delay restores below; a saved -20 opens
        // as 0.
        additionalDelay.Value = Math.Clamp(additionalOutputs.FirstOrDefault()?.DelayMs ?? 0, 0, 500);
        rearVolumeSlider.Value = Math.Clamp(savedSettings.RearLevel, 0, 100);
        masterVolumeSlider.Value = Math.Clamp(savedSettings.MasterLevel, 0, 100);
        verticalVolumeSlider.Value = Math.Clamp(savedSettings.VerticalLevel, 0, 100);
        // The shaker knob opens no louder than 50%, whatever level was saved.
        CapShakerAtOpen(!string.IsNullOrEmpty(savedCalibration?.CaptureSourceDeviceId ?? savedSettings.CaptureSourceDeviceId));
        // Balance is clamped to the slider's own -100 to 100 range.
        balanceSlider.Value = Math.Clamp(savedSettings.RearBalance, -100, 100);
        latencyBox.Value = Math.Clamp(savedSettings.OutputBuffer, 10, 200);
        rearLeftDelay.Value = Math.Clamp(savedSettings.LeftDelay, 0, 500);
        rearRightDelay.Value = Math.Clamp(savedSettings.RightDelay, 0, 500);
        verticalDelay.Value = Math.Clamp(savedSettings.VerticalDelay, 0, 500);
        frontDelay.Value = Math.Clamp(savedSettings.FrontDelay, 0, 500);
        // Front and fifth rows take the saved location, or Original when none was saved, with no
        // further mapping; the three other fixed rows go through OwnAsDefault with their own
        // location.
        SetLocation(frontLocationBox, saved.FirstOrDefault(x => x.Id == "front-stereo")?.Location ?? SpeakerLocation.Original);
        SetLocation(rearLeftLocationBox, OwnAsDefault(saved.FirstOrDefault(x => x.Id == "rear-left")?.Location ?? SpeakerLocation.Original, SpeakerLocation.RearLeft));
        SetLocation(rearRightLocationBox, OwnAsDefault(saved.FirstOrDefault(x => x.Id == "rear-right")?.Location ?? SpeakerLocation.Original, SpeakerLocation.RearRight));
        SetLocation(underLocationBox, OwnAsDefault(saved.FirstOrDefault(x => x.Id == "under")?.Location ?? SpeakerLocation.Original, SpeakerLocation.Lower));
        SetLocation(fifthLocationBox, additionalOutputs.FirstOrDefault()?.Location ?? SpeakerLocation.Original);
        // Yellow wins when no theme preference was ever stored or yellow was saved, so a first run
        // opens yellow even though green is checked at creation; the next line sets green to the
        // opposite so exactly one ends up checked.
        yellowThemeBox.Checked = !savedSettings.ThemePreferenceSet || savedSettings.YellowTheme;
        keepSpeakersAwake = savedSettings.KeepSpeakersAwake;
        greenThemeBox.Checked = !yellowThemeBox.Checked;
        // Index 1 below is 175%, the second item of this list.
        uiScaleBox.Items.AddRange(["150%", "175%", "200%", "225%", "400%"]);
        uiScaleBox.SelectedIndex = 1; // 175% is the default (founder 2026-07-18)

        Text = "CalvaTo V6 (development) • Speaker Locations";
        try
        {
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        }
        catch
        {
        }
        AutoScaleMode = AutoScaleMode.None;
        // Founder review, change 1: programmatic pixels no longer rescale at
        // whatever DPI the machine reports. One correct 100%-technique layout
        // the user can multiply up with the accessibility dropdown, instead of
        // a half-scaled one they would have to divide back down.
        ClientSize = new Size(1320, 1000);
        // The window cannot shrink below 860 by 620, which keeps ArrangeWindow's client height
        // above the 70-pixel footer.
        MinimumSize = new Size(860, 620);
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Normal;
        BackColor = Back;
        ForeColor = TextMain;
        Font = UiFont(22f);

        // The window is header / control zone / footer; the footer is placed
        // at arrange time, full width, so nothing can overlap it.
        var shell = new TableLayoutPanel
        {
            Name = "MainLayout",
            Dock = DockStyle.None,
            ColumnCount = 1,
            RowCount = 2,
            BackColor = Back,
            Padding = new Padding(0)
        };
        // Header row is fixed at 104 px; the controls row takes all remaining height of the shell.
        shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 104F));
        shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        shell.Controls.Add(BuildHeader(), 0, 0);
        shell.Controls.Add(BuildControls(), 0, 1);

        var footerPanel = BuildStatusBar();
        footerPanel.Name = "SuiteFooter";
        footerPanel.Dock = DockStyle.None;
        // This 70 must match the 70 ArrangeWindow subtracts from the client height, or the footer
        // and the main layout would overlap or leave a gap.
        footerPanel.Height = 70;

        Controls.Add(shell);
        Controls.Add(footerPanel);
        refreshButton.Click += (_, _) => RefreshDevices();
        startButton.Click += (_, _) => ToggleRouter();
        sourceDelayTimer.Tick += (_, _) => SourceDelayTick();
        // The timer stops itself first so it fires only once per Start. The click path restarts
        // only if the router is still running when the tick arrives (it checks the click is on).
        clickRestart.Tick += (_, _) => { clickRestart.Stop(); if (router.IsRunning) RestartClickPath(); };
        // Same one-shot pattern as the click restart, but the restart runs only while integrated
        // capture is still usable when the tick arrives.
        liteRestart.Tick += (_, _) => { liteRestart.Stop(); if (IntegratedCaptureUsable) StartIntegratedLite(); };
        // SPATIAL opens the Spatial workspace (the window V7's Positional switch must never open).
        spatialButton.Click += (_, _) => OpenSpatialMixer();
        // Most level, delay, device and mute changes funnel into UpdateLevels, so it is the single
        // place that recomputes the live mix from the controls.
        fifthLevelSlider.ValueChanged += (_, _) => UpdateLevels();
        fifthMute.CheckedChanged += (_, _) => UpdateLevels();
        toneButton.Click += (_, _) => ToggleDiagnostic(DiagnosticMode.Tone);
        clickButton.Click += (_, _) => ToggleDiagnostic(DiagnosticMode.Click);
        // The solo contract (founder 2026-10-04): whichever SOLO is checked
        // becomes the only one.
        foreach (var box in new[] { frontSolo, rearLeftSolo, rearRightSolo, verticalSolo, additionalSolo })
            box.CheckedChanged += SoloChanged;
        saveCalibrationButton.Click += (_, _) => SaveCalibration();
        loadCalibrationButton.Click += (_, _) => LoadCalibration();
        greenThemeBox.CheckedChanged += (_, _) => ApplyTheme();
        yellowThemeBox.CheckedChanged += (_, _) => ApplyTheme();
        uiScaleBox.SelectedIndexChanged += (_, _) => ApplyUiScale();
        rearVolumeSlider.ValueChanged += (_, _) => UpdateLevels();
        masterVolumeSlider.ValueChanged += (_, _) => UpdateLevels();
        verticalVolumeSlider.ValueChanged += (_, _) => UpdateLevels();
        balanceSlider.ValueChanged += (_, _) => UpdateLevels();
        captureInputBox.SelectedIndexChanged += (_, _) => WireCaptureChanged();
        foreach (var box in new[] { frontLocationBox, rearLeftLocationBox, rearRightLocationBox, underLocationBox, fifthLocationBox })
            box.SelectedIndexChanged += (_, _) => ApplyLocationPolicy();
        frontDelay.ValueChanged += (_, _) => UpdateLevels();
        // Row-1 availability is updated before levels, so its enabled state and label already
        // match the new source when the levels are recomputed.
        sourceBox.SelectedIndexChanged += (_, _) => { UpdateFrontRowAvailability(); UpdateLevels(); };
        leftBox.SelectedIndexChanged += (_, _) => UpdateLevels();
        rightBox.SelectedIndexChanged += (_, _) => UpdateLevels();
        underseatBox.SelectedIndexChanged += (_, _) => UpdateLevels();
        additionalBox.SelectedIndexChanged += (_, _) => UpdateLevels();
        // A latency change rebuilds a running route at once, not just recorded in the levels.
        latencyBox.ValueChanged += (_, _) => { UpdateLevels(); LiveRouteChanged(); };
        rearLeftDelay.ValueChanged += (_, _) => UpdateLevels();
        rearRightDelay.ValueChanged += (_, _) => UpdateLevels();
        verticalDelay.ValueChanged += (_, _) => UpdateLevels();
        additionalDelay.ValueChanged += (_, _) => UpdateLevels();
        spatialOwnershipTimer.Tick += (_, _) => UpdateSpatialOwnership();
        // The router reports from its capture thread, so these hop to the UI thread.
        router.StatusChanged += OnRouterStatus;
        router.Failed += OnRouterFailure;
        // Losing one output leaves the other speakers playing; the status names the lost one.
        router.OutputLost += (name, _) => ShowSideStopped(name);
        // Closing first tells the control channel the window is closed, then stops the spatial
        // mixer and disposes keep-awake, dial, router and system master; the null-conditionals
        // cover objects that may never have been created.
        FormClosing += (_, _) =>
        {
            spatialControl.Write(new CalvaTo.Live.SpatialControlState { Closed = true });
            StopSpatialMixer();
            keepAwake?.Dispose();
            dial?.Dispose();
            router.Dispose();
            (systemMaster as V7SystemMaster)?.Dispose();
        };
        // Load order: layout first, then the device refresh, then calibration restore, so the
        // restore runs against a freshly listed device set; theme and arrangement follow, and the
        // timers start last.
        Load += (_, _) =>
        {
            PerformLayout();
            RefreshDevices();
            RestoreAtStart();
            ApplyTheme();
            ArrangeWindow();
            RequestPrimaryLayout();
            if (startupProfilePath is not null)
                BeginInvoke(() => OpenSpatialMixer(startupProfilePath));
            UpdateSpatialOwnership();
            spatialOwnershipTimer.Start();
            sourceDelayTimer.Start();
            // Set last in Load, so this recovery message replaces any status written by the
            // earlier steps.
            if (SettingsStore.ReadOnlyRecovery) SetStatus("Settings are unreadable/newer • read-only recovery mode", false);
        };
        // While DeferLayoutWhileSizing is on, a drag does not re-arrange on each size step (see
        // RequestPrimaryLayout); a window never arranged yet still is.
        SizeChanged += (_, _) => RequestPrimaryLayout();
        // Marks a drag in progress, which RequestPrimaryLayout consults, and notifies SizingBegin
        // listeners.
        ResizeBegin += (_, _) => { sizing = true; SizingBegin?.Invoke(this, EventArgs.Empty); };
        // The window is arranged when the drag ends.
        ResizeEnd += (_, _) =>
        {
            sizing = false;
            // With deferral off, every drag end re-arranges; with deferral on, it re-arranges only
            // if the window has never been arranged with a non-zero size.
            if (!DeferLayoutWhileSizing || !arrangedOnce)
                ArrangeWindow();
            RequestPrimaryLayout();
            SizingEnded?.Invoke();
        };
        // Start-up is over once the window shows: the safe-speaker arm starts counting from here.
        Shown += (_, _) => { RequestPrimaryLayout(); SizingBegin?.Invoke(this, EventArgs.Empty); };

        // Runs once during construction so controls reflect the restored values before the window
        // is shown; ApplyTheme runs again on Load after calibration restore.
        ApplyTheme();
        UpdateLevels();
        SetRunning(false);
        UpdateSoloAvailability();
        UpdateFrontRowAvailability();
    }

    /// <summary>
    /// Restores the last calibration only when RemembersCalibration is set, then reapplies the
    /// shaker cap against the current capture choice, since a restored calibration can raise a knob
    /// above 50.
    /// </summary>
    internal void RestoreAtStart()
    {
        if (RemembersCalibration) RestoreLastCalibration();
        CapShakerAtOpen(CaptureSourceSetting() is not null);
    }

    // The shaker knob (fifth level or vertical, as the rule answers) opens
    // no louder than 50%.
    private void CapShakerAtOpen(bool mutedSource)
    {
        // Any answer other than the fifth slider's field name selects the vertical slider. The cap
        // only lowers: 80 becomes 50, while 30 stays 30. The fifth label is refreshed either way,
        // since only that knob has its label written here.
        var knob = ShakerRule.KnobField(mutedSource) == nameof(fifthLevelSlider)
            ? fifthLevelSlider : verticalVolumeSlider;
        if (knob.Value > 50) knob.Value = 50;
        fifthLevelValue.Text = $"{fifthLevelSlider.Value}%";
    }

    // Row-1 is a setting only while capture is native: wired Stereo uses
    // the REAL Windows master, and the Per-dB row on top multiplying
    // would lie about what the row reads.
    private void UpdateFrontRowAvailability()
    {
        // Native capture means CaptureSourceSetting returns non-null; without it the front delay
        // and location are disabled.
        var native = CaptureSourceSetting() is not null;
        frontDelay.Enabled = native;
        frontLocationBox.Enabled = native;
        UpdateRowLabels();
    }

    // Row 1 reads as the Windows output while capture isn't native; the
    // rows are otherwise numbered 01-05.
    private void UpdateRowLabels()
    {
        // Only index 0 can take the two-line Windows-output caption, and only while capture is not
        // native; every other row gets a two-digit caption, so index 4 reads "Channel 05".
        for (var i = 0; i < rowLabels.Length; i++)
            if (rowLabels[i] is { } box)
                box.Text = i == 0 && CaptureSourceSetting() is null
                    ? "Channel 01\nWindows output (source)" : $"Channel {i + 1:00}";
    }

    /// <summary>
    /// Builds one assignment per row, 0 to 4. Row 0 carries the front delay only when capture is
    /// native and 0 otherwise; rows 1 to 3 carry no delay and full gain; row 4 drops its endpoint
    /// to null while muted and scales gain by the fifth slider, so 75 gives 0.75.
    /// </summary>
    private SpatialRowAssignment[] CurrentSpatialRows()
    {
        var locations = CurrentLocations();
        var native = CaptureSourceSetting() is not null;
        return
        [
            new SpatialRowAssignment(0, locations[0].ToString(), SelectedEndpointId(sourceBox), native ? (int)frontDelay.Value : 0, 1f),
            new SpatialRowAssignment(1, locations[1].ToString(), SelectedEndpointId(leftBox), 0, 1f),
            new SpatialRowAssignment(2, locations[2].ToString(), SelectedEndpointId(rightBox), 0, 1f),
            new SpatialRowAssignment(3, locations[3].ToString(), SelectedEndpointId(underseatBox), 0, 1f),
            new SpatialRowAssignment(4, locations[4].ToString(),
                fifthMute.Checked ? null : SelectedEndpointId(additionalBox),
                (int)additionalDelay.Value, fifthLevelSlider.Value / 100f)
        ];
    }

    /// <summary>
    /// Entry order matches the row indices used by CurrentSpatialRows: front, rear left, rear
    /// right, under, fifth.
    /// </summary>
    private SpeakerLocation[] CurrentLocations() =>
    [
        LocationOf(frontLocationBox), LocationOf(rearLeftLocationBox),
        LocationOf(rearRightLocationBox), LocationOf(underLocationBox),
        LocationOf(fifthLocationBox)
    ];

    /// <summary>
    /// An Original location returns originalGain untouched; any other location derives the gain
    /// from the rear, balance and vertical sliders plus ownLevel, which defaults to 100.
    /// </summary>
    private int RowGain(string rowId, SpeakerLocation location, int originalGain, int ownLevel = 100) =>
        location == SpeakerLocation.Original
            ? originalGain
            : SpeakerLocations.RowGainPercent(
                rowId, location, rearVolumeSlider.Value, balanceSlider.Value,
                verticalVolumeSlider.Value, ownLevel);

    // ONE rule, asked by both the UI mixer and the engine, gives the
    // shaker knob's live reading.
    private int ShakerKnob() =>
        ShakerRule.KnobValue(CaptureSourceSetting() is not null, fifthLevelSlider.Value,
            verticalVolumeSlider.Value, fifthMute.Checked);

    /// <summary>
    /// Builds a throwaway setting to ask the shaker rule; an Original location keeps the caller's
    /// default mix, while any other location uses the mix that location maps to.
    /// </summary>
    private bool ShakerRow(string id, SpeakerLocation location, DefaultMixRoute defaultMix) =>
        ShakerRule.Treated(new PhysicalOutputSetting
        {
            Id = id, Location = location,
            DefaultMix = location == SpeakerLocation.Original
                ? defaultMix : SpeakerLocations.Mix(location)
        }, CaptureSourceSetting() is not null);

    /// <summary>
    /// Places both panels by hand: at a 1320 by 1000 client area the layout gets 1320 by 930 at the
    /// top and the footer 1320 by 70 at y 930. It returns early if either named control is not
    /// found, and counts as arranged only when the client area is non-zero.
    /// </summary>
    private void ArrangeWindow()
    {
        var layout = Controls.Find("MainLayout", false).FirstOrDefault();
        var footer = Controls.Find("SuiteFooter", false).FirstOrDefault();
        if (layout is null || footer is null) return;

        layout.Bounds = new Rectangle(0, 0, ClientSize.Width, Math.Max(0, ClientSize.Height - 70));
        footer.Bounds = new Rectangle(0, Math.Max(0, ClientSize.Height - 70), ClientSize.Width, 70);
        footer.BringToFront();
        layout.PerformLayout();
        footer.PerformLayout();
        if (ClientSize.Width > 0 && ClientSize.Height > 0) arrangedOnce = true;
    }
}
