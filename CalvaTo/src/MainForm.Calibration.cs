/*
 * Handles the speaker calibration: it reads the level, delay, device and location controls into a
 * CalibrationSnapshot, writes that snapshot as indented JSON, and reads it back with range checks
 * before applying it to the controls and rerouting. The last saved or loaded snapshot is kept in
 * savedCalibration, and the live controls are compared with it to show whether the calibration is
 * not saved, saved or altered. SavePreferences stores the settings, preferring that snapshot's
 * levels and device ids over the previously stored settings. CurrentSpeakerLayout turns the
 * controls into the output list, and applies location, gain and shaker rules only when the list is
 * built for routing. Combo boxes keep a device that is not connected as an "UNAVAILABLE • id"
 * string item, so its id survives.
 */
using System.Threading.Channels;
using System.Runtime.InteropServices;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Text.Json;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using CalvaTo.Licensing;
using Microsoft.Web.WebView2.WinForms;

namespace CalvaTo;

sealed partial class MainForm : Form
{
    /// <summary>
    /// Tries to update delays in the running router without rebuilding the route. This is only
    /// attempted while spatial audio is off and diagnostics are idle or in click mode. Every other
    /// case runs LiveRouteChanged: the router is stopped, SetDelays returns false, or it throws
    /// InvalidOperationException.
    /// </summary>
    void DelayChanged()
    {
        if (router.IsRunning && !spatialAudioActive
            && diagnosticPlayer?.Mode is null or DiagnosticMode.Click)
        {
            try
            {
                // Delays are keyed by output setting id. If two targets share an id, the later
                // delay wins.
                var delays = new Dictionary<string, int>();
                foreach (var target in RoutingTargets())
                    delays[target.Setting.Id] = target.Setting.DelayMs;

                if (router.SetDelays(delays))
                {
                    // The click is requested only after the delays were taken in place. The early
                    // return skips the full route rebuild.
                    diagnosticPlayer?.ClickSoon();
                    return;
                }
            }
            catch (InvalidOperationException)
            {
                // Fall through to the restart path below.
            }
        }
        LiveRouteChanged();
    }

