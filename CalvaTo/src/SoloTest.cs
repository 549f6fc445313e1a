using NAudio.CoreAudioApi;
using NAudio.Wave;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace CalvaTo;

/// CalvaTo 8.6.1, SOLO mutes the TV:
///
///   The decision is MainForm.SoloMutesSource, tested on the cases that matter: the tap
///   running with a rear speaker soloed, the TV itself soloed, no SOLO, no Source Delay,
///   and routing stopped.
///   V7SystemMaster.SoloMuteSource mutes the TV over a fake Core Audio endpoint and checks
///   that the TV is muted, that the soloed speaker keeps the TV's own level, that the
///   user's own mute is never written, and that closing while soloed unmutes the TV.
///   Every case prints PASS / FAIL; the exit code carries the result.
internal static class V861SoloMuteTest
{
    /// <summary>
    /// Static is included because SoloMutesSource is reached as a static method and SoloMuteSource
    /// as an instance one.
    /// </summary>
    private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    internal static int Run(string outDir)
    {
        var lines = new List<string>();
        int pass = 0, fail = 0;
        void Check(string name, bool ok, string detail = "") { lines.Add((ok ? "PASS" : "FAIL") + " " + name + (detail.Length > 0 ? " (" + detail + ")" : "")); if (ok) pass++; else fail++; }
        // The decision is a static method reached through the MainForm type by reflection.
        MethodInfo? decide = typeof(MainForm).GetMethod("SoloMutesSource", Any);
        // The null instance fits a static method. The fourth argument is always false. A null row
        // stands for "no SOLO", so the null-forgiving operator is deliberate.
        bool DecideOk(bool running, bool tap, string? row) => (bool)decide!.Invoke(null, new object[] { running, tap, row!, false })!;
        try
        {
            // A missing method is recorded as a FAIL instead of throwing, so the V7SystemMaster
            // checks still run.
            if (decide == null) { Check("MainForm decides when SOLO mutes the TV", false, "no SoloMutesSource"); }
            else
            {
                Check("tap running + SOLO rear left: mute the TV", DecideOk(true, true, "rear-left"));
                Check("tap running + SOLO the TV itself: no mute", !DecideOk(true, true, "front-stereo"));
                Check("tap running + no SOLO: no mute", !DecideOk(true, true, null));
                Check("no Source Delay (loopback copy): no mute (it would silence the rears too)", !DecideOk(true, false, "rear-left"));
                Check("routing stopped: no mute", !DecideOk(false, true, "rear-left"));
            }

            MethodInfo? soloMute = typeof(V7SystemMaster).GetMethod("SoloMuteSource", Any);
            if (soloMute == null) { Check("V7SystemMaster can mute the TV for SOLO", false, "no SoloMuteSource"); }
            else
            {
                using var dummy = new TrackBar { Minimum = 0, Maximum = 100 };
                float? routerMaster = null;
                var fake = new MutableFake();
                var tv = new V7SystemMaster(dummy, m => routerMaster = m, () => { })
                {
                    CaptureBeforeVolume = () => true,
                };
                tv.Bind(fake, null);
                // The expected level is 10^(-12/20) = 10^-0.6 ≈ 0.251, the amplitude that matches
                // the fake's Db of -12; the fake's Scalar of 0.5 would fail these checks.
                float before = (float)Math.Pow(10.0, -0.6); // the master sits at about -6 dB
                soloMute.Invoke(tv, new object[] { true });
                Check("SOLO on: the TV is muted in Windows", fake.Mute, "");
                Check("...the soloed speaker keeps the TV's level (router master not 0)", routerMaster.HasValue && Math.Abs(routerMaster.Value - before) < 0.001, $"{routerMaster}");
                Check("...TONE/CLICK level (RoutedGain) not 0 either", Math.Abs(tv.RoutedGain - before) < 0.001, $"{tv.RoutedGain}");
                soloMute.Invoke(tv, new object[] { false });
                Check("SOLO off: the TV is unmuted", !fake.Mute, "");
                Check("...router master back to the TV's level", routerMaster.HasValue && Math.Abs(routerMaster.Value - before) < 0.001, $"{routerMaster}");
                // The user's own mute is never touched.
                fake.Mute = true; fake.MuteWrites = 0;
                soloMute.Invoke(tv, new object[] { true }); soloMute.Invoke(tv, new object[] { false });
                Check("a TV the user muted stays muted (CalvaTo never writes it)", fake.Mute && fake.MuteWrites == 0, $"mute {fake.Mute}, writes {fake.MuteWrites}");
                Check("...and the router follows the user's mute (0)", routerMaster.HasValue && routerMaster.Value == 0f, $"{routerMaster}");
                // Clears the user's mute directly, without counting a write, so the close check
                // starts from an unmuted TV.
                fake.Mute = false;
                // Closing CalvaTo while SOLOed puts it back.
                soloMute.Invoke(tv, new object[] { true }); tv.Dispose();
                Check("CalvaTo closing while soloed: the TV is unmuted", !fake.Mute, "");
            }
        }
        catch (Exception ex) { Check("test ran to the end", false, ex.GetBaseException().Message); }

        // The header goes in after every check so its count is complete.
        lines.Insert(0, $"CalvaTo 8.6.1 solo mutes TV test (silent): {pass}/{pass + fail}");
        File.WriteAllLines(Path.Combine(outDir, "solo-mute-test.txt"), lines);
        // 0 only when no check failed.
        return fail == 0 ? 0 : 1;
    }

