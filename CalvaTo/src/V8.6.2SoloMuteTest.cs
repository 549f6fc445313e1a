/*
 * A self-contained test that drives V7SystemMaster through reflection and fake endpoints to check
 * that the SOLO mute follows the device CalvaTo itself muted, then drives MainForm's CLICK path
 * with every audio seam stubbed. Run collects PASS/FAIL lines through a local Check, runs seven
 * scenarios that each build a fresh master and Device, then runs ClickOrder and the
 * SoloMutesSource decision. Each Fake wraps a Device, so several handles over one Device share its
 * mute flag and write count. ClickOrder sets static seams on SourceDelayCapture, AudioRouter,
 * OutputDiagnosticPlayer and SettingsStore and resets them in its finally.
 */
using System.Reflection;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace CalvaTo;

// Stage 8.6.2: SOLO mute ownership has to survive a reconnect before and after a Source appears,
// a failed unmute that is retried, a stale marker from a previous run, and the CLICK calibration
// copies, which never mute the TV.
internal static class V862SoloMuteTest
{
    /// <summary>
    /// Lets reflection find private and public, instance and static members with one set of flags.
    /// </summary>
    private const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic |
                                     BindingFlags.Public | BindingFlags.Static;

    /// <summary>
    /// Returns 0 only when no check failed, otherwise 1, and writes the report to
    /// solo-mute2-test.txt in outDir.
    /// </summary>
    internal static int Run(string outDir)
    {
        var lines = new List<string>();
        int pass = 0, fail = 0;
        // Adds one report line per check, with detail in parentheses when it is given, and keeps
        // the pass and fail tallies used by the header and the exit code.
        void Check(string name, bool ok, string detail = "")
        {
            lines.Add((ok ? "PASS " : "FAIL ") + name + (detail.Length > 0 ? " (" + detail + ")" : ""));
            if (ok) pass++; else fail++;
        }
        // The "N" GUID format gives 32 hex digits without hyphens, so each run gets its own marker
        // directory.
        string markerDir = Path.Combine(Path.GetTempPath(), "calvato-solo-mute2-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(markerDir);
        try
        {
            // Bind is looked up by its exact three-parameter signature; when it or RetrySoloMute
            // is missing, the whole master section becomes one failed check instead of throwing.
            var bindKeyed = typeof(V7SystemMaster).GetMethod("Bind", Any, null,
                new[] { typeof(IEndpointVolume), typeof(Func<IEndpointVolume>), typeof(object) }, null);
            var retrySolo = typeof(V7SystemMaster).GetMethod("RetrySoloMute", Any);
            if (bindKeyed is null || retrySolo is null)
            {
                Check("V7SystemMaster tracks mute ownership per device (keyed bind, retry)", false,
                    $"bind {bindKeyed != null}, retry {retrySolo != null}");
            }
            else
            {
                // One slider with Maximum 100 is shared by every scenario, while each scenario
                // builds its own master and disposes it.
                using var trackBar = new TrackBar { Maximum = 100 };

                // The Source changes between mute and unmute: SOLO off must unmute the device CalvaTo
                // muted and must never write a Source the user muted themselves.
                {
                    // Device A starts unmuted and B starts muted, so any write CalvaTo makes to B
                    // would show up in B's Writes.
                    var a = new Device();
                    var b = new Device { Mute = true }; // whatever the user had set
                    var m = MakeMaster(trackBar);
                    BindKeyed(m, new Fake(a), null, "dev-A");
                    m.SoloMuteSource(true);
                    Check("SOLO on: device A muted", a.Mute);
                    // Rebinds under a different key while SOLO is still on, so the master must
                    // remember that dev-A, not the current Source, holds its mute.
                    BindKeyed(m, new Fake(b), null, "dev-B"); // rebind while SOLO is still on
                    m.SoloMuteSource(false);
                    Check("rebind to B (user-muted), SOLO off: A is unmuted", !a.Mute, $"A mute {a.Mute}");
                    // Writes == 0 also rules out writing true over a value that is already true.
                    Check("...and B, which the user muted, is never written", b.Mute && b.Writes == 0,
                        $"B mute {b.Mute}, writes {b.Writes}");
                    m.Dispose();
                }

                // A failed unmute: the TV is still muted and CalvaTo still owns that mute, so the
                // retry must unmute it.
                {
                    var a = new Device();
                    var m = MakeMaster(trackBar);
                    BindKeyed(m, new Fake(a), null, "dev-C");
                    m.SoloMuteSource(true);
                    // FailUnmute makes the Fake throw before it changes anything, so A stays muted
                    // and its write count stays at one.
                    a.FailUnmute = true;
                    m.SoloMuteSource(false);
                    Check("unmute fails once: the TV is still muted, and CalvaTo still owns that mute",
                        a.Mute && m.SoloMuted);
                    a.FailUnmute = false;
                    // RetrySoloMute takes no arguments; once FailUnmute is cleared, its unmute
                    // write goes through.
                    retrySolo.Invoke(m, null);
                    Check("...the retry unmutes it", !a.Mute && !m.SoloMuted);
                    m.Dispose();
                }

                // The same device is rebound through its reopen factory while SOLO is on: SOLO off
                // still unmutes it.
                {
                    var a = new Device();
                    var m = MakeMaster(trackBar);
                    // The reopen factory returns a new Fake over the same Device, and the second
                    // bind reuses the key dev-D.
                    BindKeyed(m, new Fake(a), () => new Fake(a), "dev-D");
                    m.SoloMuteSource(true);
                    BindKeyed(m, new Fake(a), () => new Fake(a), "dev-D");
                    m.SoloMuteSource(false);
                    Check("same device reopened: CalvaTo still unmutes it", !a.Mute);
                    m.Dispose();
                }

                // A marker left by a previous run names this device, but SOLO is off: the Windows
                // mute is left as it is.
                {
                    var a = new Device { Mute = true }; // the TV was muted by the previous run
                    string marker = Path.Combine(markerDir, "solo-mute.txt");
                    // The marker holds only the device key, which matches the key bound below.
                    File.WriteAllText(marker, "dev-E");
                    // The settings this test reads stay inside its own temp directory.
                    string prior = SettingsStore.DirectoryOverride;
                    // The old override is restored in the finally, so later scenarios and
                    // ClickOrder start from the same setting.
                    SettingsStore.DirectoryOverride = markerDir;
                    try
                    {
                        var m = MakeMaster(trackBar);
                        // The null-conditional skips the assignment when no such field exists.
                        typeof(V7SystemMaster).GetField("MuteMarkerPath", Any)?.SetValue(m, marker);
                        BindKeyed(m, new Fake(a), null, "dev-E");
                        // The null-forgiving operator means a missing Follow throws, and the outer
                        // catch then reports the run as not finished.
                        typeof(V7SystemMaster).GetMethod("Follow", Any)!.Invoke(m, null);
                        Check("a stale SOLO marker naming this device leaves its Windows mute intact (no start-up unmute, no retry)",
                            a.Mute && a.Writes == 0, $"mute {a.Mute}, writes {a.Writes}");
                        m.Dispose();
                    }
                    finally { SettingsStore.DirectoryOverride = prior; }
                }

                // Plain SOLO on and off.
                {
                    var a = new Device();
                    var m = MakeMaster(trackBar);
                    BindKeyed(m, new Fake(a), null, "dev-O");
                    m.SoloMuteSource(true);
                    Check("SOLO on: CalvaTo mutes the TV and owns that mute", a.Mute && m.SoloMuted);
                    m.SoloMuteSource(false);
                    Check("SOLO off: the mute CalvaTo owns is restored (unmuted)", !a.Mute && !m.SoloMuted);
                    m.Dispose();
                }
                {
                    // A Source that opens late (bound with none, then reconnected): SOLO then mutes it
                    // and unmutes it again.
                    var a = new Device();
                    var m = MakeMaster(trackBar);
                    // Bound with no volume, only a reopen factory, so the Source exists only after
                    // TryReconnect calls that factory.
                    BindKeyed(m, null, () => new Fake(a), "dev-L"); // no Source yet
                    typeof(V7SystemMaster).GetMethod("TryReconnect", Any)!.Invoke(m, null);
                    m.SoloMuteSource(true);
                    Check("late-opening Source: the SOLO mute is CalvaTo's", a.Mute && m.SoloMuted);
                    m.SoloMuteSource(false);
                    Check("...and SOLO off unmutes it", !a.Mute);
                    m.Dispose();
                }
                {
                    // The old handle dies and the Source changes while SOLO is on.
                    var a = new Device();
                    var fa = new Fake(a);
                    var next = new Device();
                    var m = MakeMaster(trackBar);
                    BindKeyed(m, fa, () => new Fake(a), "dev-G");
                    m.SoloMuteSource(true);
                    // Every later Mute read or SetMuteForSolo on fa now throws
                    // InvalidComObjectException, as a dead COM handle would.
                    fa.Invalid = true;
                    // The new key dev-H has no factory, so unmuting A can only happen through
                    // dev-G's factory, which builds a fresh Fake over A.
                    BindKeyed(m, new Fake(next), null, "dev-H");
                    Check("old handle dead, Source changed: CalvaTo reopens the muted device and unmutes it",
                        !a.Mute, $"mute {a.Mute}");
                    Check("...SOLO still on: the new Source (unmuted) is muted as the TV now", next.Mute);
                    m.SoloMuteSource(false);
                    // The master is disposed before the final check reads next.Mute.
                    m.Dispose();
                    Check("...SOLO off: the new Source is unmuted too", !next.Mute);
                }
            }

            // Passes the same report list and Check, so its results share the tallies and header.
            ClickOrder(lines, Check);

            // CLICK calibration routing never mutes the TV.
            var soloMute = typeof(MainForm).GetMethod("SoloMutesSource", Any);
            // Fewer than four parameters means the decision has no calibration input, which counts
            // as a failure.
            int params_ = soloMute?.GetParameters().Length ?? 0;
            if (soloMute is null || params_ < 4)
                Check("CLICK calibration routing never mutes the TV", false, "decision has no calibration input");
            else
            {
                // The two calls differ only in the fourth argument; the first must return true and
                // the second false.
                Check("Wired stereo + tap + SOLO rear: mute",
                      (bool)soloMute.Invoke(null, new object[] { true, true, "rear-left", false })!);
                Check("CLICK calibration routing + tap + SOLO rear: no mute (the reference click is heard from the screen)",
                      !(bool)soloMute.Invoke(null, new object[] { true, true, "rear-left", true })!);
            }
        }
        catch (Exception ex)
        {
            // GetBaseException unwraps the TargetInvocationException thrown by reflected calls, so
            // the report shows the inner message.
            Check("test ran to the end", false, ex.GetBaseException().Message);
        }
        finally
        {
            // A failed cleanup is ignored so it cannot hide the test's own result.
            try { Directory.Delete(markerDir, true); } catch { }
        }

        // The header goes in at index 0 only after every check has run, so its pass count and
        // total are final.
        lines.Insert(0, $"CalvaTo 8.6.2 solo mute ownership test (silent): {pass}/{pass + fail}");
        File.WriteAllLines(Path.Combine(outDir, "solo-mute2-test.txt"), lines);
        return fail == 0 ? 0 : 1;
    }

    /// <summary>CLICK calibration started while SOLO rear left is on: the calibration copy runs on the
    /// Source Delay tap and the TV is never muted.</summary>
    internal static void ClickOrder(List<string> lines, Action<string, bool, string> Check)
    {
        // A directory separate from the marker directory keeps this form's settings away from the
        // master scenarios.
        string dir = Path.Combine(Path.GetTempPath(), "calvato-click-order-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
        // Settings are redirected to the temp directory and a default UserSettings is saved there
        // before the form loads.
        SettingsStore.DirectoryOverride = dir;
        SettingsStore.SaveTo(Path.Combine(dir, "settings.json"), new UserSettings());
        // The Source Delay patch and tap reads are stubbed so the form sees a patch and a live tap
        // without real capture.
        SourceDelayCapture.ReadPatch = _ => (true, 60);
        SourceDelayCapture.ReadTap = () => (SourceDelayTapState.Alive, 48000, 2);
        AudioRouter.TapCaptureFactory = () => new StandInCapture();
        AudioRouter.OutputFactory = (_, _) => new StandInOutput();
        OutputDiagnosticPlayer.OutputFactory = (_, _) => new StandInOutput();
        // The form is built hidden from the taskbar and disposed by the using block, including on
        // the SKIP return.
        using (var form = new MainForm(null, true, null, null) { ShowInTaskbar = false })
        {
            // Reading Handle creates the window handle without showing the form, which the
            // reflected calls below can need.
            _ = form.Handle;
            form.GetType().GetMethod("RefreshDevices", Any)!.Invoke(form, null);
            var leftBox = (ComboBox)form.GetType().GetField("leftBox", Any)!.GetValue(form)!;
            var sourceBox = (ComboBox)form.GetType().GetField("sourceBox", Any)!.GetValue(form)!;
            var src = sourceBox.SelectedItem as AudioEndpoint;
            // Picks the first output endpoint whose Device.ID differs from the Source; when there
            // is no Source, the first endpoint.
            var outputDevice = leftBox.Items.OfType<AudioEndpoint>()
                                      .FirstOrDefault(e => src is null || e.Device.ID != src.Device.ID);
            // A SKIP line counts neither as pass nor as fail; the return still passes through the
            // finally that resets the seams.
            if (src is null || outputDevice is null)
            {
                lines.Add("SKIP click order: needs a Source and one other output device");
                return;
            }
            // DoEvents lets the selection handlers queued on the message loop run before the test
            // goes on.
            leftBox.SelectedItem = outputDevice;
            Application.DoEvents();
            var device = new Device();
            // Every seam the CLICK path crosses is wired to a stand-in, so no real microphone or
            // output device is opened.
            var router = (AudioRouter)form.GetType().GetField("router", Any)!.GetValue(form)!;
            // The master drives the form's own slider and forwards gains to the router;
            // CaptureBeforeVolume is true only while the router runs on the Source Delay tap.
            var master = new V7SystemMaster((System.Windows.Forms.TrackBar)form.GetType().GetField("masterVolumeSlider", Any)!.GetValue(form)!,
                                            g => router.SetMasterOverride(g), () => { })
            { CaptureBeforeVolume = () => router.IsRunning && router.UsingSourceDelayTap };
            master.Bind(new Fake(device), null, "tv");
            // Replacing the form's systemMaster makes every SOLO mute the form issues land on the
            // Fake over device.
            form.GetType().GetField("systemMaster", Any)!.SetValue(form, master);
            Check("the router's capture callback is wired from start-up (not only once the Source volume binds)", router.CaptureChanged is not null, "");
            var rearCheckbox = (CheckBox)form.GetType().GetField("rearLeftSolo", Any)!.GetValue(form)!;
            // Setting Checked runs the checkbox's change handlers, the same as a click.
            rearCheckbox.Checked = true; // SOLO rear left on
            Application.DoEvents();
            form.GetType().GetMethod("StartClickThroughLite", Any)!.Invoke(form, null);
            Application.DoEvents();
            Check("fixture: CLICK started the calibration copy on the Source Delay tap",
                  router.IsRunning && router.UsingSourceDelayTap,
                  $"running {router.IsRunning}, tap {router.UsingSourceDelayTap}");
            // Writes == 0 means no mute write happened at any point, not just that the TV ends
            // unmuted.
            Check("CLICK with the tap and SOLO rear left: the TV is never muted, also while routing starts",
                  !device.Mute && device.Writes == 0,
                  $"mute {device.Mute}, writes {device.Writes}");
            // Diagnostics are stopped before the master is disposed.
            form.GetType().GetMethod("StopDiagnostics", Any)!.Invoke(form, null);
            Application.DoEvents();
            master.Dispose();
        }
        }
        finally
        {
            // Clearing every seam makes later code use the real factories and settings directory
            // again.
            SourceDelayCapture.ResetSeams();
            AudioRouter.TapCaptureFactory = null;
            AudioRouter.OutputFactory = null;
            OutputDiagnosticPlayer.OutputFactory = null;
            SettingsStore.DirectoryOverride = null;
            try { Directory.Delete(dir, true); } catch { }
        }
    }
    /// <summary>Capture stand-in that delivers no data, so the test never opens the machine's
    /// microphone.</summary>
    private sealed class StandInCapture : NAudio.Wave.IWaveIn
    {
        /// <summary>
        /// Its events discard every handler, so no data or stop event is ever raised.
        /// </summary>
        public NAudio.Wave.WaveFormat WaveFormat { get; set; } = NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
        public event EventHandler<WaveInEventArgs>? DataAvailable { add { } remove { } }
        public event EventHandler<StoppedEventArgs>? RecordingStopped { add { } remove { } }
        public void StartRecording() { }
        public void StopRecording() { }
        public void Dispose() { }
    }
    /// <summary>Test-only replacement for the device output: plays nothing, so the diagnostics never
    /// open the machine's real render endpoints.</summary>
    private sealed class StandInOutput : NAudio.Wave.IWavePlayer
    {
        /// <summary>
        /// Volume, state and format only hold values; no audio device is opened.
        /// </summary>
        public float Volume { get; set; } = 1;
        public NAudio.Wave.WaveFormat OutputWaveFormat => NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
        public NAudio.Wave.PlaybackState PlaybackState { get; private set; }
        public event EventHandler<NAudio.Wave.StoppedEventArgs>? PlaybackStopped { add { } remove { } }
        public void Init(NAudio.Wave.IWaveProvider waveProvider) { }
        /// <summary>
        /// Play, Stop, Pause and Dispose only change PlaybackState, so callers reading it see the
        /// expected transitions.
        /// </summary>
        public void Play() => PlaybackState = NAudio.Wave.PlaybackState.Playing;
        public void Stop() => PlaybackState = NAudio.Wave.PlaybackState.Stopped;
        public void Pause() => PlaybackState = NAudio.Wave.PlaybackState.Paused;
        public void Dispose() => PlaybackState = NAudio.Wave.PlaybackState.Stopped;
    }

    /// <summary>
    /// Builds a master whose two callbacks do nothing and whose CaptureBeforeVolume always returns
    /// true.
    /// </summary>
    internal static V7SystemMaster MakeMaster(TrackBar k) => new(k, _ => { }, () => { })
    { CaptureBeforeVolume = () => true };

    /// <summary>
    /// Either v or reopen may be null, as the scenarios use both forms; a missing Bind throws here.
    /// </summary>
    private static void BindKeyed(V7SystemMaster m, IEndpointVolume? v, Func<IEndpointVolume>? reopen, object key)
    {
        var bind = typeof(V7SystemMaster).GetMethod("Bind", Any, null,
            new[] { typeof(IEndpointVolume), typeof(Func<IEndpointVolume>), typeof(object) }, null)!;
        bind.Invoke(m, new object?[] { v, reopen, key });
    }

    /// <summary>Backing state of a fake endpoint, with scriptable mute failures.</summary>
    internal sealed class Device
    {
        /// <summary>
        /// Shared by every Fake that wraps it; Writes counts only successful SetMuteForSolo calls.
        /// </summary>
        public bool Mute;
        public int Writes;
        public bool FailUnmute, FailMute;
    }

    /// <summary>
    /// A volume handle over a Device, with Invalid to simulate a dead handle.
    /// </summary>
    internal sealed class Fake : IEndpointVolume, IDisposable, ISoloMutable
    {
        private readonly Device d;
        public bool Invalid;
        public Fake(Device d) => this.d = d;
        public float Scalar { get; set; } = 0.5f;
        public float Db { get; set; } = -12f;

        /// <summary>
        /// Called first by the Mute getter and by SetMuteForSolo, so an invalid handle fails before
        /// any state is read or written.
        /// </summary>
        private void Live()
        {
            if (Invalid) throw new System.Runtime.InteropServices.InvalidComObjectException("handle invalid");
        }

        public bool Mute
        {
            get
            {
                Live();
                return d.Mute;
            }
        }
        public bool HardwareVolume { get; set; }

        public void SetMuteForSolo(bool on)
        {
            Live();
            // The failure checks come before the assignment, so a failed call leaves both Mute and
            // Writes unchanged; unchecked lets the HRESULT above int.MaxValue convert to a
            // negative int.
            if (!on && d.FailUnmute) throw new System.Runtime.InteropServices.COMException("transient", unchecked((int)0x88890004));
            if (on && d.FailMute) throw new System.Runtime.InteropServices.COMException("mute refused", unchecked((int)0x88890004));
            d.Mute = on;
            d.Writes++;
        }

        public void Dispose() { }
    }

}