    bool SaveCalibration()
    {
        // The source must be a real endpoint, not the disabled or unavailable string item.
        // ValidateSpatialDevices dereferences the source without a null check, so this test has to
        // come first.
        if (sourceBox.SelectedItem is not AudioEndpoint) { MessageBox.Show(this, "Select the required Front / Capture Source first.", "Save calibration", MessageBoxButtons.OK, MessageBoxIcon.Information); return false; }
        if (!ValidateSpatialDevices(sourceBox.SelectedItem as AudioEndpoint, leftBox.SelectedItem as AudioEndpoint,
            rightBox.SelectedItem as AudioEndpoint, underseatBox.SelectedItem as AudioEndpoint))
            return false;
        using var dialog = new SaveFileDialog
        {
            Title = "Save CalvaTo calibration",
            Filter = "CalvaTo calibration (*.calvato.json)|*.calvato.json",
            DefaultExt = "calvato.json",
            AddExtension = true,
            FileName = "CalvaTo Calibration.calvato.json"
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return false;
        try
        {
            // Any I/O or serialization failure is reported to the user. The false result means no
            // file was written and the saved state is unchanged.
            WriteCalibration(dialog.FileName);
            SetStatus("Speaker calibration saved", router.IsRunning);
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Calibration could not be saved", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
    }

    void WriteCalibration(string path)
    {
        // The fifth slot is brought up to date first, so the snapshot holds what SavePreferences
        // and the screen will see.
        SyncAdditionalOutput();
        var profile = CurrentCalibration();
        File.WriteAllText(path, JsonSerializer.Serialize(profile, new JsonSerializerOptions { WriteIndented = true }));
        // The snapshot becomes the saved baseline only after the file write succeeded. A failed
        // write keeps the previous baseline.
        savedCalibration = profile;
        // Makes the next SavePreferences keep the live primary rows instead of restoring
        // persistedPrimaryOutputs. SavePreferences clears the flag again.
        calibrationLayoutCommitted = true;
        SavePreferences();
        RefreshCalibrationState();
        if (RemembersCalibration) CalibrationMemory.Remember(path);
    }

    void LoadCalibration()
    {
        using var dialog = new OpenFileDialog { Title = "Load CalvaTo calibration", Filter = "CalvaTo calibration (*.calvato.json)|*.calvato.json" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            LoadCalibrationFile(dialog.FileName);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Calibration could not be loaded", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// True when no startup profile path was given and persistence isn't suppressed, or when the
    /// test flag forces it.
    /// </summary>
    bool RemembersCalibration =>
        (startupProfilePath is null && !suppressPersistence) || RememberCalibrationForTest;

    /// <summary>Loads a calibration file and remembers it for the next start.</summary>
    internal void LoadCalibrationFile(string path)
    {
        // ReadCalibration throws before any control changes, so a rejected file leaves the form
        // untouched. The path is remembered only after the apply succeeds.
        ApplyCalibration(ReadCalibration(path));
        if (RemembersCalibration)
            CalibrationMemory.Remember(path);
    }

    /// <summary>Reloads the last calibration file, when there is one and it still reads.</summary>
    internal bool RestoreLastCalibration()
    {
        // Returns false without throwing when there is no remembered path, when the file is gone,
        // or when reading or applying fails. The last two cases are logged.
        var path = CalibrationMemory.Recall();
        if (path is null)
            return false;
        if (!File.Exists(path))
        {
            CalibrationMemory.Log("start: the last calibration is missing, starting normally: " + path);
            return false;
        }
        try
        {
            var calibration = ReadCalibration(path);
            ApplyCalibration(calibration);
            CalibrationMemory.Log("start: loaded the last calibration " + path);
            SetStatus("Last calibration loaded • " + Path.GetFileName(path), router.IsRunning);
            return true;
        }
        catch (Exception exception)
        {
            CalibrationMemory.Log($"start: the last calibration could not be read, starting normally: {path} ({exception.GetType().Name}: {exception.Message})");
            return false;
        }
    }

    CalibrationSnapshot ReadCalibration(string path)
    {
        // Control bounds are decimal for the numeric boxes, so the int value is compared as
        // decimal; slider bounds convert implicitly.
        static bool In(int v, decimal min, decimal max) => v >= min && v <= max;
        // Uses default JsonSerializer options, the same ones WriteCalibration uses, so property
        // names match what was written.
        var profile = JsonSerializer.Deserialize<CalibrationSnapshot>(File.ReadAllText(path))!;
        // All eight numeric fields must fit the current control ranges, or the whole file is
        // rejected. For example, a LeftDelay above rearLeftDelay.Maximum fails here. Fifth-output
        // values and the front delay are not checked here; they are clamped when applied.
        if (In(profile.MasterLevel, masterVolumeSlider.Minimum, masterVolumeSlider.Maximum) && In(profile.RearLevel, rearVolumeSlider.Minimum, rearVolumeSlider.Maximum) &&
            In(profile.RearBalance, balanceSlider.Minimum, balanceSlider.Maximum) && In(profile.VerticalLevel, verticalVolumeSlider.Minimum, verticalVolumeSlider.Maximum) &&
            In(profile.OutputBuffer, latencyBox.Minimum, latencyBox.Maximum) && In(profile.LeftDelay, rearLeftDelay.Minimum, rearLeftDelay.Maximum) &&
            In(profile.RightDelay, rearRightDelay.Minimum, rearRightDelay.Maximum) && In(profile.VerticalDelay, verticalDelay.Minimum, verticalDelay.Maximum))
            return profile;
        throw new ArgumentOutOfRangeException(nameof(path), "A level or delay in this calibration file is outside CalvaTo's range.");
    }

    void ApplyCalibration(CalibrationSnapshot profile)
    {
        // These values were range-checked in ReadCalibration, so the Value setters won't throw
        // ArgumentOutOfRangeException.
        masterVolumeSlider.Value = profile.MasterLevel;
        rearVolumeSlider.Value = profile.RearLevel;
        balanceSlider.Value = profile.RearBalance;
        verticalVolumeSlider.Value = profile.VerticalLevel;
        latencyBox.Value = profile.OutputBuffer;
        rearLeftDelay.Value = profile.LeftDelay;
        rearRightDelay.Value = profile.RightDelay;
        verticalDelay.Value = profile.VerticalDelay;
        // The source falls back to another device when its id is not present. The other three
        // boxes fall back to the disabled item.
        SelectSourceOrDefault(profile.SourceDeviceId);
        SelectDeviceById(leftBox, profile.LeftDeviceId);
        SelectDeviceById(rightBox, profile.RightDeviceId);
        SelectDeviceById(underseatBox, profile.UnderseatDeviceId);

        // Files without a fifth-output section leave the current fifth output as it is. Tracking
        // is suppressed and then restored to its earlier value in finally, so an outer suppression
        // survives.
        if (profile.Fifth is { } fifth)
        {
            bool was = suppressCalibrationTracking;
            suppressCalibrationTracking = true;
            try
            {
                // Creates the first additional slot when none exists, so index 0 below is valid.
                if (additionalOutputs.Count == 0)
                    additionalOutputs.Add(new PhysicalOutputSetting { Id = "additional-1", Name = "Fifth Output" });
                var output = additionalOutputs[0];
                output.EndpointId = fifth.EndpointId;
                output.GainPercent = fifth.GainPercent;
                output.DelayMs = fifth.DelayMs;
                output.Muted = fifth.Muted;
                output.Enabled = fifth.Enabled;
                output.DefaultMix = fifth.Mix;
                // Pins the enabled state from the file. Otherwise SyncAdditionalOutput would
                // derive it from the combo box selection.
                additionalEnabledOverride = fifth.Enabled;
                SelectRetainingMissing(additionalBox, fifth.EndpointId);
                // Clamped because fifth values skip the range check. For example, 800 ms becomes
                // 500 and a gain of 150 becomes 100.
                additionalDelay.Value = Math.Clamp(fifth.DelayMs, 0, 500);
                fifthLevelSlider.Value = Math.Clamp(fifth.GainPercent, 0, 100);
                // The percentage label is set by hand to match the clamped slider value.
                fifthLevelValue.Text = $"{fifthLevelSlider.Value}%";
                fifthMute.Checked = fifth.Muted;
            }
            finally { suppressCalibrationTracking = was; }
        }
        // A capture device that is not connected stays selected as an unavailable entry, so its id
        // is kept.
        SelectRetainingMissing(captureInputBox, profile.CaptureSourceDeviceId);
        {
            bool was = suppressCalibrationTracking;
            suppressCalibrationTracking = true;
            try
            {
                frontDelay.Value = Math.Clamp(profile.FrontDelay, 0, 500);
                // Five location slots are decoded, in the order front, rear left, rear right,
                // under, fifth. This is the same row order CurrentSpeakerLayout uses for the first
                // four.
                var loaded = SpeakerLocations.Decode(profile.Locations, 5);
                SetLocation(frontLocationBox, loaded[0]);
                SetLocation(rearLeftLocationBox, OwnAsDefault(loaded[1], SpeakerLocation.RearLeft));
                SetLocation(rearRightLocationBox, OwnAsDefault(loaded[2], SpeakerLocation.RearRight));
                SetLocation(underLocationBox, OwnAsDefault(loaded[3], SpeakerLocation.Lower));
                SetLocation(fifthLocationBox, loaded[4]);
                // Runs after the fifth location box is set, so the stored fifth output picks up
                // the loaded location.
                SyncAdditionalOutput();
            }
            finally { suppressCalibrationTracking = was; }
        }
        UpdateFrontRowAvailability();
        // The baseline is the file's snapshot, not a re-read of the controls. If a device fell
        // back to another one, CurrentCalibration differs and the label shows CALIBRATION ALTERED.
        savedCalibration = profile;
        calibrationLayoutCommitted = true;
        RefreshCalibrationState();
        LiveRouteChanged();
    }

    void SelectSourceOrDefault(string? id)
    {
        var items = sourceBox.Items.OfType<AudioEndpoint>().ToList();
        // Fallback chain: the saved id, then the Windows default device, then the first listed
        // device. With an empty list the current selection is left unchanged.
        var chosen = items.FirstOrDefault(x => x.Device.ID == id)
            ?? items.FirstOrDefault(x => x.Device.ID == windowsDefaultId)
            ?? items.FirstOrDefault();
        if (chosen is null) return;
        // Logged only when a non-null saved id had to be replaced.
        if (chosen.Device.ID != id && id != null)
            FocusWatch.Note("calibration: its Source device is not connected; using " + chosen.Device.FriendlyName + " instead");
        sourceBox.SelectedItem = chosen;
    }

    /// <summary>
    /// Any id with no matching endpoint, including null, selects the DisabledOutput item. If the
    /// box has no such item, the selection becomes null.
    /// </summary>
    static void SelectDeviceById(ComboBox box, string? id)
        => box.SelectedItem = box.Items.OfType<AudioEndpoint>().FirstOrDefault(item => item.Device.ID == id)
            ?? box.Items.Cast<object>().FirstOrDefault(item => item?.ToString() == DisabledOutput);

    void SavePreferences()
    {
        var captured = savedCalibration;
        var layout = CurrentSpeakerLayout(forRouting: false);
        // Without a committed calibration layout, each primary row is replaced by a copy of its
        // last persisted row, so unsaved calibration edits are not stored. Only the front row's
        // IsSource follows the live capture state.
        if (!calibrationLayoutCommitted)
            for (var i = 0; i < layout.Count; i++)
                if (persistedPrimaryOutputs.FirstOrDefault(x => x.Id == layout[i].Id) is { } saved)
                {
                    var value = saved.Copy();
                    if (value.Id == "front-stereo")
                        value.IsSource = layout[i].IsSource;
                    layout[i] = value;
                }
        var outputSettings = new UserSettings
        {
            LayoutVersion = 2,
            Outputs = layout,
            RearLevel = captured?.RearLevel ?? savedSettings.RearLevel,
            MasterLevel = captured?.MasterLevel ?? savedSettings.MasterLevel,
            VerticalLevel = captured?.VerticalLevel ?? savedSettings.VerticalLevel,
            RearBalance = captured?.RearBalance ?? savedSettings.RearBalance,
            OutputBuffer = captured?.OutputBuffer ?? savedSettings.OutputBuffer,
            LeftDelay = captured?.LeftDelay ?? savedSettings.LeftDelay,
            RightDelay = captured?.RightDelay ?? savedSettings.RightDelay,
            VerticalDelay = captured?.VerticalDelay ?? savedSettings.VerticalDelay,
            FrontDelay = captured?.FrontDelay ?? savedSettings.FrontDelay,
            CalibrationSaved = captured is not null,
            YellowTheme = yellowThemeBox.Checked,
            ThemePreferenceSet = true,
            KeepSpeakersAwake = keepSpeakersAwake,
            CaptureSourceDeviceId = CaptureSourceSetting(),
            // A device id missing from the saved calibration falls back to the id
            // stored in the settings.
            SourceDeviceId = captured?.SourceDeviceId ?? savedSettings.SourceDeviceId,
            LeftDeviceId = captured?.LeftDeviceId ?? savedSettings.LeftDeviceId,
            RightDeviceId = captured?.RightDeviceId ?? savedSettings.RightDeviceId,
            UnderseatDeviceId = captured?.UnderseatDeviceId ?? savedSettings.UnderseatDeviceId
        };
        SettingsStore.Save(outputSettings);
        // Copies of the four primary rows just stored become the fallback for later saves. The
        // commit flag is then cleared.
        persistedPrimaryOutputs = layout.Where(
            x => x.Id is "front-stereo" or "rear-left" or "rear-right" or "under").Select(x => x.Copy()).ToList();
        calibrationLayoutCommitted = false;
    }

    List<PhysicalOutputSetting> CurrentSpeakerLayout(bool forRouting = true)
    {
        SyncAdditionalOutput();
        var volume = masterVolumeSlider.Value;
        var rear = rearVolumeSlider.Value;
        // Balance lowers only one side. With rear 80 and balance 30, left gets (100-30)/100 × 80 =
        // 56 and right keeps 80. With balance -20, right gets 64.
        var leftScale = balanceSlider.Value > 0 ? (100f - balanceSlider.Value) / 100f : 1f;
        var rightScale = balanceSlider.Value < 0 ? (100f + balanceSlider.Value) / 100f : 1f;
        var list = new List<PhysicalOutputSetting>
        {
            new() { Id = "front-stereo", Name = "Front Stereo", Role = "Front", IsSource = CaptureSourceSetting() is null,
                EndpointId = (sourceBox.SelectedItem as AudioEndpoint)?.Device.ID ?? savedSettings.SourceDeviceId
                             ?? DisabledOutput, DefaultMix = DefaultMixRoute.Stereo, GainPercent = CaptureSourceSetting() is null ? volume : 100 },
            new() { Id = "rear-left", Name = "Rear Left", Role = "Rear Left", EndpointId = SelectedDeviceSetting(leftBox),
                DefaultMix = DefaultMixRoute.Left, GainPercent = Math.Clamp((int)(rear * leftScale), 0, 100), DelayMs = (int)rearLeftDelay.Value,
                Enabled = leftBox.SelectedItem is AudioEndpoint },
            new() { Id = "rear-right", Name = "Rear Right", Role = "Rear Right", EndpointId = SelectedDeviceSetting(rightBox),
                DefaultMix = DefaultMixRoute.Right, GainPercent = Math.Clamp((int)(rear * rightScale), 0, 100), DelayMs = (int)rearRightDelay.Value,
                Enabled = rightBox.SelectedItem is AudioEndpoint },
            new() { Id = "under", Name = "Under", Role = "Under", EndpointId = SelectedDeviceSetting(underseatBox),
                DefaultMix = DefaultMixRoute.Mono, GainPercent = verticalVolumeSlider.Value, DelayMs = (int)verticalDelay.Value,
                Enabled = underseatBox.SelectedItem is AudioEndpoint, Z = -0.5f }
        };

        // The knobs set where each speaker lands; the routing uses what lands there.
        var knobs = CurrentLocations();
        // Only the four primary rows take knob locations here. The fifth output gets its location
        // in SyncAdditionalOutput.
        for (var i = 0; i < 4; i++)
            list[i].Location = knobs[i];

        // SavePreferences passes false, so stored rows keep their raw gains and mixes. Only the
        // routing list gets location-based remapping.
        if (forRouting)
        {
            void Authority(PhysicalOutputSetting o)
            {
                if (o.IsSource) return;                 // carries its own level and delay
                // The front delay control applies only to a front row that isn't the capture
                // source.
                o.DelayMs = (int)frontDelay.Value;
                if (o.Location == SpeakerLocation.Original) return;
                o.DefaultMix = SpeakerLocations.Mix(o.Location);
                o.GainPercent = RowGain(o.Id, o.Location, o.GainPercent, 100);
            }
            // Rear and under rows keep their own mix and gain at the Original location. Otherwise
            // they are remapped with an own level of 100.
            void Pair(PhysicalOutputSetting o, int ownLevel)
            {
                if (o.Location == SpeakerLocation.Original) return;
                o.DefaultMix = SpeakerLocations.Mix(o.Location);
                o.GainPercent = RowGain(o.Id, o.Location, o.GainPercent, ownLevel);
            }

            Authority(list[0]);
            for (var i = 1; i < 4; i++)
                Pair(list[i], 100);
        }
        // Additional outputs are copied, so routing adjustments never change the stored
        // additionalOutputs. Their own level comes from OwnLevel, which SyncAdditionalOutput sets
        // from the fifth slider.
        list.AddRange(additionalOutputs.Select(x =>
        {
            var copy = x.Copy();
            if (forRouting && copy.Location != SpeakerLocation.Original)
            {
                copy.DefaultMix = SpeakerLocations.Mix(copy.Location);
                copy.GainPercent = RowGain(copy.Id, copy.Location, copy.GainPercent, copy.OwnLevel);
            }
            return copy;
        }));
        if (forRouting)
        {
            var sourceActive = CaptureSourceSetting() is not null;
            var mode = ShakerKnob();
            // Runs after the location remapping, so for treated outputs the shaker mix and knob
            // level replace any location-based values.
            foreach (var output in list)
            {
                if (!ShakerRule.Treated(output, sourceActive))
                    continue;
                // Shaker outputs play a mono mix at the knob's level.
                output.DefaultMix = DefaultMixRoute.Mono;
                output.GainPercent = mode;
            }
        }
        return list;
    }

    void SyncAdditionalOutput()
    {
        // Makes sure slot 0 exists, then copies the fifth-output controls into it. Any further
        // additional outputs are disabled, so at most the first one is active.
        var first = additionalOutputs.FirstOrDefault();
        if (first is null)
        {
            first = new PhysicalOutputSetting { Id = "additional-1", Name = "Additional Output", Role = "Additional", DefaultMix = DefaultMixRoute.Mono };
            additionalOutputs.Insert(0, first);
        }
        ShakerRule.PinFifthId(additionalOutputs);
        first.EndpointId = SelectedDeviceSetting(additionalBox);
        // The override wins when set. Otherwise the output is enabled for a real endpoint or an
        // unavailable placeholder, because ?? binds looser than || and &&.
        first.Enabled = additionalEnabledOverride
            ?? additionalBox.SelectedItem is AudioEndpoint
               || additionalBox.SelectedItem is string s && s.StartsWith("UNAVAILABLE • ");
        first.DelayMs = (int)additionalDelay.Value;
        first.GainPercent = fifthLevelSlider.Value;
        first.Muted = fifthMute.Checked;
        first.DelayInProvider = true;
        first.Location = LocationOf(fifthLocationBox);
        first.OwnLevel = fifthLevelSlider.Value;
        foreach (var extra in additionalOutputs.Skip(1)) extra.Enabled = false;
    }

    void ManageOutputs()
    {
        StopDiagnostics();
        SyncAdditionalOutput();
        // The dialog sees only the first additional output. Single below throws unless exactly one
        // output comes back.
        using var dialog = new OutputLayoutForm(additionalOutputs.Take(1), activeEndpoints, (int)latencyBox.Value, false);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        var chosen = dialog.Result.Single();
        var output = chosen.Copy();
        // Slot 0 is replaced by a copy, so later control edits don't change the dialog's result
        // object.
        additionalOutputs[0] = output;
        ShakerRule.PinFifthId(additionalOutputs);
        additionalEnabledOverride = output.Enabled;
        // Suppressed while the controls are updated, then CalibrationChanged runs once after
        // saving and rerouting.
        suppressCalibrationTracking = true;
        // Each control change can sync the live output from the controls not yet set, so the
        // values are read from the dialog's own copy.
        SelectRetainingMissing(additionalBox, chosen.EndpointId);
        additionalDelay.Value = Math.Clamp(chosen.DelayMs, 0, 500);
        fifthLevelSlider.Value = Math.Clamp(chosen.GainPercent, 0, 100);
        fifthLevelValue.Text = $"{fifthLevelSlider.Value}%";
        fifthMute.Checked = chosen.Muted;
        suppressCalibrationTracking = false;
        manageOutputsButton.Text = additionalOutputs.Count == 0 ? "+ ADD OUTPUT" : $"OUTPUTS +{additionalOutputs.Count}";
        SavePreferences();
        LiveRouteChanged();
        CalibrationChanged();
    }

    void CalibrationChanged()
    {
        // Skipped while controls are set programmatically, so a load or dialog apply does not
        // refresh state for each single control change.
        if (suppressCalibrationTracking) return;
        RefreshCalibrationState();
        PublishSpatialControls();
    }
    void RefreshCalibrationState()
    {
        var current = CurrentCalibration();
        // Three states: no baseline (not saved), a snapshot that Equals the baseline (saved), or a
        // differing one (altered). The save button border is highlighted unless the state is
        // saved.
        var unchanged = savedCalibration is CalibrationSnapshot s && current.Equals(s);
        calibrationStateLabel.Text = savedCalibration is null ? "CALIBRATION NOT SAVED" : unchanged ? "CALIBRATION SAVED" : "CALIBRATION ALTERED";
        calibrationStateLabel.ForeColor = savedCalibration is null ? TextMuted : unchanged ? Accent : Color.FromArgb(235, 72, 62);
        saveCalibrationButton.BackColor = Field;
        saveCalibrationButton.FlatAppearance.BorderColor = unchanged ? Border : Accent;
        saveCalibrationButton.ForeColor = TextMain;
    }

    /// <summary>
    /// The fifth output is read from the stored first additional output, but its endpoint and delay
    /// are read from the controls.
    /// </summary>
    CalibrationSnapshot CurrentCalibration() => new(
        masterVolumeSlider.Value, rearVolumeSlider.Value, balanceSlider.Value, verticalVolumeSlider.Value, (int)latencyBox.Value,
        (int)rearLeftDelay.Value, (int)rearRightDelay.Value, (int)verticalDelay.Value,
        (sourceBox.SelectedItem as AudioEndpoint)?.Device.ID, SelectedDeviceSetting(leftBox),
        SelectedDeviceSetting(rightBox), SelectedDeviceSetting(underseatBox),
        FifthCalibration.From(additionalOutputs.FirstOrDefault(), SelectedDeviceSetting(additionalBox), (int)additionalDelay.Value),
        CaptureSourceSetting(), (int)frontDelay.Value,
        // Where each speaker lands travels with the file.
        SpeakerLocations.Encode(CurrentLocations()));

    static string SelectedDeviceSetting(ComboBox box)
    {
        // Returns the endpoint id for a real device. An unavailable placeholder keeps its id, and
        // anything else maps to DisabledOutput.
        if (box.SelectedItem is AudioEndpoint e) return e.Device.ID;
        // Preserve a configured-but-missing device ID across restarts and device refreshes.
        return box.SelectedItem is string s && s.StartsWith("UNAVAILABLE • ") ? s[14..] : DisabledOutput;
    }

    static void SelectRetainingMissing(ComboBox box, string? id)
    {
        SelectDeviceById(box, id);
        // A placeholder is added only for a non-empty id that isn't a disabled marker and didn't
        // match a connected endpoint.
        if (!string.IsNullOrEmpty(id) && id != DisabledOutput && id != "DISABLED" && box.SelectedItem is not AudioEndpoint)
        {
            var label = "UNAVAILABLE • " + id;
            box.Items.Add(label);
            box.SelectedItem = label;
        }
    }

    bool ValidateSpatialDevices(AudioEndpoint? source, AudioEndpoint? left, AudioEndpoint? right, AudioEndpoint? underseat)
    {
        // The source is required and its non-null state is assumed; the optional outputs are added
        // only when selected.
        var assigned = new List<(string Name, MMDevice Device)> { ("Front / Source", source!.Device) };
        if (left is not null) assigned.Add(("Rear Left", left.Device));
        if (right is not null) assigned.Add(("Rear Right", right.Device));
        if (underseat is not null) assigned.Add(("Underseat", underseat.Device));

        // Outputs are grouped by Windows device id, and only the first duplicated group is
        // reported. For example, Rear Left and Rear Right on one device yields "Rear Left and Rear
        // Right currently use…".
        var duplicate = assigned.GroupBy(x => x.Device.ID).FirstOrDefault(group => group.Count() > 1);
        if (duplicate is null) return true;
        var names = string.Join(" and ", duplicate.Select(x => x.Name));
        MessageBox.Show(this, names + " currently use the same Windows audio device. Choose a different device for each output.",
            "Duplicate output device", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return false;
    }

    static void Fill(ComboBox box, IEnumerable<AudioEndpoint> items)
    {
        box.Items.Clear();
        foreach (var item in items) box.Items.Add(item);
        // Fill selects the first device only when there is one. FillOptional always puts
        // DisabledOutput first and selects it.
        if (box.Items.Count > 0) box.SelectedIndex = 0;
    }

    static void FillOptional(ComboBox box, IEnumerable<AudioEndpoint> items)
    {
        box.Items.Clear();
        box.Items.Add(DisabledOutput);
        foreach (var item in items) box.Items.Add(item);
        box.SelectedIndex = 0;
    }

    /// <summary>
    /// Null means no capture source, in which case the front speaker acts as the source in
    /// CurrentSpeakerLayout. An unavailable placeholder still counts as a capture source.
    /// </summary>
    string? CaptureSourceSetting()
    {
        if (captureInputBox.SelectedItem is AudioEndpoint e) return e.Device.ID;
        return captureInputBox.SelectedItem is string s && s.StartsWith("UNAVAILABLE • ") ? s[14..] : null;
    }
}
