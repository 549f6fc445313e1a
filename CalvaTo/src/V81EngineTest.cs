using System.Windows.Forms;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace CalvaTo;

/// <summary>V8.1 safety, run before a tester: the click and its routing to both channels of the Rear Stereo Pair,
/// the safe start levels, and the last calibration on restart.
/// Deliberately free of <see cref="DirectSoundOut"/>, <see cref="WasapiOut"/> and any real Windows audio call.</summary>
internal static class V81EngineTest
{
    /// <summary>
    /// Every sample count below is read against this rate. 480 * 2 = 960 samples is 20 ms of click.
    /// In RouteThroughPair the same 960 floats are 480 stereo frames, which is one 10 ms block.
    /// </summary>
    private const int Fs = 48000;

    internal static int Run(string outDir)
    {
        outDir = Path.GetFullPath(outDir);
        Directory.CreateDirectory(outDir);
        var lines = new List<string>();
        var pass = 0; var fail = 0;
        // A detail is added in brackets only when it is non-empty. Every check counts toward the
        // totals written at the top of the report.
        void Check(string name, bool ok, string detail = "") { lines.Add((ok ? "PASS" : "FAIL") + " " + name + (detail.Length > 0 ? " (" + detail + ")" : "")); if (ok) pass++; else fail++; }
        void Info(string text) => lines.Add("     " + text);
        // These are snapshots of process-wide counters. The final checks compare deltas, so device
        // opens made earlier in the process do not fail this test.
        var routerAtStart = AudioRouter.RealDeviceOpens;
        var playerAtStart = OutputDiagnosticPlayer.RealDeviceOpens;
        var volumesAtStart = AudioRouter.EndpointVolumeAccesses;
        var overrideAtStart = SettingsStore.DirectoryOverride;
        try
        {
            lines.Add("== V8.1-02: CLICK on the wired Rear Stereo Pair ==");
            Click(Check, Info);
            lines.Add("== V8.1-00: safe start levels ==");
            Defaults(outDir, Check);
            lines.Add("== V8.1-07: the last calibration on restart ==");
            Calibration(outDir, Check, Info);
        }
        catch (Exception ex)
        {
            // One exception ends all the remaining sections. It is still reported as a single
            // failure, so the report and the exit code stay meaningful.
            Check("test ran to the end", false, ex.ToString());
        }
        finally
        {
            // The static hooks are put back even after a failure, so later code in the same
            // process gets the real capture, output and clock again.
            SettingsStore.DirectoryOverride = overrideAtStart;
            AudioRouter.CaptureFactory = null;
            AudioRouter.OutputFactory = null;
            AudioRouter.ClockForTest = null;
            OutputDiagnosticPlayer.OutputFactory = null;
        }
        // This runs after the finally block, so the device counters are checked even when a
        // section threw.
        Check("no real Windows audio device was opened (router and click player)",
            AudioRouter.RealDeviceOpens == routerAtStart && OutputDiagnosticPlayer.RealDeviceOpens == playerAtStart,
            "router " + (AudioRouter.RealDeviceOpens - routerAtStart) + ", player " + (OutputDiagnosticPlayer.RealDeviceOpens - playerAtStart));
        Check("no endpoint volume was read or written by the router", AudioRouter.EndpointVolumeAccesses == volumesAtStart, "");

        // The summary is inserted only now, once the pass and fail counts are final, so it heads
        // the file.
        lines.Insert(0, $"V8.1 engine test (silent): {pass} passed, {fail} failed");
        File.WriteAllLines(Path.Combine(outDir, "v81-engine-test.txt"), lines);
        // A non-zero exit code means at least one check failed.
        return fail == 0 ? 0 : 1;
    }