    /// An IEndpointVolume whose Mute can be written, counting the writes SOLO makes.
    internal sealed class MutableFake : IEndpointVolume, ISoloMutable
    {
        public float Scalar { get; set; } = 0.5f;
        public float Db { get; set; } = -12f;
        public bool Mute { get; set; }
        public bool HardwareVolume { get; set; }
        public int MuteWrites;
        /// <summary>
        /// Only this path counts as a write; setting Mute directly, as the test does to act as the
        /// user, leaves MuteWrites unchanged.
        /// </summary>
        public void SetMuteForSolo(bool on) { Mute = on; MuteWrites++; }
        public void Dispose() { }
    }
}

/// SOLO while routing, with stand-in capture and output devices:
///
///   routing running, no SOLO: every speaker has its level
///   SOLO rear left while routing: the other two go quiet, rear left keeps its level
///   SOLO switched to centre: the silence follows the switch
///   the master slider moves while soloed: still only the soloed speaker is heard
///   SOLO off while routing: all three play again
///   routing started with SOLO on: only the soloed speaker, from the first sample
///
/// The run also asserts that no real Windows audio device was opened.
internal static class V861SoloRunTest
{
    /// <summary>
    /// No Static here, since every field and method reached is on an instance.
    /// </summary>
    private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

    // A MainForm's design-time controls are private, so they are reached by reflection.
    private static T F<T>(object o, string name) => (T)o.GetType().GetField(name, Any)!.GetValue(o)!;
    private static object? Call(object o, string name, params object[] args) => o.GetType().GetMethod(name, Any)!.Invoke(o, args);

