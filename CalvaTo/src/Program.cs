/*
 * Main turns the command line into one of many self-test, acceptance and screenshot modes, or else
 * the normal product launch. Early modes are matched only when the switch is the first argument,
 * and they return the test's own exit code. Later modes find their switch anywhere in the list and
 * read the next argument as a path. Two AudioRouter flags are set at different points, so branches
 * above the second assignment run before LegacyShaker is set. The normal launch then runs in this
 * order: staged update, terms gate, license gate, MainForm with optional shell features, focus
 * logging, the message loop and disposal of the static services.
 */
namespace CalvaTo;

static class Program
{
    /// <summary>
    /// Taken from V7Shell, so the shell and the update checks below read the same version string.
    /// </summary>
    internal const string AppVersion = V7Shell.AppVersion;

    /// <summary>
    /// Windows Forms needs a single-threaded apartment on the UI thread, and every form opened
    /// below runs on this thread.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        // Must come before any form is created, because the test branches below build forms too.
        ApplicationConfiguration.Initialize();
        // Matched anywhere in args and ignoring case, unlike the first-argument switches below,
        // which use a case-sensitive ==. With no arguments, FirstOrDefault gives null and none of
        // them match.
        AudioRouter.LegacyDriftTrim = args.Any(x => x.Equals("--v75-drift-trim", StringComparison.OrdinalIgnoreCase));
        // Each of these branches reads its path from args[1] and hands its result straight back as
        // the process exit code.
        if (args.FirstOrDefault() == "--five-output-acceptance")
        {
            return FiveOutputAcceptance.Run(args[1]);
        }
        if (args.FirstOrDefault() == "--fifth-persistence-test")
        {
            return FifthOutputRegression.Run(args[1]);
        }
        if (args.FirstOrDefault() == "--v851-test")
        {
            // Some tests get an absolute path and others get the raw argument. Relative paths
            // resolve against the current directory in both cases, but only here is that fixed
            // before the call.
            return V851Test.Run(Path.GetFullPath(args[1]));
        }
        if (args.FirstOrDefault() == "--system-master-test")
        {
            return V7SystemMasterTest.Run(args[1]);
        }
        if (args.FirstOrDefault() == "--knob-rule-test")
        {
            return V861KnobRuleTest.Run(args[1]);
        }
        if (args.FirstOrDefault() == "--solo-mute2-test")
        {
            return V862SoloMuteTest.Run(args[1]);
        }
        if (args.FirstOrDefault() == "--solo-mute-test")
        {
            return V861SoloMuteTest.Run(args[1]);
        }
        if (args.FirstOrDefault() == "--solo-run-test")
        {
            return V861SoloRunTest.Run(args[1]);
        }
        if (args.FirstOrDefault() == "--solo-keys-test")
        {
            return V861SoloKeysTest.Run(args[1]);
        }
        if (args.FirstOrDefault() == "--master-reopen-test")
        {
            return V861MasterReopenTest.Run(args[1]);
        }
        // Set only at this point, so the branches above see LegacyShaker at whatever value it had
        // before Main ran.
        AudioRouter.LegacyShaker = args.Any(x => x.Equals("--v75-shaker", StringComparison.OrdinalIgnoreCase));
        if (args.FirstOrDefault() == "--v8-drift-test")
        {
            return V8DriftTest.Run(args[1]);
        }
        if (args.FirstOrDefault() == "--v8-shaker-test")
        {
            return V8ShakerTest.Run(args[1]);
        }
        if (args.FirstOrDefault() == "--shaker-row-test")
        {
            return V860ShakerRowTest.Run(args[1]);
        }
        if (args.FirstOrDefault() == "--v8-focus-test")
        {
            return V8FocusTest.Run(args[1]);
        }
        if (args.FirstOrDefault() == "--v81-engine-test")
        {
            return V81EngineTest.Run(args[1]);
        }
        if (args.FirstOrDefault() == "--v82-license-test")
        {
            return V82LicenseTest.Run(args[1]);
        }
        if (args.FirstOrDefault() == "--v83-update-test")
        {
            return V83UpdateTest.Run(args[1]);
        }
        if (args.FirstOrDefault() == "--safe-speaker-test")
        {
            return V84SafeSpeakerTest.Run(Path.GetFullPath(args[1]));
        }
        if (args.FirstOrDefault() == "--pin-test")
        {
            return V84PinTest.Run(Path.GetFullPath(args[1]));
        }
        if (args.FirstOrDefault() == "--source-delay-capture-test")
        {
            return V84SourceDelayCaptureTest.Run(Path.GetFullPath(args[1]));
        }
        if (args.FirstOrDefault() == "--sd-tap-test")
        {
            return V85SourceDelayTapTest.Run(Path.GetFullPath(args[1]));
        }
        if (args.FirstOrDefault() == "--sd-click-acceptance-selftest")
        {
            return SdClickAcceptanceSelfTest.Run(Path.GetFullPath(args[1]));
        }
        if (args.FirstOrDefault() == "--sd-click-acceptance")
        {
            // Gets the whole argument array and parses its own options.
            return SdClickAcceptance.Run(args);
        }
        if (args.FirstOrDefault() == "--source-delay-ui-test")
        {
            return V84SourceDelayUiTest.Run(Path.GetFullPath(args[1]));
        }
        if (args.FirstOrDefault() == "--sd-setup-test")
        {
            return V85SdSetupTest.Run(Path.GetFullPath(args[1]));
        }
        // Opens the activation dialog as if no license were present, with SaveKey set to false.
        // Options: args[2] is the mode, and online mode also reads args[3] and an optional
        // args[4].
        if (args.FirstOrDefault() == "--activation-smoke")
        {
            string img = Path.GetFullPath(args[1]);
            using var f = new ActivationForm(new CalvaTo.Licensing.LicenseStatus(CalvaTo.Licensing.LicenseState.Missing, null, null))
            { ShowInTaskbar = false, SaveKey = false };
            string? mode = args.Length > 2 ? args[2] : "";
            // Shown plus BeginInvoke defers the work until the form has finished showing, so the
            // capture includes painted controls.
            f.Shown += (_, __) => f.BeginInvoke(new Action(() =>
            {
                // This and the next if are separate. For "paste-machine-code" the machine code is
                // submitted, and then the else of the online test takes the snapshot at once. For
                // an empty mode only the snapshot happens.
                if (mode == "paste-machine-code") f.TestActivate(f.MachineCodeText);
                // In online mode the snapshot waits for the result callback. It writes the text
                // beside the image as .txt and skips the capture if the form was already disposed.
                if (mode == "online") f.TestOnline(args[3], args.Length > 4 ? args[4] : "",
                    r => { File.WriteAllText(Path.ChangeExtension(img, ".txt"), r); if (!f.IsDisposed) { Snap(); f.Close(); } });
                else { Snap(); f.Close(); }
                // Captures the client area only, including child controls, and creates the image's
                // folder first.
                void Snap()
                {
                    using var bmp = new Bitmap(f.ClientSize.Width, f.ClientSize.Height);
                    f.DrawToBitmapWithChildren(bmp, new Rectangle(Point.Empty, bmp.Size));
                    Directory.CreateDirectory(Path.GetDirectoryName(img)!); bmp.Save(img);
                }
            }));
            Application.Run(f);
            // After the loop ends, an OK result replaces any .txt written by the callback.
            if (mode == "online" && f.DialogResult == DialogResult.OK)
            {
                File.WriteAllText(Path.ChangeExtension(img, ".txt"), "ACTIVATED (key verified for this PC)");
            }
            // Online mode counts as success even with no image. Other modes return 3 if the
            // snapshot is missing.
            return File.Exists(img) || mode == "online" ? 0 : 3;
        }
        if (args.FirstOrDefault() == "--terms-smoke")
        {
            string img = Path.GetFullPath(args[1]);
            // Unlike the activation smoke, this captures the full window size rather than the
            // client area.
            using var f = new TermsForm() { ShowInTaskbar = false };
            f.Shown += (_, __) => f.BeginInvoke(new Action(() =>
            {
                // "ticked" in args[2] ticks the box before the capture, so both states can be
                // photographed.
                if (args.Length > 2 && args[2] == "ticked") f.TestTick();
                using var bmp = new Bitmap(f.Width, f.Height);
                f.DrawToBitmapWithChildren(bmp, new Rectangle(Point.Empty, bmp.Size));
                Directory.CreateDirectory(Path.GetDirectoryName(img)!); bmp.Save(img); f.Close();
            }));
            Application.Run(f);
            return File.Exists(img) ? 0 : 3;
        }
        if (args.FirstOrDefault() == "--location-test")
        {
            return LocationRegression.Run(args[1]);
        }
        if (args.FirstOrDefault() == "--spatial-audition-location-test")
        {
            return SpatialAuditionLocationTest.Run(args[1], args[2]);
        }
        if (args.FirstOrDefault() == "--spatial-audition-speaker-test")
        {
            return SpeakerSessionTests.AuditionOnSpeakers(args[1], args[2], args[3]);
        }
        if (args.FirstOrDefault() == "--prepare-live")
        {
            return SpeakerSessionTests.PrepareLive(args[1], args[2]);
        }
        if (args.FirstOrDefault() == "--coexistence-signal")
        {
            return CoexistenceAcceptance.Signal(args);
        }
        if (args.FirstOrDefault() == "--coexistence-ui-test")
        {
            return CoexistenceAcceptance.UiPath(args[1]);
        }
        if (args.FirstOrDefault() == "--coexistence-timing")
        {
            return CoexistenceAcceptance.Timing(args[1], args[2]);
        }
        if (args.FirstOrDefault() == "--coexistence-latency")
        {
            return CoexistenceAcceptance.Latency(args[1], args[2]);
        }
        if (args.FirstOrDefault() == "--coexistence-acceptance")
        {
            return CoexistenceAcceptance.Run(args[1], args[2]);
        }
        // Everything from here on uses a state folder beside the executable. The branches above
        // return before it is created.
        string stateRoot = Path.Combine(AppContext.BaseDirectory, "CandidateState");
        Directory.CreateDirectory(stateRoot);
        string candidateSettings = Path.Combine(stateRoot, "settings.json");
        string installedSettings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalvaTo", "settings.json");
        // Seeded only once: an existing candidate settings file is never overwritten by the
        // installed copy.
        if (!File.Exists(candidateSettings) && File.Exists(installedSettings))
        {
            File.Copy(installedSettings, candidateSettings);
        }
        if (args.FirstOrDefault() == "--acceptance-spatial-ui")
        {
            // Always returns 0 when the form closes. The test result has to come from the form's
            // own output.
            Application.Run(new MainForm(Path.GetFullPath(args[1]), true, null, Path.GetFullPath(args[2])));
            return 0;
        }
        if (args.FirstOrDefault() == "--dial-test")
        {
            return V8DialTest.Run(Path.GetFullPath(args[1]));
        }
        if (args.FirstOrDefault() == "--audition-owned-acceptance")
        {
            // args[3] optionally sets a count, defaulting to 5, and int.Parse throws on a
            // non-numeric value. The two audition modes differ only in the final boolean.
            return AuditionAcceptance.Run(args[1], args[2], args.Length > 3 ? int.Parse(args[3]) : 5, false);
        }
        if (args.FirstOrDefault() == "--audition-acceptance")
        {
            return AuditionAcceptance.Run(args[1], args[2], args.Length > 3 ? int.Parse(args[3]) : 5, true);
        }
        if (args.FirstOrDefault() == "--observe-car-launch")
        {
            // Whatever CarLaunch.Open returns is written to launch-result.txt in the folder named
            // by args[2].
            File.WriteAllText(Path.Combine(args[2], "launch-result.txt"), CarLaunch.Open(args[1], args[2]));
            return 0;
        }
        if (args.FirstOrDefault() == "--product-flow-test")
        {
            return ProductFlowRegression.Run(args[1], args[2]);
        }
        // From here the switches may appear anywhere, and the value is the next argument. IndexOf
        // is case-sensitive, while the FindIndex checks below ignore case.
        int eqSmoke = Array.IndexOf(args, "--eq-ui-smoke");
        if (eqSmoke >= 0)
        {
            var stem = new SpatialV5Stem();
            int saves = 0;
            // The save callback only counts calls, so the test can prove the EQ form reported a
            // change.
            using var form = new SpatialEqForm("Engine exterior", Color.FromArgb(240, 225, 0), stem,
                () => saves++) { ShowInTaskbar = false };
            // The capture waits one 350 ms tick after Shown. The handler stops the timer first, so
            // it fires once.
            using var timer = new System.Windows.Forms.Timer { Interval = 350 };
            form.Shown += (_, __) =>
            {
                // Descendants walks in pre-order, so First picks the first TrackBar and CheckBox
                // in control-tree order.
                Descendants(form).OfType<TrackBar>().First().Value = -60;
                Descendants(form).OfType<CheckBox>().First().Checked = true;
                timer.Start();
            };
            timer.Tick += (_, __) =>
            {
                timer.Stop();
                using var bmp = new Bitmap(form.ClientSize.Width, form.ClientSize.Height);
                form.DrawToBitmapWithChildren(bmp, new Rectangle(Point.Empty, bmp.Size));
                bmp.Save(Path.GetFullPath(args[eqSmoke + 1]));
                form.Close();
            };
            Application.Run(form);
            // Passes only if a save happened, EQ ended enabled, and the preamp is -6 dB within
            // 0.001. The check expects a trackbar value of -60 to land as -6 dB. Any other outcome
            // exits with 4.
            return saves > 0 && stem.EqEnabled && Math.Abs(stem.EqPreampDb + 6) < .001 ? 0 : 4;
        }
        int core = Array.FindIndex(args, x => x.Equals("--core-self-test", StringComparison.OrdinalIgnoreCase));
        if (core >= 0)
        {
            // With no following argument, results go to core-test-results beside the executable.
            return CoreRegression.Run(core + 1 < args.Length
                ? args[core + 1]
                : Path.Combine(AppContext.BaseDirectory, "core-test-results"));
        }
        int invariants = Array.FindIndex(args, x => x.Equals("--system-invariants", StringComparison.OrdinalIgnoreCase));
        if (invariants >= 0)
        {
            return SystemInvariantGate.Run(invariants + 1 < args.Length
                ? args[invariants + 1]
                : Path.Combine(AppContext.BaseDirectory, "system-invariants"));
        }
        int outputUiSmoke = Array.FindIndex(args, x => x.Equals("--core-ui-smoke", StringComparison.OrdinalIgnoreCase));
        if (outputUiSmoke >= 0)
        {
            string imagePath = outputUiSmoke + 1 < args.Length
                ? Path.GetFullPath(args[outputUiSmoke + 1])
                : Path.Combine(AppContext.BaseDirectory, "core-output-manager.png");
            // Three outputs with fixed gains, delays and positions are built in code, so the
            // layout screenshot is the same on every run and needs no real devices.
            var outputs = new[]
            {
                new PhysicalOutputSetting { Id = "side-left", EndpointId = "usb-speaker-left",
                    Name = "Side Left", Role = "Side Left", DefaultMix = DefaultMixRoute.Left,
                    GainPercent = 82, DelayMs = 34, X = -1, Y = 0, Z = 0 },
                new PhysicalOutputSetting { Id = "side-right", EndpointId = "usb-speaker-right",
                    Name = "Side Right", Role = "Side Right", DefaultMix = DefaultMixRoute.Right,
                    GainPercent = 80, DelayMs = 37, X = 1, Y = 0, Z = 0 },
                new PhysicalOutputSetting { Id = "ceiling", EndpointId = "bluetooth-ceiling",
                    Name = "Ceiling", Role = "Height", DefaultMix = DefaultMixRoute.Mono,
                    GainPercent = 58, DelayMs = 116, Z = 1 }
            };
            // An empty endpoint array is passed, so the form is drawn from the hand-built outputs
            // alone.
            using var form = new OutputLayoutForm(outputs, Array.Empty<AudioEndpoint>(), 20, true)
            { ShowInTaskbar = false };
            form.Shown += (_, _) => form.BeginInvoke(() =>
            {
                using var bitmap = new Bitmap(form.Width, form.Height);
                form.DrawToBitmapWithChildren(bitmap, new Rectangle(Point.Empty, bitmap.Size));
                Directory.CreateDirectory(Path.GetDirectoryName(imagePath)!);
                bitmap.Save(imagePath);
                form.Close();
            });
            Application.Run(form);
            return File.Exists(imagePath) ? 0 : 3;
        }
        int uiSmoke = Array.FindIndex(args, x => x.Equals("--main-ui-smoke", StringComparison.OrdinalIgnoreCase));
        if (uiSmoke >= 0)
        {
            string imagePath = uiSmoke + 1 < args.Length
                ? Path.GetFullPath(args[uiSmoke + 1])
                : Path.Combine(AppContext.BaseDirectory, "core-main.png");
            using var form = new MainForm(null, true, null, null) { ShowInTaskbar = false };
            form.Shown += (_, _) => form.BeginInvoke(() =>
            {
                using var bitmap = new Bitmap(form.Width, form.Height);
                form.DrawToBitmapWithChildren(bitmap, new Rectangle(Point.Empty, bitmap.Size));
                Directory.CreateDirectory(Path.GetDirectoryName(imagePath)!);
                bitmap.Save(imagePath);
                form.Close();
            });
            Application.Run(form);
            return File.Exists(imagePath) ? 0 : 3;
        }
        int spatialUiSmoke = Array.FindIndex(args, x => x.Equals("--spatial-ui-smoke", StringComparison.OrdinalIgnoreCase));
        if (spatialUiSmoke >= 0)
        {
            string imagePath = spatialUiSmoke + 1 < args.Length
                ? Path.GetFullPath(args[spatialUiSmoke + 1])
                : Path.Combine(AppContext.BaseDirectory, "core-spatial-active.png");
            // A GUID in "N" format makes the name unique per run. "Local\" keeps the named object
            // inside the current session, so parallel runs do not share a channel.
            string channelName = "Local\\CalvaToSpatialUiTest_" + Guid.NewGuid().ToString("N");
            var channel = new CalvaTo.Live.SpatialControlChannel(channelName);
            // The using declaration keeps the acquired handle held until Main returns. That way
            // MainForm finds spatial control already owned when it checks.
            using var fakeSpatial = channel.Acquire(new CalvaTo.Live.SpatialControlSnapshot(100, 100, 0, 100, 50, 50, 100));
            bool valid = false;
            using var form = new MainForm(null, true, channel, null) { ShowInTaskbar = false };
            form.Shown += (_, _) => form.BeginInvoke(() =>
            {
                var ownership = form.VerifySpatialOwnershipForTest();
                // All four parts of the ownership result must match: Item1 true, Item2 false,
                // Item3 exactly "SPATIAL AUDIO ACTIVE", and Item4 containing that text.
                valid = ownership.Item1 &&
                    !ownership.Item2 &&
                    ownership.Item3 == "SPATIAL AUDIO ACTIVE" &&
                    ownership.Item4.Contains("SPATIAL AUDIO ACTIVE");
                using var bitmap = new Bitmap(form.ClientSize.Width, form.ClientSize.Height);
                form.DrawToBitmapWithChildren(bitmap, new Rectangle(Point.Empty, bitmap.Size));
                Directory.CreateDirectory(Path.GetDirectoryName(imagePath)!);
                bitmap.Save(imagePath);
                form.Close();
            });
            Application.Run(form);
            return valid && File.Exists(imagePath) ? 0 : 3;
        }
        // Both indexes are found first. If both switches are given, validation wins and Main
        // returns before --profile is used.
        int profileIndex = Array.FindIndex(args, x => x.Equals("--profile", StringComparison.OrdinalIgnoreCase));
        int validateIndex = Array.FindIndex(args, x => x.Equals("--validate-profile", StringComparison.OrdinalIgnoreCase));
        // Any failure, including a missing path, exits with 2 and prints nothing.
        if (validateIndex >= 0)
        {
            try
            {
                if (validateIndex + 1 >= args.Length)
                {
                    throw new InvalidDataException("--validate-profile requires an absolute path.");
                }
                var profile = SpatialV5Profiles.LoadFromPath(args[validateIndex + 1]);
                // Stem names that count as movable objects are sorted ignoring case, so the
                // printed list is stable between runs.
                string[] draggable = profile.Stems.Keys
                    .Where(profile.IsMovableSpatialObject)
                    .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                // Counts event contracts whose Role property equals "AutomaticPositional" in any
                // case. Contracts without a Role are not counted.
                int automaticContracts = profile.EventContracts.Count(contract =>
                    contract.TryGetProperty("Role", out var role)
                    && string.Equals(role.GetString(), "AutomaticPositional", StringComparison.OrdinalIgnoreCase));
                // Example output: "PROFILE_VALID: Model; draggable=2 [door, engine]; automatic=1".
                Console.WriteLine($"PROFILE_VALID: {profile.CarModel}; draggable={draggable.Length} [{string.Join(", ", draggable)}]; automatic={automaticContracts}");
                return 0;
            }
            catch
            {
                return 2;
            }
        }
        string? profilePath = null;
        // The profile is loaded here only to reject a bad path before any gate or window appears.
        // The loaded result is discarded, and only the absolute path goes on to MainForm.
        if (profileIndex >= 0)
        {
            try
            {
                if (profileIndex + 1 >= args.Length)
                {
                    throw new InvalidDataException("--profile requires an absolute path.");
                }
                profilePath = Path.GetFullPath(args[profileIndex + 1]);
                SpatialV5Profiles.LoadFromPath(profilePath);
            }
            catch (Exception exception)
            {
                MessageBox.Show("Spatial could not open this DropFlip handoff.\n\n" + exception.Message,
                    "Invalid DropFlip handoff", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Exit code 2 matches the --validate-profile failure code.
                return 2;
            }
        }
        int onlyIndex = Array.IndexOf(args, "--only");
        // Ignored when --only is the last argument.
        if (onlyIndex >= 0 && onlyIndex + 1 < args.Length)
        {
            V7BridgeTest.Only = args[onlyIndex + 1];
        }
        if (args.FirstOrDefault() == "--v7-bridge-test")
        {
            return V7BridgeTest.Run(args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "v7-bridge-test"));
        }
        // A candidate downloaded on the previous launch is swapped in now, before anything else loads,
        // unless explicitly told to stay put.
        bool updateOn = !args.Any(x => x.Equals("--no-update", StringComparison.OrdinalIgnoreCase));
        // When the staged update is applied, Main returns 0 at once, and neither gate nor form is
        // shown.
        if (updateOn && UpdateService.TryApplyStaged(AppVersion)) return 0;
        // The terms gate runs first; declining exits cleanly without offering a trial.
        if (!args.Any(x => x.Equals("--no-license", StringComparison.OrdinalIgnoreCase))
            && !TermsGate.Ensure())
        {
            // Exit codes stay distinct: 6 means terms declined and 5 means activation failed, so a
            // caller can tell them apart.
            return 6;
        }
        // The product entry checks activation unless a test harness explicitly skipped product state.
        if (!args.Any(x => x.Equals("--no-license", StringComparison.OrdinalIgnoreCase))
            && !LicenseGate.Ensure())
        {
            return 5;
        }
        // This hook is assigned before MainForm is built, so it is already in place when the form
        // and shell start.
        V7Bridge.SourceDelaySetupRequested = CalvaTo.SourceDelaySetup.Request;
        // Unlike the test launches, the product run passes the SpatialCars folder under the
        // candidate state root.
        var mainForm = new MainForm(profilePath, false, null, Path.Combine(stateRoot, "SpatialCars"));
        if (updateOn)
        {
            // BeginInvoke puts Close on the form's UI thread, so ExitApp can be called from any
            // thread.
            UpdateService.Current = new UpdateService(AppVersion) { ExitApp = () => mainForm.BeginInvoke(new Action(mainForm.Close)) };
            UpdateService.Current.Start();
        }
        if (!args.Any(x => x.Equals("--classic", StringComparison.OrdinalIgnoreCase)))
        {
            // Each shell feature is switched on here and only in this branch, so --classic gives a
            // bare MainForm without them. KeepAwake has no opt-out switch.
            var shell = V7Shell.Attach(mainForm, null);
            shell.AutoMini = !args.Any(x => x.Equals("--no-auto-mini", StringComparison.OrdinalIgnoreCase));
            // Activation already owns the first-launch welcome.
            if (LicenseGate.JustActivated)
            {
                // The guide opens only after the window is shown, and only on the launch that just
                // activated.
                mainForm.Shown += (_, _) => shell.OpenGuide();
            }
            if (!args.Any(x => x.Equals("--no-system-master", StringComparison.OrdinalIgnoreCase)))
            {
                mainForm.EnableSystemMaster();
            }
            mainForm.EnableKeepAwake();
            if (!args.Any(x => x.Equals("--no-safe-speakers", StringComparison.OrdinalIgnoreCase)))
            {
                mainForm.EnableSafeSpeakers();
            }
            if (!args.Any(x => x.Equals("--no-dial", StringComparison.OrdinalIgnoreCase)))
            {
                // The dial callback pushes the shell with false. The second argument is passed as
                // true.
                mainForm.EnableDial(() => shell.Push(false), true);
            }
        }
        // Installed after setup and before the message loop, so errors raised during Run go to
        // this handler.
        V7PlainErrors.InstallUnexpectedHandler();
        // Focus profiling is on by default; --no-focus-log silences it.
        if (!args.Any(x => x.Equals("--no-focus-log", StringComparison.OrdinalIgnoreCase)))
        {
            FocusWatch.Current = FocusWatch.Start(null);
        }
        if (FocusWatch.Current != null)
        {
            // Records the exact options the session started with, or "(none)" when there were
            // none.
            FocusWatch.Note("options: " + (args.Length == 0 ? "(none)" : string.Join(" ", args)));
        }
        Application.Run(mainForm);
        // Runs after the message loop ends. Each static is disposed and then cleared, so nothing
        // keeps a reference to a disposed service.
        FocusWatch.Current?.Dispose();
        FocusWatch.Current = null;
        UpdateService.Current?.Dispose();
        UpdateService.Current = null;
        return 0;
    }

    /// <summary>
    /// A recursive pre-order walk: each child comes before its own children, and siblings keep
    /// their Controls order.
    /// </summary>
    internal static IEnumerable<Control> Descendants(Control c) =>
        c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(Descendants(x)));
}
