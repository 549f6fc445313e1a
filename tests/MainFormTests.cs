using System.Reflection;
using CalvaTo;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Tests;

// CalvaTo's main window on the stand-in endpoints: it opens, routes, plays its tone and click,
// saves and loads a calibration, keeps its settings; and the first commit's own regressions.
// The main window's tests share SettingsStore's folder and the audio statics, and they close
// message boxes: they run alone.
[CollectionDefinition("CalvaTo main window", DisableParallelization = true)]
public class MainWindowCollection { }

[Collection("CalvaTo main window")]
public class MainFormTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), "calvato-mainform-" + Guid.NewGuid().ToString("N"));

    public MainFormTests()
    {
        Directory.CreateDirectory(dir);
        SettingsStore.DirectoryOverride = Path.Combine(dir, "state");
    }

    public void Dispose()
    {
        SettingsStore.DirectoryOverride = null;
        try { Directory.Delete(dir, true); } catch { }
    }

    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
    static T F<T>(object o, string name) => (T)o.GetType().GetField(name, Any)!.GetValue(o)!;
    static object? Call(object o, string name, params object[] args) => o.GetType().GetMethod(name, Any)!.Invoke(o, args);

    static void Pump(int ms)
    {
        var until = Environment.TickCount + ms;
        while (Environment.TickCount < until) { Application.DoEvents(); Thread.Sleep(10); }
    }

    static MainForm Open()
    {
        var form = new MainForm(null, true) { ShowInTaskbar = false };
        form.Show();
        Pump(200);
        return form;
    }

    static List<AudioEndpoint> Endpoints(MainForm form) => F<ComboBox>(form, "sourceBox").Items.OfType<AudioEndpoint>().ToList();

    static void Pick(MainForm form, string box, AudioEndpoint endpoint)
    {
        var combo = F<ComboBox>(form, box);
        combo.SelectedItem = combo.Items.OfType<AudioEndpoint>().First(e => e.Device.ID == endpoint.Device.ID);
        Application.DoEvents();
    }

    // The loudest sample an endpoint plays during the next ms milliseconds, read from its loopback.
    static float Heard(MMDevice device, int ms)
    {
        float peak = 0;
        using var capture = new WasapiLoopbackCapture(device);
        capture.DataAvailable += (_, e) =>
        {
            for (var i = 0; i + 4 <= e.BytesRecorded; i += 4)
                peak = Math.Max(peak, Math.Abs(BitConverter.ToSingle(e.Buffer, i)));
        };
        capture.StartRecording();
        Pump(ms);
        capture.StopRecording();
        return peak;
    }

    [Fact]
    public void MainWindowOpensOnTheStandInEndpointsWithItsFiveRows()
    {
        using var form = Open();
        var endpoints = Endpoints(form);
        Assert.True(endpoints.Count >= 4, $"{endpoints.Count} endpoints");
        Assert.NotNull(F<ComboBox>(form, "sourceBox").SelectedItem as AudioEndpoint);
        // Each extra row offers NONE and every endpoint, and starts at NONE.
        foreach (var box in new[] { "leftBox", "rightBox", "underseatBox", "additionalBox" })
        {
            Assert.Equal(endpoints.Count + 1, F<ComboBox>(form, box).Items.Count);
            Assert.Equal("NONE", F<ComboBox>(form, box).SelectedItem);
        }
        var rows = F<Label[]>(form, "rowLabels");
        Assert.Equal(["Channel 01\nWindows output (source)", "Channel 02", "Channel 03", "Channel 04", "Channel 05"], rows.Select(r => r.Text));
        Assert.All(rows, r => Assert.True(r.Visible && r.FindForm() == form));
        Assert.Equal("Default (Lower)", F<ComboBox>(form, "underLocationBox").Items[0]);
        Assert.Equal("Default (Fifth Output)", F<ComboBox>(form, "fifthLocationBox").Items[0]);
        // The capture combo sits inside its outlined frame, 12 px in from each side.
        var capture = F<ComboBox>(form, "captureInputBox");
        Assert.True(capture.Parent!.Visible && capture.Width == capture.Parent.Width - 24, $"{capture.Bounds} in {capture.Parent.Bounds}");
    }

    [Fact]
    public void StartRoutesTheSourceToTheChosenOutputsOnly()
    {
        using var form = Open();
        var endpoints = Endpoints(form);
        var source = (AudioEndpoint)F<ComboBox>(form, "sourceBox").SelectedItem!;
        var others = endpoints.Where(e => e.Device.ID != source.Device.ID).ToList();
        Pick(form, "leftBox", others[0]);
        Pick(form, "underseatBox", others[1]);
        // Something plays on the Source, as a game would.
        using var game = new WasapiOut(source.Device, AudioClientShareMode.Shared, false, 20);
        game.Init(new SignalGenerator(48000, 2) { Frequency = 440, Gain = 0.5 }.ToWaveProvider());
        game.Play();
        F<Button>(form, "startButton").PerformClick();
        Pump(300);
        Assert.True(F<AudioRouter>(form, "router").IsRunning);
        Assert.Equal("STOP WIRED STEREO", F<Button>(form, "startButton").Text);
        Assert.True(Heard(others[0].Device, 500) > 0.01f);
        Assert.True(Heard(others[1].Device, 500) > 0.01f);
        Assert.Equal(0f, Heard(others[2].Device, 300));
        F<Button>(form, "startButton").PerformClick();
        Assert.False(F<AudioRouter>(form, "router").IsRunning);
    }

    [Fact]
    public void ToneAndClickReachTheChosenOutput()
    {
        using var form = Open();
        var source = (AudioEndpoint)F<ComboBox>(form, "sourceBox").SelectedItem!;
        var left = Endpoints(form).First(e => e.Device.ID != source.Device.ID);
        var unused = Endpoints(form).Last(e => e.Device.ID != source.Device.ID);
        Pick(form, "leftBox", left);

        F<Button>(form, "toneButton").PerformClick();
        Assert.Equal("STOP TONE", F<Button>(form, "toneButton").Text);
        Assert.True(Heard(left.Device, 400) > 0.01f);
        Assert.Equal(0f, Heard(unused.Device, 200));
        F<Button>(form, "toneButton").PerformClick();
        Assert.Null(F<OutputDiagnosticPlayer?>(form, "diagnosticPlayer"));

        // The click plays on the Source and reaches the rear through the Lite route.
        F<Button>(form, "clickButton").PerformClick();
        Assert.Equal("STOP CLICK", F<Button>(form, "clickButton").Text);
        Assert.True(Heard(left.Device, 1500) > 0.01f);
        F<Button>(form, "clickButton").PerformClick();
        Assert.False(F<AudioRouter>(form, "router").IsRunning);
    }

    [Fact]
    public void SaveAndLoadRoundTripACalibrationFile()
    {
        var file = Path.Combine(dir, "test.calvato.json");
        using var form = Open();
        var left = Endpoints(form).Last();
        Pick(form, "leftBox", left);
        F<TrackBar>(form, "masterVolumeSlider").Value = 63;
        F<TrackBar>(form, "balanceSlider").Value = -20;
        F<NumericUpDown>(form, "rearLeftDelay").Value = 120;
        F<ComboBox>(form, "underLocationBox").SelectedIndex = Array.IndexOf(SpeakerLocations.All, SpeakerLocation.Centre);
        Call(form, "WriteCalibration", file);
        Assert.Equal("CALIBRATION SAVED", F<Label>(form, "calibrationStateLabel").Text);

        F<TrackBar>(form, "masterVolumeSlider").Value = 20;
        F<TrackBar>(form, "balanceSlider").Value = 0;
        F<NumericUpDown>(form, "rearLeftDelay").Value = 0;
        F<ComboBox>(form, "leftBox").SelectedIndex = 0;
        F<ComboBox>(form, "underLocationBox").SelectedIndex = 0;
        Assert.Equal("CALIBRATION ALTERED", F<Label>(form, "calibrationStateLabel").Text);

        form.LoadCalibrationFile(file);
        Assert.Equal(63, F<TrackBar>(form, "masterVolumeSlider").Value);
        Assert.Equal("L 20%", F<Label>(form, "balanceValue").Text);
        Assert.Equal(120, F<NumericUpDown>(form, "rearLeftDelay").Value);
        Assert.Equal(left.Device.ID, (F<ComboBox>(form, "leftBox").SelectedItem as AudioEndpoint)?.Device.ID);
        Assert.Equal(SpeakerLocation.Centre, SpeakerLocations.All[F<ComboBox>(form, "underLocationBox").SelectedIndex]);
        Assert.Equal("CALIBRATION SAVED", F<Label>(form, "calibrationStateLabel").Text);
    }

    [Fact]
    public void FirstSaveOnAFreshProfileReadsSaved()
    {
        var file = Path.Combine(dir, "fresh.calvato.json");
        using var form = Open();
        Call(form, "WriteCalibration", file);
        Assert.Equal("CALIBRATION SAVED", F<Label>(form, "calibrationStateLabel").Text);
        Assert.Contains("\"Fifth\": {", File.ReadAllText(file));
    }

    [Fact]
    public void TheOutputsDialogSetsTheFifthOutputWhileRouting()
    {
        using var form = Open();
        var source = (AudioEndpoint)F<ComboBox>(form, "sourceBox").SelectedItem!;
        var others = Endpoints(form).Where(e => e.Device.ID != source.Device.ID).ToList();
        Pick(form, "leftBox", others[0]);
        F<Button>(form, "startButton").PerformClick();
        Pump(300);
        // The dialog gives the fifth output its own endpoint, 30 %, 70 ms and mute, and is saved as a user would.
        using var edit = new System.Windows.Forms.Timer { Interval = 200 };
        edit.Tick += (_, _) =>
        {
            foreach (var dialog in Application.OpenForms.OfType<OutputLayoutForm>().ToList())
            {
                edit.Stop();
                var cells = F<DataGridView>(dialog, "grid").Rows[0].Cells;
                (cells[0].Value, cells[3].Value, cells[5].Value, cells[6].Value, cells[7].Value) = (true, others[1].Device.ID, 30, 70, true);
                dialog.Controls[0].Controls[0].Controls.OfType<Button>().First(b => b.Text == "SAVE LAYOUT").PerformClick();
            }
        };
        edit.Start();
        Call(form, "ManageOutputs");
        var fifth = F<List<PhysicalOutputSetting>>(form, "additionalOutputs")[0];
        Assert.Equal((others[1].Device.ID, 30, 70, true), (fifth.EndpointId, fifth.GainPercent, fifth.DelayMs, fifth.Muted));
        Assert.Equal(30, F<TrackBar>(form, "fifthLevelSlider").Value);
        Assert.True(F<CheckBox>(form, "fifthMute").Checked);
        F<Button>(form, "startButton").PerformClick();
    }

    [Fact]
    public void ClickCalibrationMeasuresEachRearLeftDelayFromTheSavedOne()
    {
        var ids = new MMDeviceEnumerator().EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active).Select(d => d.ID).ToList();
        // The saved Rear Left delay stays at its default of 50 ms, so the baseline click run carries it.
        SettingsStore.Save(new UserSettings { SourceDeviceId = ids[0], LeftDeviceId = ids[1], RightDeviceId = ids[2], UnderseatDeviceId = ids[3] });
        var run = typeof(MainForm).Assembly.GetType("CalvaTo.CoexistenceAcceptance")!.GetMethod("ClickCalibration", BindingFlags.Static | BindingFlags.NonPublic)!;
        var output = Path.Combine(dir, "click-cal");
        Assert.True((int)run.Invoke(null, [output])! == 0, File.ReadAllText(Path.Combine(output, "click-calibration-results.txt")));
    }

    [Fact]
    public void SettingsSurviveARestart()
    {
        using (var form = Open())
        {
            F<RadioButton>(form, "greenThemeBox").Checked = true;
            form.KeepSpeakersAwake = true;
        }
        Assert.True(SettingsStore.Exists);
        using (var again = Open())
        {
            Assert.True(again.KeepSpeakersAwake);
            Assert.True(F<RadioButton>(again, "greenThemeBox").Checked);
            Assert.False(F<RadioButton>(again, "yellowThemeBox").Checked);
        }
    }

    [Fact]
    public void SettingsFromANewerOrBrokenFileAreReadOnlyAndDefault()
    {
        var path = Path.Combine(SettingsStore.SettingsDirectory, "settings.json");
        Directory.CreateDirectory(SettingsStore.SettingsDirectory);
        foreach (var text in new[] { "{\"LayoutVersion\":999,\"MasterLevel\":12}", "{ not json" })
        {
            File.WriteAllText(path, text);
            var settings = SettingsStore.Load();
            Assert.True(SettingsStore.ReadOnlyRecovery);
            Assert.Equal(50, settings.MasterLevel);
            Assert.Equal(4, SpeakerLayouts.FromSettings(SettingsStore.LoadFrom(path)).Count);
            // Nothing is written over the file the user may still need.
            SettingsStore.Save(new UserSettings { MasterLevel = 80 });
            Assert.Equal(text, File.ReadAllText(path));
        }
        File.Delete(path);
        SettingsStore.Load();
        Assert.False(SettingsStore.ReadOnlyRecovery);
    }

    [Fact]
    public void TheV7PageFallsBackToTheClassicWindowWithoutWebView2()
    {
        using var form = new MainForm(null, true) { ShowInTaskbar = false };
        // The fallback tells the user in a message box; it is closed as a user would.
        using var closer = new System.Threading.Timer(_ =>
        {
            foreach (var other in Application.OpenForms.Cast<Form>().Where(f => f.GetType().FullName!.Contains("MessageBox")).ToList())
                other.BeginInvoke(new Action(other.Close));
        }, null, 1000, 500);
        var bridge = V7Shell.Attach(form);
        form.Show();
        var until = Environment.TickCount + 5000;
        while (!bridge.PageReady.Task.IsCompleted && Environment.TickCount < until) Pump(20);
        Assert.False(bridge.PageReady.Task.Result);
        Assert.DoesNotContain(bridge.Web, form.Controls.Cast<Control>());
        Assert.True(F<ComboBox>(form, "sourceBox").Visible);
    }

    static (int Result, string[] Failed) RunRegression(string name, string outDir)
    {
        Directory.CreateDirectory(outDir);
        var type = typeof(MainForm).Assembly.GetTypes().Single(t => t.Name == name);
        var result = (int)type.GetMethod("Run", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)!.Invoke(null, [outDir])!;
        return (result, Directory.GetFiles(outDir, "*.txt").SelectMany(File.ReadAllLines).Where(l => l.StartsWith("FAIL")).ToArray());
    }

    // The first commit's own regressions, each as the program runs it.
    [Theory]
    [InlineData("CoreRegression")]
    [InlineData("LocationRegression")]
    [InlineData("FifthOutputRegression")]
    [InlineData("V851Test")]
    [InlineData("V861SoloMuteTest")]
    [InlineData("V861SoloRunTest")]
    [InlineData("V862SoloMuteTest")]
    public void FirstCommitRegressionPasses(string name)
    {
        var outDir = Path.Combine(dir, name);
        var (result, _) = RunRegression(name, outDir);
        Assert.True(result == 0, string.Join("\n", Directory.GetFiles(outDir, "*.txt").SelectMany(File.ReadAllLines).Where(l => !l.StartsWith("PASS"))));
    }

    // Regressions with checks that cannot pass here (see the mainform note); every other check passes.
    [Theory]
    // The fifth level opens capped at 50 (V8.6's rule), where this V8.1 test still expects 75 and 90.
    [InlineData("V81EngineTest", "FAIL first run (no settings file): the screen starts", "FAIL saved settings: levels exactly as saved")]
    // No foreground-window hook without user32: the recorder does not start; the classifier checks pass.
    [InlineData("V8FocusTest", "FAIL recorder starts", "FAIL log has the start header", "FAIL log lists the playback devices", "FAIL log has CalvaTo's own notes", "FAIL log has the close line")]
    // The V7 page (V7/v7.js) is not in the first commit; the test reads it first.
    [InlineData("V860ShakerRowTest", "FAIL test ran to the end (Could not find a part of the path")]
    public void FirstCommitRegressionFailsOnlyWhereItCannotRunHere(string name, params string[] expected)
    {
        var (result, failed) = RunRegression(name, Path.Combine(dir, name));
        Assert.Equal(1, result);
        Assert.Equal(expected.Length, failed.Length);
        Assert.All(expected.Zip(failed, (e, f) => (e, f)), p => Assert.StartsWith(p.e, p.f));
    }
}