    internal static int Run(string outDir)
    {
        var lines = new List<string>();
        int pass = 0, fail = 0;
        void Check(string name, bool ok, string detail = "") { lines.Add((ok ? "PASS" : "FAIL") + " " + name + (detail.Length > 0 ? " (" + detail + ")" : "")); if (ok) pass++; else fail++; }

        var dir = Path.Combine(Path.GetTempPath(), "calvato-solo-run-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        int releasesBefore = AudioRouter.RealDeviceOpens;
        try
        {
            // A stand-in capture and output for the router's factories.
            AudioRouter.CaptureFactory = (d, l) => new StandInCapture();
            AudioRouter.OutputFactory = (d, l) => new StandInOutput();
            // A fresh temp directory and default settings keep the user's own settings out of the
            // run.
            SettingsStore.DirectoryOverride = dir;
            SettingsStore.SaveTo(Path.Combine(dir, "settings.json"), new UserSettings());
            var f = new MainForm(null, true, null, null) { ShowInTaskbar = false };
            AudioEndpoint? srcEp = null;
            try
            {
                // Reading Handle creates the window without showing it, so the controls and their
                // handlers work.
                _ = f.Handle;
                Call(f, "RefreshDevices");
                var left = F<ComboBox>(f, "leftBox");
                var right = F<ComboBox>(f, "rightBox");
                var under = F<ComboBox>(f, "underseatBox");
                srcEp = F<ComboBox>(f, "sourceBox").SelectedItem as AudioEndpoint;
                var outs = left.Items.OfType<AudioEndpoint>().Where(e => srcEp == null || e.Device.ID != srcEp.Device.ID).ToList();
                // A SKIP adds a line but no FAIL, so the exit code is still 0.
                if (srcEp == null || outs.Count < 3) { lines.Add($"SKIP needs a Source and 3 other output devices, found {outs.Count}"); }
                else
                {
                    // Matched by device ID so SelectedItem is an object that box actually holds.
                    left.SelectedItem = In(left, outs[0]);
                    right.SelectedItem = In(right, outs[1]);
                    under.SelectedItem = In(under, outs[2]);
                    // Lets the selection and check handlers run before the router is read.
                    Application.DoEvents();
                    var router = F<AudioRouter>(f, "router");
                    var rearLeft = F<CheckBox>(f, "rearLeftSolo");
                    var rearRight = F<CheckBox>(f, "rearRightSolo");
                    var under2 = F<CheckBox>(f, "verticalSolo");
                    void Start() => router.Start(srcEp!.Device, (PhysicalOutputTarget[])Call(f, "RoutingTargets")!, 10, null, false);
                    Start();
                    // Each speaker's level is the target of its left gain ramp, read from the router's outputs.
                    Dictionary<string, float> Levels()
                    {
                        var outputs = (System.Collections.IEnumerable)typeof(AudioRouter).GetField("outputs", Any)!.GetValue(router)!;
                        // Keyed by setting Id. A duplicate Id throws, and so does a later lookup
                        // of a missing key. Either ends the run with one "test ran to the end"
                        // FAIL.
                        return outputs.Cast<object>().ToDictionary(o => ((PhysicalOutputSetting)o.GetType().GetProperty("Setting")!.GetValue(o)!).Id, o => ((GainRamp)o.GetType().GetProperty("Left")!.GetValue(o)!).Target);
                    }
                    var g = Levels();
                    Check("routing, no SOLO: rear left, rear right and centre all play", g.Count == 3 && g.Values.All(v => v > 0f), Show(g));
                    // SOLO turned on while it plays: only rear left after that.
                    rearLeft.Checked = true; Application.DoEvents();
                    var left2 = Levels();
                    // Exact float equality: the soloed speaker must keep exactly the target it had
                    // before SOLO.
                    Check("SOLO rear left while routing: only rear left plays, at its own level", left2["rear-left"] == g["rear-left"] && left2["rear-right"] == 0f && left2["under"] == 0f, Show(left2));
                    // rearLeft stays checked; the check expects the newest SOLO to win.
                    under2.Checked = true; Application.DoEvents();
                    var cen = Levels();
                    Check("SOLO moved to centre while routing: only centre plays", cen["under"] == g["under"] && cen["rear-left"] == 0f && cen["rear-right"] == 0f, Show(cen));
                    // The master slider moves while soloed: still only centre.
                    F<TrackBar>(f, "masterVolumeSlider").Value = Math.Max(10, F<TrackBar>(f, "masterVolumeSlider").Value / 2);
                    Application.DoEvents();
                    // The router is given the four slider values directly, so it gets the new
                    // levels whether or not a slider event passes them on.
                    router.SetLevels(F<TrackBar>(f, "masterVolumeSlider").Value, F<TrackBar>(f, "rearVolumeSlider").Value, F<TrackBar>(f, "balanceSlider").Value, F<TrackBar>(f, "verticalVolumeSlider").Value);
                    var cen2 = Levels();
                    Check("...a level change while soloed keeps the others silent", cen2["rear-left"] == 0f && cen2["rear-right"] == 0f && cen2["under"] > 0f, Show(cen2));
                    // SOLO back off: everything plays again.
                    under2.Checked = false; Application.DoEvents();
                    var back = Levels();
                    Check("SOLO off while routing: every speaker plays again", back.Values.All(v => v > 0f), Show(back));
                    // Routing started while SOLOed: only the soloed speaker plays.
                    router.Stop();
                    rearRight.Checked = true; Application.DoEvents();
                    Start();
                    var from0 = Levels();
                    Check("routing started with SOLO rear right on: only rear right plays from the first sample", from0["rear-right"] > 0f && from0["rear-left"] == 0f && from0["under"] == 0f, Show(from0));
                    rearRight.Checked = false; Application.DoEvents();
                    var normal = Levels();
                    Check("...SOLO off: all play", normal.Values.All(v => v > 0f), Show(normal));
                    router.Stop();
                }
            }
            finally { f.Dispose(); }
            string Show(Dictionary<string, float> d) => string.Join(", ", d.OrderBy(x => x.Key).Select(x => $"{x.Key}={x.Value:0.000}"));
            AudioEndpoint In(ComboBox b, AudioEndpoint e) => b.Items.OfType<AudioEndpoint>().First(x => x.Device.ID == e.Device.ID);
        }
        catch (Exception ex) { Check("test ran to the end", false, ex.GetBaseException().Message); }
        // These resets are outside the try, so they happen even after a failure.
        AudioRouter.CaptureFactory = null;
        AudioRouter.OutputFactory = null;
        SettingsStore.DirectoryOverride = null;
        // Cleanup is best-effort; a failed delete is ignored.
        try { Directory.Delete(dir, true); } catch { }
        // Checked after the resets, so it also covers opens made while the form was being
        // disposed.
        Check("no real Windows audio device was opened", AudioRouter.RealDeviceOpens == releasesBefore, $"{AudioRouter.RealDeviceOpens - releasesBefore}");

        lines.Insert(0, $"CalvaTo 8.6.1 solo while routing test (silent): {pass}/{pass + fail}");
        File.WriteAllLines(Path.Combine(outDir, "solo-run-test.txt"), lines);
        return fail == 0 ? 0 : 1;
    }

    /// A capture that records nothing, standing in for the real device.
    private sealed class StandInCapture : IWaveIn
    {
        public WaveFormat WaveFormat { get; set; } = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
        /// <summary>
        /// The events never fire, so no audio flows. The checks read gain targets only.
        /// </summary>
        public event EventHandler<WaveInEventArgs>? DataAvailable { add { } remove { } }
        public event EventHandler<StoppedEventArgs>? RecordingStopped { add { } remove { } }
        public void StartRecording() { }
        public void StopRecording() { }
        public void Dispose() { }
    }

    /// A player that goes through the play / stop / pause states, standing in for WASAPI.
    private sealed class StandInOutput : IWavePlayer
    {
        public PlaybackState PlaybackState { get; private set; }
        public float Volume { get; set; } = 1f;
        public WaveFormat OutputWaveFormat => WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
        public event EventHandler<StoppedEventArgs>? PlaybackStopped { add { } remove { } }
        public void Init(IWaveProvider waveProvider) { }
        public void Play() => PlaybackState = PlaybackState.Playing;
        public void Stop() => PlaybackState = PlaybackState.Stopped;
        public void Pause() => PlaybackState = PlaybackState.Paused;
        public void Dispose() => PlaybackState = PlaybackState.Stopped;
    }
}