    /// <summary>V8.1-02: the click's level and where it is, and that it really reaches BOTH channels of the
    /// Rear Stereo Pair (capture -> route -> click -> the pair's own player, bit for bit).</summary>
    private static void Click(Action<string, bool, string> Check, Action<string> Info)
    {
        using var enumerator = new MMDeviceEnumerator();
        // The endpoints are de-duplicated by ID. The first serves as the capture source and the
        // second as the Rear Stereo Pair, so two distinct IDs are needed. Listing them does not
        // open them.
        var all = enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active).GroupBy(d => d.ID).Select(g => g.First()).ToList();
        // Returning here skips every routing check. Only this one failure is reported for the
        // click section.
        if (all.Count < 2) { Check("click: needs 2 distinct endpoints (listed, never opened)", false, "found " + all.Count); return; }
        // This is the first 20 ms of each click at 48 kHz. Band needs the same length for both so
        // their bins match.
        var v5 = Enumerable.Range(0, 480 * 2).Select(i => OutputDiagnosticPlayer.ClickSample(i, Fs)).ToArray();
        var v6 = Enumerable.Range(0, 480 * 2).Select(i => OutputDiagnosticPlayer.V6ClickSampleForTest(i, Fs)).ToArray();
        var v5Low = Band(v5, 500, 5000);
        var v6Low = Band(v6, 500, 5000);
        Info($"V6 click: {v6Low:P0} of its energy in 500 Hz-5 kHz, {Band(v6, 10000, 24000):P0} above 10 kHz (a 14.7 kHz sawtooth burst, not noise)");
        Check("cause: V6's click had almost no energy where small speakers play (< 35 % in 500 Hz-5 kHz; most above 10 kHz)",
            v6Low < 0.35 && Band(v6, 10000, 24000) > 0.5, $"{v6Low:P0} / {Band(v6, 10000, 24000):P0}");
        Check("the new click has most of its energy in 500 Hz-5 kHz (>= 70 %)", v5Low >= 0.7, $"{v5Low:P0}");
        // A first sample above 0.3 means the click's onset is on frame 0 and does not ramp in.
        Check("the new click starts at full level on its first frame (same timing reference) and its peak is no louder than V6's 0.5",
            v5[0] > 0.3f && v5.Max(MathF.Abs) <= 0.5f, $"first {v5[0]:0.000}, peak {v5.Max(MathF.Abs):0.000}");

        // The routing, through a stand-in output that records sample-for-sample, against the Rear Stereo Pair,
        // at master 100 with the Front/Rear and L/R cases below.
        OutputDiagnosticPlayer.OutputFactory = (_, _) => new StandInOutput();
        var clickPlayer = new OutputDiagnosticPlayer(new[] { new DiagnosticTarget(all[0], DiagnosticSide.Both, 1f, 0) }, DiagnosticMode.Click, 20);
        try
        {
            clickPlayer.Start();
            foreach (var (master, rear, balance, sourceGain, theCase) in new[]
            {
                (100, 75, 0, 1f, "system master on, Front/Rear 75"),
                (100, 50, 0, 1f, "safe start: Front/Rear centred (50)"),
                (100, 75, -60, 1f, "L/R balance 60 to the left"),
            })
            {
                var wired = RouteThroughPair(all, clickPlayer, master, rear, balance, sourceGain, out var expectL, out var expectR);
                // The "since" counters start at Fs, so the very first loud sample counts as a
                // click.
                var peakL = 0f; var peakR = 0f; var clicksL = 0; var clicksR = 0; var sinceL = Fs; var sinceR = Fs;
                var bothClicksAgree = true;
                // The recorded data is interleaved stereo floats, so the frame count is half the
                // sample count.
                for (var f = 0; f < wired.Length / 2; f++)
                {
                    var left = wired[2 * f]; var right = wired[2 * f + 1];
                    peakL = MathF.Max(peakL, MathF.Abs(left)); peakR = MathF.Max(peakR, MathF.Abs(right));
                    // A new click is counted only after more than Fs / 5 = 9600 quiet frames (200
                    // ms). The loud samples of one 20 ms burst therefore count once. The 0.02
                    // threshold ignores low-level residue.
                    if (MathF.Abs(left) > 0.02f) { if (sinceL > Fs / 5) clicksL++; sinceL = 0; } else sinceL++;
                    if (MathF.Abs(right) > 0.02f) { if (sinceR > Fs / 5) clicksR++; sinceR = 0; } else sinceR++;
                    // If left/expectL equals right/expectR, both sides carry the same waveform and
                    // only the scale differs. A zero expected gain skips the test, which avoids
                    // dividing by zero.
                    if (expectL > 0 && expectR > 0 && MathF.Abs(left / expectL - right / expectR) > 1e-4f) bothClicksAgree = false;
                }
                Info($"{theCase}: Rear Stereo Pair peak L {peakL:0.000}, R {peakR:0.000} (expected {expectL:0.000} / {expectR:0.000}); clicks L {clicksL}, R {clicksR} in 3 s");
                // 3 s of simulated audio at one click a second gives exactly 3 clicks per side.
                Check("click reaches BOTH channels of the Rear Stereo Pair, once a second (" + theCase + ")", clicksL == 3 && clicksR == 3, $"L {clicksL}, R {clicksR}");
                Check("click level on each side = the click's peak x its routed gain (" + theCase + ")",
                    MathF.Abs(peakL - expectL) < 0.01f && MathF.Abs(peakR - expectR) < 0.01f, $"L {peakL:0.000}/{expectL:0.000}, R {peakR:0.000}/{expectR:0.000}");
                Check("L and R carry the same click, only their gains differ (" + theCase + ")", bothClicksAgree, "");
                // This runs only when centred, because an off-centre balance lowers one side on
                // purpose. 0.2 is 20·log10(0.2) ≈ -13.98 dBFS.
                if (balance == 0) Check("sensible level: each side's click peak >= 0.2 (-14 dBFS) (" + theCase + ")", peakL >= 0.2f && peakR >= 0.2f, $"{peakL:0.000} / {peakR:0.000}");
            }
        }
        finally { clickPlayer.Dispose(); }
    }

    /// <summary>Fraction of a tone's power between <paramref name="lo"/> and <paramref name="hi"/> Hz.</summary>
    private static double Band(float[] x, double lo, double hi)
    {
        // This is a plain DFT, O(N²). For 960 samples the bins are 50 Hz apart: k * 48000 / 960.
        double inBand = 0, total = 0;
        // Bin 0 (DC) is left out of both sums, and the top bin k = N/2 sits at 24 kHz. Band edges
        // are inclusive.
        for (var k = 1; k <= x.Length / 2; k++)
        {
            var hz = k * (double)Fs / x.Length;
            double c = 0, s = 0;
            // The sign of the sine term does not matter, since only c² + s² is used.
            for (var i = 0; i < x.Length; i++) { var a = 2 * Math.PI * k * i / x.Length; c += x[i] * Math.Cos(a); s -= x[i] * Math.Sin(a); }
            var power = c * c + s * s;
            total += power;
            if (hz >= lo && hz <= hi) inBand += power;
        }
        // A silent input has no power and returns 0, not NaN.
        return total > 0 ? inBand / total : 0;
    }

    /// <summary>The click through router + player into a stand-in output for the Rear Stereo Pair.</summary>
    private static float[] RouteThroughPair(List<MMDevice> devices, OutputDiagnosticPlayer player, int master, int rear, int balance, float sourceGain, out float expectL, out float expectR)
    {
        // The router reads this simulated clock, which moves 10 ms per delivered block. Its timing
        // therefore follows the fed audio, not the wall clock.
        long simMs = 0;
        AudioRouter.ClockForTest = () => simMs;
        StandInCapture? capture = null;
        StandInOutput? output = null;
        // The factories keep the instances the router creates, so the test can feed the capture
        // and drain the output. Both exist only after router.Start.
        AudioRouter.CaptureFactory = (_, _) => capture = new StandInCapture();
        AudioRouter.OutputFactory = (_, _) => output = new StandInOutput();
        using var router = new AudioRouter();
        router.SetLevels(master, rear, balance, 75);
        // The pair's gain is computed from the same levels given to SetLevels, so the expected
        // peaks match what the router applies.
        var pair = new PhysicalOutputSetting
        {
            Id = "rear-left", Name = "Rear Stereo Pair", EndpointId = devices[1].ID,
            DefaultMix = SpeakerLocations.Mix(SpeakerLocation.RearStereoPair), Location = SpeakerLocation.RearStereoPair,
            GainPercent = SpeakerLocations.GainPercent(SpeakerLocation.RearStereoPair, rear, balance, 75, 100),
        };
        router.Start(devices[0], new[] { new PhysicalOutputTarget(pair, devices[1]) }, 10);
        var (bl, br) = SpeakerLocations.ChannelBias(SpeakerLocation.RearStereoPair, balance);
        // Illustrative example: a peak of 0.5, GainPercent 80 and master 100 give pairGain 0.8.
        // With a bias of 1, the expected side peak is 0.4.
        var peak = Enumerable.Range(0, 480 * 2).Max(i => MathF.Abs(OutputDiagnosticPlayer.ClickSample(i, Fs)));
        var pairGain = pair.GainPercent / 100f * master / 100f;
        expectL = peak * sourceGain * pairGain * bl;
        expectR = peak * sourceGain * pairGain * br;

        // 960 floats = 480 stereo frames = 10 ms at 48 kHz, matching the 10 ms step.
        var pcm = new float[480 * 2];
        byte[] played = [];
        // 300 blocks of 10 ms make 3 s, which is three clicks at once a second.
        for (var t = 0; t < 3000; t += 10)
        {
            player.ReadForTest(0, pcm);
            // Each IEEE float sample takes 4 bytes. sourceGain is applied while converting to
            // bytes.
            var bytes = new byte[480 * 2 * 4];
            for (var i = 0; i < pcm.Length; i++) BitConverter.TryWriteBytes(bytes.AsSpan(i * 4, 4), pcm[i] * sourceGain);
            capture!.Deliver(bytes);
            // 480 * 10 / 10 = 480 frames. This pulls exactly as much as was just delivered.
            output!.Pull(480 * 10 / 10);
            simMs += 10;
        }
        // Stopped before the recorded bytes are read. Any trailing partial float is dropped by the
        // division by 4.
        router.Stop();
        played = output!.Played.ToArray();
        var floats = new float[played.Length / 4];
        for (var i = 0; i < floats.Length; i++) floats[i] = BitConverter.ToSingle(played, i * 4);
        return floats;
    }

    /// <summary>Writes a file, retrying while another process still holds it.</summary>
    private static void WriteRetry(string path, string text)
    {
        // The first 40 IOExceptions are retried 50 ms apart, about 2 s in all. The 41st failure is
        // thrown, because the filter no longer matches.
        for (var tries = 0; ; tries++)
        {
            try { File.WriteAllText(path, text); return; }
            catch (IOException) when (tries < 40) { Thread.Sleep(50); }
        }
    }

    /// <summary>
    /// Reads a private instance field by name. A renamed field throws a NullReferenceException,
    /// which Run reports as a failed run.
    /// </summary>
    private static T F<T>(object o, string name) => (T)o.GetType().GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(o)!;
    /// <summary>
    /// Finds a public or private instance method by name. An overloaded name makes GetMethod throw.
    /// </summary>
    private static object? Call(object o, string name, params object?[] args) => o.GetType().GetMethod(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(o, args);
    /// <summary>
    /// The tuple order is master, rear, underseat, balance, fifth. The expected tuples below follow
    /// it.
    /// </summary>
    private static (int master, int rear, int under, int balance, int fifth) Levels(MainForm f) =>
        (F<TrackBar>(f, "masterVolumeSlider").Value, F<TrackBar>(f, "rearVolumeSlider").Value, F<TrackBar>(f, "verticalVolumeSlider").Value,
         F<TrackBar>(f, "balanceSlider").Value, F<TrackBar>(f, "fifthLevelSlider").Value);

    /// <summary>V8.1-00, V8.1-01: first install defaults — Master 50, Underseat 75, Front/Rear centred, L/R
    /// centred on the silent router screen; and saved settings still load exactly as saved.</summary>
    private static void Defaults(string outDir, Action<string, bool, string> Check)
    {
        // - The shipped defaults: Master 50, Underseat 75, Front/Rear 50, L/R 0.
        var fresh = new UserSettings();
        Check("no settings: Master 50, Underseat 75, Front/Rear centred (50), L/R centred",
            fresh.MasterLevel == 50 && fresh.VerticalLevel == 75 && fresh.RearLevel == 50 && fresh.RearBalance == 0,
            $"{fresh.MasterLevel}/{fresh.VerticalLevel}/{fresh.RearLevel}/{fresh.RearBalance}");

        // - First run (no settings file): the screen starts at Master 50, Underseat 75, fifth 75, Front/Rear 50,
        //   L/R 0; and when a system master is bound, the Windows volume is led to Master 50 once.
        SettingsStore.DirectoryOverride = Fresh(outDir, "defaults-first-run");
        using (var form = new MainForm(null, true, null)) // no settings file exists yet in this scratch folder
        {
            form.ShowInTaskbar = false;
            var screen = Levels(form);
            Check("first run (no settings file): the screen starts at Master 50, Underseat 75, fifth output 75, Front/Rear 50, L/R 0",
                screen.master == 50 && screen.rear == 50 && screen.under == 75 && screen.balance == 0 && screen.fifth == 75, $"{screen}");
            Check("first run is recognised (no settings file)", F<bool>(form, "firstRun"), "");

            // The endpoint slider: every setting has its slider; this one is the ENDPOINT'S volume, bound to a fake.
            form.EnableSystemMaster();
            var manager = form.SystemMasterForTest;
            var windows85 = new FakeVolume { Scalar = 0.85f };
            manager.Bind(windows85);
            // Invoked by reflection because the method is not public.
            Call(form, "ApplySafeStartMaster");
            Check("first run with the system master: a Windows volume of 85 % is turned down to Master 50 % (once)",
                F<TrackBar>(form, "masterVolumeSlider").Value == 50 && Math.Abs(windows85.Scalar - 0.50f) < 1e-6, $"knob {F<TrackBar>(form, "masterVolumeSlider").Value}, Windows {windows85.Scalar:0.00}");
            var windows90 = new FakeVolume { Scalar = 0.90f };
            manager.Bind(windows90); // a later default output: the screen already holds Master 50, so nothing is lowered
            Call(form, "ApplySafeStartMaster");
            // After the first application the knob follows Windows' level (90). The safe cap is
            // not applied again in this form.
            Check("...only once: a later rebind (another source) is left at Windows' level", F<TrackBar>(form, "masterVolumeSlider").Value == 90 && Math.Abs(windows90.Scalar - 0.90f) < 1e-6, $"knob {F<TrackBar>(form, "masterVolumeSlider").Value}");
            manager.Bind((IEndpointVolume?)null);
        }

        // - A Windows volume already lower than 50 is kept; the knob follows it.
        using (var form = new MainForm(null, true, null))
        {
            form.ShowInTaskbar = false;
            form.EnableSystemMaster();
            var windows30 = new FakeVolume { Scalar = 0.30f };
            form.SystemMasterForTest!.Bind(windows30);
            Call(form, "ApplySafeStartMaster");
            Check("first run with a quiet Windows volume (30 %): never raised",
                F<TrackBar>(form, "masterVolumeSlider").Value == 30 && Math.Abs(windows30.Scalar - 0.30f) < 1e-6, $"knob {F<TrackBar>(form, "masterVolumeSlider").Value}");
            form.SystemMasterForTest!.Bind((IEndpointVolume?)null);
        }

        // - Saved settings still load exactly as saved (no safe cap), and Windows' volume is left alone.
        SettingsStore.DirectoryOverride = Fresh(outDir, "defaults-saved");
        var savedLayout = SpeakerLayouts.Legacy(new UserSettings { MasterLevel = 80, RearLevel = 100, VerticalLevel = 100, RearBalance = 10 });
        // This additional output's level of 90 is what the fifth slider is expected to show.
        savedLayout.Add(new PhysicalOutputSetting { Id = "additional-1", Name = "Additional Output", Role = "Additional", GainPercent = 90, OwnLevel = 90 });
        // Written into SettingsDirectory, which follows the override set just above.
        SettingsStore.SaveTo(Path.Combine(SettingsStore.SettingsDirectory, "settings.json"), new UserSettings { LayoutVersion = 2, Outputs = savedLayout, MasterLevel = 80, RearLevel = 100, VerticalLevel = 100, RearBalance = 10 });
        using (var form = new MainForm(null, true, null))
        {
            form.ShowInTaskbar = false;
            var saved = Levels(form);
            Check("saved settings: levels exactly as saved (Master 80, Front/Rear 100, Underseat 100, L/R 10, fifth 90)",
                saved == (80, 100, 100, 10, 90), $"{saved}");
            Check("saved settings: not a first run", !F<bool>(form, "firstRun"), "");
            form.EnableSystemMaster();
            var windows85 = new FakeVolume { Scalar = 0.85f };
            form.SystemMasterForTest!.Bind(windows85);
            Call(form, "ApplySafeStartMaster");
            Check("saved settings with the system master: Windows' 85 % is left alone (no cap after the first run)",
                F<TrackBar>(form, "masterVolumeSlider").Value == 85 && Math.Abs(windows85.Scalar - 0.85f) < 1e-6, "");
            form.SystemMasterForTest!.Bind((IEndpointVolume?)null);
        }
    }

    /// <summary>V8.1-07: the last saved or loaded calibration becomes the preferred restart state — only a calibration
    /// the tester actually saved or loaded, only on restart, only safely.</summary>
    private static void Calibration(string outDir, Action<string, bool, string> Check, Action<string> Info)
    {
        void Set(MainForm f, int master, int rear, int under, int balance, int leftDelay)
        {
            F<TrackBar>(f, "masterVolumeSlider").Value = master;
            F<TrackBar>(f, "rearVolumeSlider").Value = rear;
            F<TrackBar>(f, "verticalVolumeSlider").Value = under;
            F<TrackBar>(f, "balanceSlider").Value = balance;
            F<NumericUpDown>(f, "rearLeftDelay").Value = leftDelay;
        }
        var scratch = Fresh(outDir, "calibration");
        // The settings state sits in a subfolder, apart from the calibration files. Fresh wipes
        // both, so each run starts with nothing remembered.
        SettingsStore.DirectoryOverride = Path.Combine(scratch, "state");
        var fileA = Path.Combine(scratch, "Galvaria A.calvato.json");
        var fileB = Path.Combine(scratch, "Galvaria B.calvato.json");
        // The fields are in Observe's order: master, rear, underseat, balance, Rear Left delay.
        var (A, B) = ((33, 44, 55, -10, 61), (22, 66, 77, 20, 90));

        // - Nothing remembered yet: the restart leaves the saved settings alone.
        Unchanged("nothing remembered yet: a start loads nothing and changes nothing");

        // - SAVE CALIBRATION remembers the file it wrote (the tester saved A explicitly, never loaded).
        using (var form = NewForm())
        {
            Set(form, A.Item1, A.Item2, A.Item3, A.Item4, A.Item5);
            Call(form, "WriteCalibration", fileA);
        }
        Check("SAVE CALIBRATION remembers the file", CalibrationMemory.Recall() == fileA, CalibrationMemory.Recall() ?? "null");

        // - Hard restart: the last calibration (A) is restored after the settings file is lost.
        File.Delete(Path.Combine(SettingsStore.SettingsDirectory, "settings.json"));
        using (var form = NewForm())
        {
            // The levels are captured before the restore, so the detail shows the state it started
            // from.
            var manual = Observe(form);
            Check("restart (settings lost): the saved calibration is loaded (Master 33, Front/Rear 44, Underseat 55, L/R -10, Rear Left delay 61)",
                form.RestoreLastCalibration() && Observe(form) == A, $"before {manual}, after {Observe(form)}");
            Check("...and the screen says CALIBRATION SAVED", F<Label>(form, "calibrationStateLabel").Text == "CALIBRATION SAVED", F<Label>(form, "calibrationStateLabel").Text);
        }

        // - LOAD CALIBRATION by hand still works, and the loaded file becomes the remembered one.
        using (var form = NewForm())
        {
            Set(form, B.Item1, B.Item2, B.Item3, B.Item4, B.Item5);
            Call(form, "WriteCalibration", fileB);
        }
        using (var form = NewForm())
        {
            form.LoadCalibrationFile(fileA);
            Check("LOAD CALIBRATION by hand still works (file A over B)", Observe(form) == A, $"{Observe(form)}");
        }
        Check("...and the loaded file becomes the remembered one", CalibrationMemory.Recall() == fileA, "");
        using (var form = NewForm())
        {
            var manual = Observe(form);
            Check("restart after loading by hand (Galvaria's case): the screen started from the older settings (B) and the loaded file (A) is restored",
                manual == B && form.RestoreLastCalibration() && Observe(form) == A, $"before {manual}, after {Observe(form)}");
        }

        // - A session that is only TESTING never overwrites the remembered calibration, so re-running a quick
        //   single-output test does not bury the working calibration behind its own settings.
        using (var form = NewForm(remember: false))
        {
            // remember is false here, so this write must leave the remembered file (A) unchanged.
            Set(form, 11, 11, 11, 0, 11);
            Call(form, "WriteCalibration", Path.Combine(scratch, "test session.calvato.json"));
        }
        Check("a test or DropFlip authoring session never changes the remembered calibration", CalibrationMemory.Recall() == fileA, "");

        // - A file that no longer exists starts normally and safely ...
        using (var form = NewForm()) { Set(form, B.Item1, B.Item2, B.Item3, B.Item4, B.Item5); Call(form, "WriteCalibration", fileB); form.LoadCalibrationFile(fileA); }
        // A became the remembered file through the load just above. Deleting it now tests a memory
        // that points at nothing.
        File.Delete(fileA);
        Unchanged("missing file: start normally with the saved settings (no error, nothing changed)");
        Check("...and it is logged", Log().Contains("missing") && Log().Contains(fileA), "");

        // ... as does a file that cannot be read, and a file with a value out of range -
        WriteRetry(fileA, "{ this is not a calibration");
        Unchanged("unreadable file: start normally (no error, nothing changed)");
        Check("...and it is logged", Log().Contains("could not be read"), "");
        // This relies on the exact serialized text "MasterLevel": 22. If the format differs,
        // Replace changes nothing and the file stays a valid copy of B.
        WriteRetry(fileA, File.ReadAllText(fileB).Replace("\"MasterLevel\": 22", "\"MasterLevel\": 500"));
        Unchanged("a value out of range: refused whole, nothing half-applied");

        // - ... and an unreadable memory file is a normal first run.
        WriteRetry(Path.Combine(SettingsStore.SettingsDirectory, "last-calibration.json"), "garbage");
        Unchanged("an unreadable memory file: start normally");
        Check("...and it is logged", Log().Contains("remembered calibration could not be read"), "");

        // The restore log is copied into the report, for reading when a check fails.
        Info("calibration-restore.log:");
        foreach (var line in Log().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries)) Info("  " + line);

        // ---- Helpers.
        string Log() => File.Exists(CalibrationMemory.LogPath) ? File.ReadAllText(CalibrationMemory.LogPath) : "";
        void Unchanged(string name)
        {
            // Each probe uses a fresh form, so it sees only what is on disk.
            using var f = NewForm();
            var before = Observe(f);
            var restored = f.RestoreLastCalibration();
            // Both must hold: the restore reports false, and not one level moved.
            Check(name, !restored && Observe(f) == before, $"before {before}, after {Observe(f)}");
        }
    }

    private static string Fresh(string outDir, string name)
    {
        var dir = Path.Combine(outDir, "scratch", name);
        // Deleting leftovers from an earlier run means "no settings file" and "nothing remembered"
        // really hold.
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>A silent test session: no audio device opens; with <paramref name="remember"/> false the remembered
    /// calibration is NOT overwritten.</summary>
    internal static MainForm NewForm(bool remember = true) => new(null, true, null) { ShowInTaskbar = false, RememberCalibrationForTest = remember };
    /// <summary>
    /// The delay control holds a decimal value. It is cast to int so the tuples compare.
    /// </summary>
    internal static (int master, int rear, int under, int balance, int leftDelay) Observe(MainForm f) =>
        (F<TrackBar>(f, "masterVolumeSlider").Value, F<TrackBar>(f, "rearVolumeSlider").Value, F<TrackBar>(f, "verticalVolumeSlider").Value,
         F<TrackBar>(f, "balanceSlider").Value, (int)F<NumericUpDown>(f, "rearLeftDelay").Value);

    /// <summary>Records the click routed to one endpoint; plays nothing. Slots into <see cref="AudioRouter.OutputFactory"/>.</summary>
    private sealed class StandInOutput : IWavePlayer
    {
        public readonly MemoryStream Played = new();
        public IWaveProvider? Source;
        public PlaybackState PlaybackState { get; private set; }
        public float Volume { get; set; } = 1f;
        /// <summary>
        /// Before Init it reports 48 kHz stereo float.
        /// </summary>
        public WaveFormat OutputWaveFormat => Source?.WaveFormat ?? WaveFormat.CreateIeeeFloatWaveFormat(Fs, 2);
        public event EventHandler<StoppedEventArgs>? PlaybackStopped { add { } remove { } }
        public void Init(IWaveProvider waveProvider) => Source = waveProvider;
        public void Play() => PlaybackState = PlaybackState.Playing;
        public void Stop() => PlaybackState = PlaybackState.Stopped;
        public void Pause() => PlaybackState = PlaybackState.Paused;
        public void Dispose() => PlaybackState = PlaybackState.Stopped;
        public void Pull(int frames)
        {
            var buffer = new byte[frames * 2 * 4];
            // Read may return fewer bytes than asked, and only those are recorded.
            var read = Source!.Read(buffer, 0, buffer.Length);
            Played.Write(buffer, 0, read);
        }
    }

    /// <summary>A source capture that hands the test whatever it is asked to deliver. Slots into <see cref="AudioRouter.CaptureFactory"/>.</summary>
    private sealed class StandInCapture : IWaveIn
    {
        public WaveFormat WaveFormat { get; set; } = WaveFormat.CreateIeeeFloatWaveFormat(Fs, 2);
        public event EventHandler<WaveInEventArgs>? DataAvailable;
        public event EventHandler<StoppedEventArgs>? RecordingStopped { add { } remove { } }
        public void StartRecording() { }
        public void StopRecording() { }
        public void Dispose() { }
        /// <summary>
        /// The event runs on the caller's thread, so every subscribed handler has run before
        /// Deliver returns.
        /// </summary>
        public void Deliver(byte[] bytes) => DataAvailable?.Invoke(this, new WaveInEventArgs(bytes, bytes.Length));
    }

    /// <summary>A probe-free endpoint: the test scripts Scalar directly. Lets every Windows-volume path be
    /// tested without a real sound card.</summary>
    private sealed class FakeVolume : IEndpointVolume
    {
        public float Scalar { get; set; }
        /// <summary>
        /// For example, 0.5 gives about -6.02 dB. Zero or less is pinned at -96 dB instead of the
        /// log of zero.
        /// </summary>
        public float Db => Scalar <= 0 ? -96f : (float)(20 * Math.Log10(Scalar));
        public bool Mute { get; set; }
        public bool HardwareVolume { get; set; }
        public void Dispose() { }
    }
}
