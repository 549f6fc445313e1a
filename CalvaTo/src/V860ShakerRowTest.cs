/*
 * Drives the main form and the audio router without showing any window, to check which output rows
 * get the shaker stage in Standard and Muted Source setups, and how the level sliders, Reset,
 * Mute, keep-awake and TONE follow that choice. Run swaps the router's capture, output and clock
 * factories for in-memory classes, builds forms from settings files it writes into a fresh state
 * folder, and reads private fields and methods by reflection. StageRows and Running start and stop
 * the router on a form's current routing targets; Running also feeds three seconds of tone and
 * collects each row's peak. Every check adds a PASS, FAIL or SKIP line, and the lines go to
 * shaker-row-test.txt under a summary line.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace CalvaTo
{
    /// <summary>
    /// V8.6.0 "shaker row": which rows the router gives the bass-shaker stage, in Standard and in Muted Source,
    /// and how the Bass shaker level, the Underseat level, Reset, Mute, keep-awake and the TONE check follow it.
    /// The router runs on stand-in capture and output devices with a simulated clock; the results go to
    /// shaker-row-test.txt in the output folder.
    /// </summary>
    internal static class V860ShakerRowTest
    {
        /// <summary>
        /// Sample rate of the generated tone, and of the output format reported when no provider is
        /// attached; 10 ms at this rate is the 480 frames Running sends per step.
        /// </summary>
        private const int Fs = 48000;
        /// <summary>
        /// Peak amplitude of the test sine, where full scale is 1.0; expected peaks scale from it,
        /// so a stage row at 100 % with master gain 1 expects 0.05 × 3 = 0.15.
        /// </summary>
        private const float Tone = 0.05f;
        /// <summary>The page script's rule that shows the Fifth Output default as 'Bass Shaker'.</summary>
        internal const string PageRuleText = "const role=m[1]===\"Fifth Output\"?\"Bass Shaker\":m[1]";

        /// <summary>
        /// Capture device whose start and stop calls do nothing: audio reaches the router only when
        /// Deliver raises DataAvailable with a buffer the caller built.
        /// </summary>
        private sealed class StandInCapture : IWaveIn
        {
            /// <summary>
            /// Reports 48 kHz stereo 32-bit float, the same layout Running writes: 8 bytes per
            /// frame, left then right.
            /// </summary>
            public WaveFormat WaveFormat { get; set; } = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);

            public event EventHandler<WaveInEventArgs> DataAvailable;
            /// <summary>
            /// Subscribers are discarded, so this event never reaches the router.
            /// </summary>
            public event EventHandler<StoppedEventArgs> RecordingStopped { add { } remove { } }

            public void StartRecording() { }
            public void StopRecording() { }
            public void Dispose() { }

            /// <summary>
            /// Hands the whole buffer to subscribers on the calling thread; Running passes 480
            /// frames × 8 bytes = 3840 bytes per call.
            /// </summary>
            public void Deliver(byte[] bytes)
            {
                DataAvailable?.Invoke(this, new WaveInEventArgs(bytes, bytes.Length));
            }
        }

        /// <summary>
        /// Output player that never plays by itself: Pull reads from the provider given to Init and
        /// records the loudest sample of each read, so a row's real level can be compared with its
        /// expected level.
        /// </summary>
        private sealed class StandInOutput : IWavePlayer
        {
            /// <summary>
            /// Per-pull peaks, oldest first, capped at 20 entries by Pull.
            /// </summary>
            private readonly Queue<float> recent = new();
            public IWaveProvider Source;
            public float Volume { get; set; } = 1f;
            /// <summary>
            /// Loudest sample across the kept pulls; 0 before any pull, so a row that was never
            /// pulled reads as silent.
            /// </summary>
            public float RecentPeak => recent.Count == 0 ? 0f : recent.Max();
            public PlaybackState PlaybackState { get; private set; }
            /// <summary>
            /// The provider's format once Init has run, otherwise 48 kHz stereo float.
            /// </summary>
            public WaveFormat OutputWaveFormat => Source?.WaveFormat ?? WaveFormat.CreateIeeeFloatWaveFormat(Fs, 2);

            /// <summary>
            /// Subscribers are discarded and the event is never raised.
            /// </summary>
            public event EventHandler<StoppedEventArgs> PlaybackStopped { add { } remove { } }

            /// <summary>
            /// Init only stores the provider; nothing is read from it until Pull.
            /// </summary>
            public void Init(IWaveProvider waveProvider) => Source = waveProvider;

            public void Play() => PlaybackState = PlaybackState.Playing;

            public void Stop() => PlaybackState = PlaybackState.Stopped;

            public void Pause() => PlaybackState = PlaybackState.Paused;

            public void Dispose() => PlaybackState = PlaybackState.Stopped;

            /// <summary>
            /// Reads frames × 8 bytes (stereo float) from the provider and keeps the largest
            /// absolute sample of both channels; with no provider it records nothing.
            /// </summary>
            public void Pull(int frames)
            {
                if (Source is null)
                {
                    return;
                }

                var data = new byte[frames * 8];
                // The read may return fewer bytes than asked; only whole 4-byte samples inside it
                // are scanned, so a partial trailing sample is ignored.
                var read = Source.Read(data, 0, data.Length);
                var max = 0f;
                for (var i = 0; i + 4 <= read; i += 4)
                {
                    max = Math.Max(max, Math.Abs(BitConverter.ToSingle(data, i)));
                }

                // Each call adds exactly one peak, even for an empty read, which adds 0.
                recent.Enqueue(max);
                // keep the last 20 pulls (200 ms), so a pull at the end of a run still sees its tail
                while (recent.Count > 20)
                {
                    recent.Dequeue();
                }
            }
        }

        /// <summary>
        /// Set by the capture factory each time the router creates a capture; Running sets it to
        /// null before Start and then feeds whatever Start created.
        /// </summary>
        private static StandInCapture capture;
        /// <summary>
        /// Outputs the router opened through OutputFactory, in creation order; Running clears the
        /// list before each start so only that run's rows are pulled. Keep-awake players are never
        /// added.
        /// </summary>
        private static readonly List<StandInOutput> outputs = new();
        /// <summary>
        /// Simulated clock in milliseconds, returned through AudioRouter.ClockForTest; Running
        /// advances it 10 ms per block and nothing resets it, so it keeps rising across runs.
        /// </summary>
        private static long simMs;

        /// <summary>
        /// Instance members of any visibility, so private form and router fields and methods can be
        /// reached.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Reads an instance field by name and casts it; a misspelled or renamed field makes
        /// GetField return null and GetValue throw, which Run's catch records as one failure.
        /// </summary>
        private static T F<T>(object o, string name) => (T)o.GetType().GetField(name, Any).GetValue(o);

        /// <summary>
        /// Invokes an instance method by name with the given arguments and returns its result as
        /// object, which callers cast, for example to PhysicalOutputTarget[].
        /// </summary>
        private static object Call(object o, string name, params object[] args) => o.GetType().GetMethod(name, Any).Invoke(o, args);

        /// <summary>The page's label for a picker's default item ('Default (Fifth Output)' reads 'Bass Shaker').</summary>
        private static string PageDefaultLabel(string v6Item)
        {
            // Only an item that is the whole text 'Default (…)' is mapped: 'Default (Lower)' gives
            // 'Lower', and an item without that shape is returned unchanged.
            var match = Regex.Match(v6Item, "^Default \\((.*)\\)$");
            if (!match.Success)
            {
                return v6Item;
            }

            // Same mapping as PageRuleText, which the first check requires to appear in v7.js.
            return match.Groups[1].Value == "Fifth Output" ? "Bass Shaker" : match.Groups[1].Value;
        }

        /// <summary>
        /// Runs the scenarios in order, writes shaker-row-test.txt into outDir and returns 0 when
        /// no check failed or 1 otherwise; skipped scenarios do not count as failures.
        /// </summary>
        internal static int Run(string outDir)
        {
            // A relative outDir is resolved against the current directory.
            outDir = Path.GetFullPath(outDir);
            Directory.CreateDirectory(outDir);
            var lines = new List<string>();
            // Updated only by the local functions T and S below.
            int pass = 0, fail = 0, skip = 0;

            // State lives in a fresh folder on each run: the old one is deleted so settings and
            // calibrations from an earlier run cannot change how the forms start.
            var stateDirectory = Path.Combine(outDir, "state");
            if (Directory.Exists(stateDirectory))
            {
                Directory.Delete(stateDirectory, true);
            }

            Directory.CreateDirectory(stateDirectory);
            var settingsPath = Path.Combine(stateDirectory, "settings.json");
            // Redirects SettingsStore to that folder until the finally block clears the override.
            SettingsStore.DirectoryOverride = stateDirectory;
            // Snapshot of the router's real-device counter; the last check requires it unchanged,
            // showing every open went through the factories below.
            var realBefore = AudioRouter.RealDeviceOpens;
            var legacyBefore = AudioRouter.LegacyShaker;
            // Legacy shaker behaviour is off for every check except the block that turns it on;
            // the value seen here is put back at the end.
            AudioRouter.LegacyShaker = false;
            // Every capture the router opens from here on is an in-memory object, also stored in
            // the static field so Running can feed it.
            AudioRouter.CaptureFactory = (_, _) => capture = new StandInCapture();
            AudioRouter.ClockForTest = () => simMs;
            AudioRouter.OutputFactory = (_, _) =>
            {
                var output = new StandInOutput();
                outputs.Add(output);
                return output;
            };
            // Keep-awake players are created but not tracked, so they are never pulled.
            SpeakerKeepAwake.OutputFactory = _ => new StandInOutput();

            // Records one check as 'PASS name (detail)' or 'FAIL name (detail)', leaving out the
            // parenthesis when detail is empty, and bumps the matching counter.
            void T(string name, bool ok, string detail = "")
            {
                lines.Add(ok ? $"PASS {name}{(detail.Length > 0 ? $" ({detail})" : "")}" : $"FAIL {name}{(detail.Length > 0 ? $" ({detail})" : "")}");
                if (ok)
                {
                    pass++;
                }
                else
                {
                    fail++;
                }
            }

            // Records a scenario that could not run with this machine's devices; it adds to the
            // skip count only.
            void S(string name, string why)
            {
                lines.Add($"SKIP {name} ({why})");
                skip++;
            }

            try
            {
                // A missing script file throws here, which the catch records as a single failure,
                // ending the remaining scenarios.
                var page = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "V7", "v7.js"));
                // The exact text of PageRuleText must appear in the page script, so the label
                // mapping PageDefaultLabel applies is the one the page uses.
                T("page rule: v7.js shows V6's 'Default (Fifth Output)' as 'Bass Shaker' (the rule this test applies)", page.Contains(PageRuleText));

                // --- Standard, at the screen: the page's Location dropdowns decide the row, and the ---
                // pickers' default labels are the role names the page uses ('Default (Fifth Output)').
                SettingsStore.SaveTo(settingsPath, new UserSettings());
                // Built from the default settings just saved; reading Handle creates the window
                // handle, so the controls and their handlers work although the form is never
                // shown.
                var form = new MainForm(null, true, null, null) { ShowInTaskbar = false };
                try
                {
                    _ = form.Handle;
                    // RefreshDevices fills the device pickers; item 0 of each Location box is its
                    // default entry, read next.
                    Call(form, "RefreshDevices");
                    // Picker and slider fields are looked up by name through reflection, so
                    // renaming a form field breaks this test when it runs, not when it compiles.
                    var underLocationBox = F<ComboBox>(form, "underLocationBox");
                    var fifthLocationBox = F<ComboBox>(form, "fifthLocationBox");
                    var underLabel = PageDefaultLabel(underLocationBox.Items[0].ToString());
                    var fifthLabel = PageDefaultLabel(fifthLocationBox.Items[0].ToString());
                    T("screen: page Channel 04 (V6 fifth output) default Location reads 'Bass Shaker'", fifthLabel == "Bass Shaker", fifthLabel);
                    T("screen: page Channel 03 (V6 under row) default Location reads 'Lower' (an under-seat speaker, not 'Bass Shaker')", underLabel == "Lower", underLabel);

                    void SetLoc(ComboBox box, SpeakerLocation loc)
                    {
                        // Array.IndexOf gives -1 for a location missing from All, which clears the
                        // selection; DoEvents lets the form's change handlers run before the next
                        // check.
                        box.SelectedIndex = Array.IndexOf(SpeakerLocations.All, loc);
                        Application.DoEvents();
                    }

                    // Level of one row in the form's current layout, looked up by row id; First
                    // throws if no row has that id.
                    int DeviceGain(string id) =>
                        ((List<PhysicalOutputSetting>)Call(form, "CurrentSpeakerLayout", true)).First(x => x.Id == id).GainPercent;

                    var sourceBox = F<ComboBox>(form, "sourceBox");
                    var leftBox = F<ComboBox>(form, "leftBox");
                    var underseatBox = F<ComboBox>(form, "underseatBox");
                    var additionalBox = F<ComboBox>(form, "additionalBox");
                    // The Source picker's device; the other candidates are every endpoint in the
                    // rear picker except that one.
                    var source = (sourceBox.SelectedItem as AudioEndpoint)?.Device;
                    var others = leftBox.Items.OfType<AudioEndpoint>().Where(e => source is null || e.Device.ID != source.ID).Select(e => e.Device).ToList();
                    // Needs four distinct devices: the source plus one each for the rear,
                    // under-seat and fifth rows.
                    if (source == null || others.Count < 3)
                    {
                        S("Standard engine checks", $"needs a Source and 3 other output devices, found {(source != null ? 1 : 0)} + {others.Count}");
                    }
                    else
                    {
                        // Starts the router once on the current targets and returns the ids of the
                        // rows with a shaker stage, sorted and comma-joined; an empty string means
                        // no row has it.
                        string Role() => string.Join(",", StageRows(form, source).OrderBy(x => x));
                        var right = others[0].ID;
                        var under = others[1].ID;
                        var extra = others[2].ID;
                        // others[0] becomes the rear row, others[1] the under-seat row and
                        // others[2] the fifth output; runs later key these rows as 'rear-left',
                        // 'under' and 'additional-1'.
                        leftBox.SelectedItem = In(leftBox, right);
                        underseatBox.SelectedItem = In(underseatBox, under);
                        additionalBox.SelectedItem = In(additionalBox, extra);
                        Application.DoEvents();

                        // defaults: Channel 04 at Bass Shaker, Channel 03 at Lower, the others wherever they sit
                        T("Standard, defaults: the router gives the shaker stage to page Channel 04 'Bass Shaker' only (not the Channel 03 under-seat speaker)",
                            Role() == "additional-1", Role());

                        // Channel 04's Location: at Lower it keeps the stage, elsewhere no row has it
                        foreach (var (loc, wantsStage) in new[] { (SpeakerLocation.Lower, "additional-1"), (SpeakerLocation.Centre, ""), (SpeakerLocation.FrontRight, "") })
                        {
                            // Only Lower keeps the stage on 'additional-1'; at Centre and Front
                            // Right no row holds it, so Role() must return an empty string.
                            SetLoc(fifthLocationBox, loc);
                            T($"Standard, page Channel 04 at {SpeakerLocations.Label(loc)}: stage on [{wantsStage}]", Role() == wantsStage, Role());
                        }

                        // Back to the default Location so the under-seat sweep starts from the
                        // default layout.
                        SetLoc(fifthLocationBox, SpeakerLocation.Original);

                        // Channel 03's Location never moves the stage off Channel 04
                        foreach (var (loc, wantsStage) in new[] { (SpeakerLocation.Lower, "additional-1"), (SpeakerLocation.Centre, "additional-1"), (SpeakerLocation.FrontLeft, "additional-1") })
                        {
                            // Every under-seat Location is paired with 'additional-1': moving that
                            // row must neither take nor share the stage.
                            SetLoc(underLocationBox, loc);
                            T($"Standard, page Channel 03 at {SpeakerLocations.Label(loc)}: stage on [{wantsStage}]", Role() == wantsStage, Role());
                        }

                        SetLoc(underLocationBox, SpeakerLocation.Original);

                        // keep-awake: the rear speaker only, never either half of the Bass Shaker pair
                        var awake = form.KeepAwakeTargets().Select(d => d.ID).ToList();
                        T("Standard, defaults: keep-awake reaches the rear speaker, never Channel 04 'Bass Shaker' or Channel 03",
                            awake.Contains(right) && !awake.Contains(extra) && !awake.Contains(under) && !awake.Contains(source.ID),
                            string.Join(",", awake.Select(Short)));

                        // ...wherever Channel 04 is put, keep-awake never reaches its speaker
                        foreach (var loc in new[] { SpeakerLocation.Centre, SpeakerLocation.FrontRight, SpeakerLocation.Lower })
                        {
                            // The fifth row goes through three Locations, including Lower where it
                            // keeps the stage; in each one its device must be missing from
                            // keep-awake.
                            SetLoc(fifthLocationBox, loc);
                            T($"Standard, Channel 04 at {SpeakerLocations.Label(loc)}: keep-awake still never reaches it",
                                !form.KeepAwakeTargets().Select(d => d.ID).Contains(extra));
                        }

                        SetLoc(fifthLocationBox, SpeakerLocation.Original);

                        // a rear row that takes over the Bass Shaker's speaker must not be woken
                        leftBox.SelectedItem = In(leftBox, extra);
                        // The rear picker now points at the fifth row's device, so one device
                        // backs two rows; it is put back on its own device right after the check.
                        Application.DoEvents();
                        T("Standard, a rear row on the Bass Shaker's speaker: keep-awake sends it nothing", !form.KeepAwakeTargets().Select(d => d.ID).Contains(extra));
                        leftBox.SelectedItem = In(leftBox, right);
                        Application.DoEvents();

                        // levels: page Channel 04's "Bass shaker level" is the shaker row's control; page
                        // Channel 03's "Underseat level" is the under-seat speaker's, wherever the shaker is
                        var fifthLevel = F<TrackBar>(form, "fifthLevelSlider");
                        var vertical = F<TrackBar>(form, "verticalVolumeSlider");
                        void Knob(int value)
                        {
                            fifthLevel.Value = value;
                            Application.DoEvents();
                        }
                        // Sets the fifth level to 40 and the under-seat (vertical) level to 50
                        // directly, then pumps messages so the layout picks them up.
                        fifthLevel.Value = 40;
                        vertical.Value = 50;
                        Application.DoEvents();
                        T("Standard: Bass shaker level 40 -> page Channel 04 plays at 40", DeviceGain("additional-1") == 40, $"{DeviceGain("additional-1")}");
                        SetLoc(fifthLocationBox, SpeakerLocation.Lower);
                        // The value this check rules out: scaling the knob by the Underseat level
                        // would give 40 × 50 / 100 = 20.
                        T("Standard: Channel 04 set to Lower still plays at its Bass shaker level (40), not x Underseat (50 -> 20)", DeviceGain("additional-1") == 40, $"{DeviceGain("additional-1")}");
                        SetLoc(fifthLocationBox, SpeakerLocation.Original);
                        T("Standard: Underseat level 50 -> page Channel 03 plays at 50", DeviceGain("under") == 50, $"{DeviceGain("under")}");
                        // Reset: the knob page Channel 04 labels its level, whichever row holds the stage
                        T("Standard: the knob the page labels Bass shaker level drives the shaker row", ShakerRule.KnobField(false) == "fifthLevelSlider");
                        // Applies each (slider field, percent) pair ResetLevels gives for
                        // Standard; the checks then expect 50 on the fifth row and 75 on the
                        // under-seat row.
                        foreach (var (field, percent) in ShakerRule.ResetLevels(false)) F<TrackBar>(form, field).Value = percent;
                        Application.DoEvents();
                        T("Standard Reset: the shaker row (page Channel 04) at 50, the under-seat speaker (page Channel 03) at 75",
                            DeviceGain("additional-1") == 50 && DeviceGain("under") == 75, $"{DeviceGain("additional-1")} / {DeviceGain("under")}");
                        T("Standard Reset: the confirmation says Bass shaker 50 and Underseat 75", ShakerRule.ResetText(false).Contains("Bass shaker 50") && ShakerRule.ResetText(false).Contains("Underseat 75"), ShakerRule.ResetText(false));

                        // defaults: the shaker row plays at the Bass shaker level, samples at expectation
                        var defaults = Running(form, source, () => Knob(30));
                        // Knob(30) runs after the router has started, so the live router must take
                        // the new level; AllShakersAt also requires every row's peak to match its
                        // expected value.
                        T("Standard, running, defaults: knob 30 -> every stage row at 30 (Channel 04)",
                            AllShakersAt(defaults, 30, "additional-1"), Show(defaults));

                        // Codex: Channel 04 on Lower, knob 35, Underseat 60 -> Channel 04 must play at 35
                        SetLoc(fifthLocationBox, SpeakerLocation.Lower);
                        // Fifth row on Lower, knob 35 and then Underseat 60 while running; the
                        // stage row must stay at 35, expecting a peak of 0.05 × 3 × 0.35 = 0.0525
                        // times the master gain.
                        var codexLower = Running(form, source, () => { Knob(35); vertical.Value = 60; Application.DoEvents(); });
                        T("Standard, running, Channel 04 on Lower: knob 35 then Underseat 60 -> Channel 04 stays at 35",
                            AllShakersAt(codexLower, 35, "additional-1"), Show(codexLower));
                        SetLoc(fifthLocationBox, SpeakerLocation.Original);

                        // Codex: Channel 03 on Lower, knob 25, Underseat 70 -> Channel 04 plays at 25, Channel 03
                        // keeps plain policy at 70; Reset -> Channel 04 50, Channel 03 plain at 75
                        SetLoc(underLocationBox, SpeakerLocation.Lower);
                        // Under-seat row on Lower with knob 25 and Underseat 70: the fifth row
                        // must be the only stage row, at 25, while the under row stays plain at
                        // gain 70.
                        var codexClaim = Running(form, source, () =>
                        {
                            Knob(25);
                            vertical.Value = 70;
                            Application.DoEvents();
                        });
                        T("8.6.1 Standard, running, Channel 03 on Lower: knob 25 -> Channel 04 shaker at 25; Channel 03 plain (no stage) at Underseat 70",
                            AllShakersAt(codexClaim, 25, "additional-1") && codexClaim.TryGetValue("under", out var codexUnder) && !codexUnder.Stage && codexUnder.Gain == 70,
                            Show(codexClaim));
                        // Reset during a run with the under-seat row still on Lower: 50 is
                        // expected on the stage row and 75 on the plain under row.
                        var codexClaimReset = Running(form, source, () =>
                        {
                            foreach (var (field, percent) in ShakerRule.ResetLevels(false)) F<TrackBar>(form, field).Value = percent;
                            Application.DoEvents();
                        });
                        T("8.6.1 Standard, running, Channel 03 on Lower: Reset -> Channel 04 shaker at 50, Channel 03 plain at Underseat 75",
                            AllShakersAt(codexClaimReset, 50, "additional-1") && codexClaimReset.TryGetValue("under", out var codexUnder2) && !codexUnder2.Stage && codexUnder2.Gain == 75,
                            Show(codexClaimReset));
                        SetLoc(underLocationBox, SpeakerLocation.Original);

                        // Reset: Channel 04 shaker back at 50, Channel 03 on its speaker at 75
                        var reset = Running(form, source, () =>
                        {
                            foreach (var (field, percent) in ShakerRule.ResetLevels(false)) F<TrackBar>(form, field).Value = percent;
                            Application.DoEvents();
                        });
                        T("Standard, running, defaults: Reset -> Channel 04 shaker at 50, Channel 03 under-seat speaker (no stage) at 75",
                            AllShakersAt(reset, 50, "additional-1") && reset.TryGetValue("under", out var resetUnder) && !resetUnder.Stage && resetUnder.Gain == 75, Show(reset));

                        // mute: silences the Channel 04 shaker; Channel 03 on Lower keeps playing
                        var mute = F<CheckBox>(form, "fifthMute");
                        // The under-seat row goes to Lower, the knob to 40, and Mute is checked
                        // before the router starts, so the run begins already muted.
                        SetLoc(underLocationBox, SpeakerLocation.Lower);
                        Knob(40);
                        mute.Checked = true;
                        Application.DoEvents();
                        // An empty change: this run only observes the state set above.
                        var muted = Running(form, source, () => { });
                        // Silent accepts either no 'additional-1' row or one peaking under 0.002;
                        // the under row must equal the current Underseat slider and peak above
                        // 0.002.
                        T("8.6.1 Standard, Mute on, Channel 03 on Lower: the Channel 04 shaker silent; Channel 03 (plain) still plays, samples match",
                            Silent(muted, "additional-1") && muted.TryGetValue("under", out var under2) && !under2.Stage && under2.Gain == vertical.Value && vertical.Value > 0 && under2.Peak > 0.002f && muted.Values.All(r => r.SamplesMatch),
                            Show(muted) + $"; Underseat {vertical.Value}");
                        // 0.01 is the floor for the rear row's peak, five times the 0.002 silence
                        // bound.
                        T("...the rear speaker (Channel 01) still plays", muted.TryGetValue("rear-left", out var rear) && !rear.Stage && rear.Peak > 0.01f, Show(muted));
                        // TONE, same place: the plain row plays at the exact Underseat level; the shaker row silent
                        var toneMuted = ((DiagnosticTarget[])Call(form, "ToneTargets")).ToDictionary(t => t.Device.ID, t => t.Gain);
                        // Expected TONE gain for the plain under row is the routed master gain
                        // times the Underseat percentage, for example 0.8 × 75 / 100 = 0.6,
                        // matched within 0.0001.
                        var toneMaster = (float)Call(form, "MasterRoutedGain") * vertical.Value / 100f;
                        // The shaker device may be missing from the TONE targets or present at
                        // gain 0; both count as silent.
                        T("8.6.1 Standard TONE, Mute on: Channel 03 (Lower, plain) plays at its exact Underseat level; Channel 04 (the shaker) silent",
                            toneMuted.TryGetValue(under, out var toneUnder) && Math.Abs(toneUnder - toneMaster) < 0.0001 && toneUnder > 0f
                            && (!toneMuted.TryGetValue(extra, out var toneShaker) || toneShaker == 0f), string.Join(", ", toneMuted.Select(t => $"{Short(t.Key)}={t.Value:0.000}")));
                        mute.Checked = false;
                        Application.DoEvents();
                        // Unmuting with no other change must bring the stage row back to the
                        // knob's 40 set before muting.
                        var unmuted = Running(form, source, () => { });
                        T("8.6.1 Standard, Mute off again: the Channel 04 shaker back at the knob (40); Channel 03 still plain",
                            AllShakersAt(unmuted, 40, "additional-1")
                            && unmuted.TryGetValue("under", out var under3) && !under3.Stage && under3.Gain == vertical.Value && under3.Peak > 0.002f, Show(unmuted) + $"; Underseat {vertical.Value}");

                        SetLoc(underLocationBox, SpeakerLocation.Original);

                        // --v75-shaker restores the V7.5 row: no stage moves, Channel 03 on Lower plays at the
                        // Underseat level, and the Bass shaker only touches Channel 04
                        AudioRouter.LegacyShaker = true;
                        // Legacy shaker mode is on only for this block, and the finally turns it
                        // off even if a check throws.
                        try
                        {
                            SetLoc(underLocationBox, SpeakerLocation.Lower);
                            // Knob 25 and Underseat 75 in legacy mode: no row may hold the stage,
                            // so expected peaks use factor 1, and the under row at 75 expects 0.05
                            // × 0.75 times the master gain.
                            var v75 = Running(form, source, () => { Knob(25); vertical.Value = 75; Application.DoEvents(); });
                            T("--v75-shaker, Channel 03 on Lower: no stage; Channel 03 at Underseat 75 (not the knob's 25), Channel 04 at its own 25; samples match",
                                v75.Values.All(r => !r.Stage) && v75["under"].Gain == 75 && v75["additional-1"].Gain == 25 && v75.Values.All(r => r.SamplesMatch), Show(v75));
                            // Legacy TONE ratio: the under gain divided by the fifth gain must be
                            // 3 within 0.001, as levels 75 and 25 give 75 / 25 = 3; the shaker
                            // gain must be above 0 for the division.
                            var v75Tone = ((DiagnosticTarget[])Call(form, "ToneTargets")).ToDictionary(t => t.Device.ID, t => t.Gain);
                            T("--v75-shaker TONE: Channel 03 (Lower) at Underseat 75, three times Channel 04's 25 (V7.5 law, no knob override)",
                                v75Tone.TryGetValue(under, out var plain) && v75Tone.TryGetValue(extra, out var shaker) && shaker > 0f && Math.Abs(plain / shaker - 3f) < 0.001,
                                string.Join(", ", v75Tone.Select(t => $"{Short(t.Key)}={t.Value:0.000}")));
                            var awakeV75 = form.KeepAwakeTargets().Select(d => d.ID).ToList();
                            T("--v75-shaker: keep-awake still never reaches Channel 03 or Channel 04", !awakeV75.Contains(under) && !awakeV75.Contains(extra));
                            mute.Checked = true;
                            Application.DoEvents();
                            // Mute in legacy mode must silence only the fifth row; the under row
                            // keeps 75, matches its samples and peaks above 0.01.
                            var v75Mute = Running(form, source, () => { });
                            T("--v75-shaker, Mute on: Channel 04 only, as V7.5 (Channel 03 on Lower keeps playing at Underseat 75)",
                                (!v75Mute.TryGetValue("additional-1", out var shakerRow) || shakerRow.Peak < 0.002f) && v75Mute.TryGetValue("under", out var underRow) && underRow.Gain == 75 && underRow.SamplesMatch && underRow.Peak > 0.01f,
                                Show(v75Mute));
                            mute.Checked = false;
                            Application.DoEvents();
                            SetLoc(underLocationBox, SpeakerLocation.Original);
                        }
                        finally
                        {
                            AudioRouter.LegacyShaker = false;
                        }
                    }
                }
                finally
                {
                    // Disposed in finally so the form is released even when a check throws.
                    form.Dispose();
                }

                // --- Remembered calibration: the shaker (page Channel 04 'Bass shaker level') is never ---
                // Underseat, whichever row carries the stage.
                var calibration = Path.Combine(stateDirectory, "remembered.calvato.json");
                // Underseat is saved at 90 and both sliders are set to 90 before the calibration
                // is written, so the second form shows which level the start-up restore lets
                // through.
                SettingsStore.SaveTo(settingsPath, new UserSettings { VerticalLevel = 90 });
                // Disposed at the end of its using block, before the second form is built.
                var first = new MainForm(null, true, null, null) { ShowInTaskbar = false, RememberCalibrationForTest = true };
                using (first)
                {
                    _ = first.Handle;
                    Call(first, "RefreshDevices");
                    F<TrackBar>(first, "verticalVolumeSlider").Value = 90;
                    F<TrackBar>(first, "fifthLevelSlider").Value = 90;
                    Application.DoEvents();
                    // WriteCalibration is private, so it is reached through Call.
                    Call(first, "WriteCalibration", calibration);
                }

                var second = new MainForm(null, true, null, null) { ShowInTaskbar = false, RememberCalibrationForTest = true };
                using (second)
                {
                    _ = second.Handle;
                    Call(second, "RefreshDevices");
                    // After the start-up restore the fifth slider must read 50, although 90 was
                    // set before writing, while the Underseat slider keeps 90.
                    second.RestoreAtStart();
                    var shakerShown = F<TrackBar>(second, "fifthLevelSlider").Value;
                    var underShown = F<TrackBar>(second, "verticalVolumeSlider").Value;
                    T("Standard start with a remembered calibration (Bass shaker 90): the shaker still opens at 50; Underseat keeps 90",
                        shakerShown == 50 && underShown == 90, $"Bass shaker {shakerShown}, Underseat {underShown}");
                }

                // --- Muted Source: the under row (page Channel 05) is the shaker; a fifth output back at its ---
                // default is a second shaker, and both follow the knob, Reset, keep-awake and TONE.
                using (var enumerator = new MMDeviceEnumerator())
                {
                    // Active render endpoints on this machine; their IDs fill the settings, and
                    // outs[0] is passed to the router as source, while the router's outputs still
                    // come from the replaced factory.
                    var outs = enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active).ToList();
                    if (outs.Count < 4)
                    {
                        S("Muted Source engine checks", $"needs 4 output devices, found {outs.Count}");
                    }
                    else
                    {
                        // Roles follow enumeration order: first device as capture source, second
                        // as Front Left source, third under-seat, fourth fifth output, and an
                        // optional fifth as the rear row.
                        var masterId = outs[0].ID;
                        var leftId = outs[1].ID;
                        var underId = outs[2].ID;
                        var fifthId = outs[3].ID;
                        var extraId = outs.Count >= 5 ? outs[4].ID : null;
                        if (extraId == null)
                        {
                            // Without a fifth device LeftDeviceId is saved as null, so the layout
                            // has no rear row.
                            lines.Add("note  Muted Source: no fifth device, so no rear speaker in this fixture");
                        }

                        // Muted Source settings: a capture source plus the source, under-seat and
                        // optional rear devices, with Underseat saved at 90.
                        SettingsStore.SaveTo(settingsPath, new UserSettings
                        {
                            CaptureSourceDeviceId = masterId,
                            SourceDeviceId = leftId,
                            LeftDeviceId = extraId,
                            UnderseatDeviceId = underId,
                            VerticalLevel = 90
                        });
                        // the fifth output goes onto its own device at Front Right (page Channel 02), the way
                        // a user would set it
                        var mutedForm = new MainForm(null, true, null, null) { ShowInTaskbar = false };
                        try
                        {
                            _ = mutedForm.Handle;
                            Call(mutedForm, "RefreshDevices");
                            var additionalBox = F<ComboBox>(mutedForm, "additionalBox");
                            var fifthLocationBox = F<ComboBox>(mutedForm, "fifthLocationBox");
                            additionalBox.SelectedItem = additionalBox.Items.OfType<AudioEndpoint>().First(e => e.Device.ID == fifthId);
                            fifthLocationBox.SelectedIndex = Array.IndexOf(SpeakerLocations.All, SpeakerLocation.FrontRight);
                            Application.DoEvents();

                            // Muted Source shows as the capture picker holding an endpoint whose
                            // ID is the saved capture device.
                            var holdsCapture = (F<ComboBox>(mutedForm, "captureInputBox").SelectedItem as AudioEndpoint)?.Device.ID == masterId;
                            T("Muted Source fixture: the capture source holds a device", holdsCapture);
                            var startedVertical = F<TrackBar>(mutedForm, "verticalVolumeSlider").Value;
                            // Start-up caps the shaker level here: saved at 90, it must show 50 or
                            // less.
                            T("Muted Source start-up: the shaker (Underseat level, 90 saved) opens at no more than 50", startedVertical <= 50, $"{startedVertical}");
                            // In Muted Source the router is started with the capture device
                            // (outs[0]) as its source.
                            var ambient = string.Join(",", StageRows(mutedForm, outs[0]).OrderBy(x => x));
                            T("Muted Source, defaults: stage on the under row (page Channel 05) only; Front Left and Front Right get none", ambient == "under", ambient);
                            var awake = mutedForm.KeepAwakeTargets().Select(d => d.ID).ToList();
                            T("Muted Source: keep-awake never reaches the shaker (page Channel 05) or the capture source",
                                !awake.Contains(underId) && !awake.Contains(masterId), string.Join(",", awake.Select(Short)));

                            // the fifth output back at its default Location makes it a shaker too
                            fifthLocationBox.SelectedIndex = 0;
                            // Index 0 is the fifth output's default Location; after it the stage
                            // list must read 'additional-1,under' and the fifth device must get no
                            // keep-awake.
                            Application.DoEvents();
                            awake = mutedForm.KeepAwakeTargets().Select(d => d.ID).ToList();
                            ambient = string.Join(",", StageRows(mutedForm, outs[0]).OrderBy(x => x));
                            T("Muted Source, fifth output back at its default ('Bass Shaker' on screen): it is a shaker and gets no keep-awake",
                                ambient == "additional-1,under" && !awake.Contains(fifthId), $"stage {ambient}; awake {string.Join(",", awake.Select(Short))}");

                            // the shaker's own level: the knob is the under-seat row's while the shaker is
                            // there, whatever its label says, and Reset points at it (50, the recommended start)
                            T("Muted Source: the knob the page labels Bass shaker level is V6's underseat level (the shaker row)", ShakerRule.KnobField(true) == "verticalVolumeSlider");
                            // Muted Source Reset must set the Underseat slider exactly once, to
                            // 50, and must not list the fifth slider at all.
                            var maskReset = ShakerRule.ResetLevels(true);
                            T("Muted Source Reset: the shaker control gets 50 (once), the locked Front Right level is not sent",
                                maskReset.Count(r => r.Item1 == "verticalVolumeSlider") == 1 && maskReset.First(r => r.Item1 == "verticalVolumeSlider").Item2 == 50
                                && !maskReset.Any(r => r.Item1 == "fifthLevelSlider"), string.Join(" ", maskReset.Select(r => $"{r.Item1}={r.Item2}")));
                            // The Muted Source confirmation may contain no '75' anywhere, not only
                            // no 'Underseat 75'.
                            T("Muted Source Reset: the confirmation promises Bass shaker 50 and no separate Underseat 75",
                                ShakerRule.ResetText(true).Contains("Bass shaker 50") && !ShakerRule.ResetText(true).Contains("75"), ShakerRule.ResetText(true));

                            var knob = F<TrackBar>(mutedForm, "verticalVolumeSlider");
                            // Knob 20 on the Underseat slider while running; both stage rows must
                            // be at 20 and every row must match its expected peak.
                            var twoShakers = Running(mutedForm, outs[0], () => { knob.Value = 20; Application.DoEvents(); });
                            T("Muted Source, running, two shakers: knob 20 -> Channel 05 AND Channel 02 at 20 (Codex: Channel 02 stayed at 100)",
                                AllShakersAt(twoShakers, 20, "under", "additional-1"), Show(twoShakers));
                            // TONE gains by device: both shaker devices must be 0.2 × the Front
                            // Left gain within 0.0001, so Front Left at 0.9 means 0.18 for each.
                            var tones = ((DiagnosticTarget[])Call(mutedForm, "ToneTargets")).ToDictionary(t => t.Device.ID, t => t.Gain);
                            T("Muted Source TONE, two shakers: Channel 05 and Channel 02 at the knob (20 %), like their routed sound",
                                tones.TryGetValue(leftId, out var leftTone) && tones.TryGetValue(underId, out var underTone) && tones.TryGetValue(fifthId, out var fifthTone)
                                && leftTone > 0f && Math.Abs(underTone - leftTone * 0.2f) < 0.0001 && Math.Abs(fifthTone - leftTone * 0.2f) < 0.0001,
                                string.Join(", ", tones.Select(t => $"{Short(t.Key)}={t.Value:0.000}")));
                            // Reset applied to a running router: both stage rows must follow to
                            // 50.
                            twoShakers = Running(mutedForm, outs[0], () =>
                            {
                                foreach (var (field, percent) in ShakerRule.ResetLevels(true)) F<TrackBar>(mutedForm, field).Value = percent;
                                Application.DoEvents();
                            });
                            T("Muted Source, running, two shakers: Reset -> both at 50", AllShakersAt(twoShakers, 50, "under", "additional-1"), Show(twoShakers));

                            // a calibration saved with a Stereo mix on the fifth output loads back with it
                            var fifthSetting = F<List<PhysicalOutputSetting>>(mutedForm, "additionalOutputs")[0];
                            // Stereo is written into the calibration and then Mono is set in
                            // memory, so a Stereo value after loading can only have come from the
                            // file.
                            fifthSetting.DefaultMix = DefaultMixRoute.Stereo;
                            var stereoPath = Path.Combine(stateDirectory, "stereo-fifth.calvato.json");
                            Call(mutedForm, "WriteCalibration", stereoPath);
                            fifthSetting.DefaultMix = DefaultMixRoute.Mono;
                            mutedForm.LoadCalibrationFile(stereoPath);
                            Application.DoEvents();
                            T("fixture: the loaded calibration leaves the fifth output at its default Location with a Stereo mix",
                                F<List<PhysicalOutputSetting>>(mutedForm, "additionalOutputs")[0].DefaultMix == DefaultMixRoute.Stereo && fifthLocationBox.SelectedIndex == 0
                                && F<ComboBox>(mutedForm, "captureInputBox").SelectedItem is AudioEndpoint);
                            // the row carries its saved Stereo mix: both shakers play at the knob and
                            // keep-awake never reaches the fifth output's speaker
                            var mixRun = Running(mutedForm, outs[0], () => { knob.Value = 20; Application.DoEvents(); });
                            var mixAwake = mutedForm.KeepAwakeTargets().Select(d => d.ID).ToList();
                            var mixTone = ((DiagnosticTarget[])Call(mutedForm, "ToneTargets")).ToDictionary(t => t.Device.ID, t => t.Gain);
                            T("Muted Source, fifth at default with a saved Stereo mix: the router boosts it at the knob (20, samples match)",
                                AllShakersAt(mixRun, 20, "under", "additional-1"), Show(mixRun));
                            T("...keep-awake never reaches it", !mixAwake.Contains(fifthId));
                            // The same 20 % TONE rule, checked on the reloaded layout.
                            T("...TONE plays it at the knob (20 % of Front Left)", mixTone.TryGetValue(leftId, out var tonePlane) && mixTone.TryGetValue(fifthId, out var toneFifth) && tonePlane > 0f && Math.Abs(toneFifth - tonePlane * 0.2f) < 0.0001, string.Join(", ", mixTone.Select(t => $"{Short(t.Key)}={t.Value:0.000}")));
                        }
                        finally
                        {
                            // Disposed in finally so the form is released even when a check
                            // throws.
                            mutedForm.Dispose();
                        }
                    }

                    // Runs under the same device-count condition as the block above, with its own
                    // fixture built from the first three devices.
                    if (outs.Count >= 4)
                    {
                        // --- Muted Source with a remembered calibration: the shaker still opens at 50 ---
                        var captureId = outs[0].ID;
                        var sourceId = outs[1].ID;
                        var underId = outs[2].ID;
                        var mutedCalibration = Path.Combine(stateDirectory, "remembered-muted.calvato.json");
                        // No fifth or rear device here: capture, source and under-seat only, with
                        // Underseat saved at 90.
                        SettingsStore.SaveTo(settingsPath, new UserSettings
                        {
                            CaptureSourceDeviceId = captureId,
                            SourceDeviceId = sourceId,
                            UnderseatDeviceId = underId,
                            VerticalLevel = 90
                        });
                        var writer = new MainForm(null, true, null, null) { ShowInTaskbar = false, RememberCalibrationForTest = true };
                        using (writer)
                        {
                            _ = writer.Handle;
                            Call(writer, "RefreshDevices");
                            F<TrackBar>(writer, "verticalVolumeSlider").Value = 90;
                            Application.DoEvents();
                            // The calibration carries Underseat 90; the next form must still start
                            // in Muted Source with the shaker slider at 50.
                            Call(writer, "WriteCalibration", mutedCalibration);
                        }

                        var reader = new MainForm(null, true, null, null) { ShowInTaskbar = false, RememberCalibrationForTest = true };
                        using (reader)
                        {
                            _ = reader.Handle;
                            Call(reader, "RefreshDevices");
                            reader.RestoreAtStart();
                            // Muted Source is confirmed the same way as before: the capture picker
                            // holds an endpoint rather than a text item.
                            var stillMuted = F<ComboBox>(reader, "captureInputBox").SelectedItem is AudioEndpoint;
                            var shakerOpens = F<TrackBar>(reader, "verticalVolumeSlider").Value;
                            T("Muted Source start with a remembered calibration (shaker 90): still Muted Source, the shaker opens at 50 (Codex: 90)",
                                stillMuted && shakerOpens == 50, $"muted {stillMuted}, Underseat/shaker {shakerOpens}");
                        }
                    }

                    if (outs.Count >= 4)
                    {
                        // --- a fifth output saved with a non-standard ID keeps its shaker stage after reload ---
                        var captureId = outs[0].ID;
                        var sourceId = outs[1].ID;
                        var underId = outs[2].ID;
                        var fifthId = outs[3].ID;
                        // The same non-standard fifth row is checked twice: with a capture source
                        // (Muted Source) and without one (Standard).
                        foreach (var mutedSource in new[] { true, false })
                        {
                            var ruleSettings = new UserSettings
                            {
                                CaptureSourceDeviceId = mutedSource ? captureId : null,
                                SourceDeviceId = sourceId,
                                UnderseatDeviceId = underId,
                                VerticalLevel = 40
                            };
                            // Starts from the rows Legacy derives from these settings and appends
                            // an Additional row whose id is not 'additional-1', so stage detection
                            // cannot depend on that id.
                            var nonStandardRows = SpeakerLayouts.Legacy(ruleSettings);
                            nonStandardRows.Add(new PhysicalOutputSetting
                            {
                                Id = "5c1d0e7a9b2f4e60a8d3c4b5f6e7a8b9", Name = "Fifth Output", Role = "Additional",
                                EndpointId = fifthId, Enabled = true, GainPercent = 40, DefaultMix = DefaultMixRoute.Mono
                            });
                            // Saved with LayoutVersion 2 and the explicit row list, together with
                            // the same device choices as ruleSettings.
                            SettingsStore.SaveTo(settingsPath, new UserSettings
                            {
                                LayoutVersion = 2, Outputs = nonStandardRows,
                                CaptureSourceDeviceId = ruleSettings.CaptureSourceDeviceId,
                                SourceDeviceId = sourceId, UnderseatDeviceId = underId, VerticalLevel = 40
                            });
                            var ruleForm = new MainForm(null, true, null, null) { ShowInTaskbar = false };
                            using (ruleForm)
                            {
                                _ = ruleForm.Handle;
                                Call(ruleForm, "RefreshDevices");
                                // Pumps pending messages so the form has applied the loaded rows
                                // before they are read.
                                Application.DoEvents();
                                var label = mutedSource ? "Muted Source" : "Standard";
                                // Fixture check: fifth Location at index 0, the fifth picker on
                                // fifthId, and the capture picker holding an endpoint exactly when
                                // mutedSource is true.
                                T($"{label}, fifth output saved with a non-standard ID: fixture (Bass Shaker default on screen, on its speaker)",
                                    F<ComboBox>(ruleForm, "fifthLocationBox").SelectedIndex == 0
                                    && (F<ComboBox>(ruleForm, "additionalBox").SelectedItem as AudioEndpoint)?.Device.ID == fifthId
                                    && (F<ComboBox>(ruleForm, "captureInputBox").SelectedItem is AudioEndpoint) == mutedSource);

                                // the knob is the shaker row's control in either mode
                                var source = mutedSource ? outs[0] : outs[1];
                                // Muted Source routes from the capture device (outs[0]) and
                                // Standard from the source device (outs[1]); the knob is whichever
                                // slider ShakerRule.KnobField names for the mode.
                                var knob = F<TrackBar>(ruleForm, ShakerRule.KnobField(mutedSource));
                                var run = Running(ruleForm, source, () => { knob.Value = 20; Application.DoEvents(); });
                                // Finds the reloaded fifth row by its endpoint, since its id is
                                // the saved non-standard one; that Id then keys the run result.
                                var fifthSetting = ((PhysicalOutputTarget[])Call(ruleForm, "RoutingTargets")).Select(t => t.Setting).FirstOrDefault(s => s.EndpointId == fifthId);
                                T($"{label}, non-standard fifth ID after save and reload: the router gives it the shaker stage at the knob (20, samples match)",
                                    fifthSetting != null && run.TryGetValue(fifthSetting.Id, out var fifthRow) && fifthRow.Stage && fifthRow.Gain == 20 && fifthRow.SamplesMatch, Show(run));
                                var awake = ruleForm.KeepAwakeTargets().Select(d => d.ID).ToList();
                                T($"{label}, non-standard fifth ID after save and reload: keep-awake never reaches it",
                                    !awake.Contains(fifthId), string.Join(",", awake.Select(Short)));

                                // TONE: the shaker plays at the knob
                                if (mutedSource)
                                {
                                    // TONE is checked in Muted Source only, against the source
                                    // device's gain at 20 %, within 0.0001.
                                    var toned = ((DiagnosticTarget[])Call(ruleForm, "ToneTargets")).ToDictionary(t => t.Device.ID, t => t.Gain);
                                    T("Muted Source, non-standard fifth ID: TONE plays it at the knob (20 % of Front Left)",
                                        toned.TryGetValue(sourceId, out var leftGain) && toned.TryGetValue(fifthId, out var fifthGain) && leftGain > 0f && Math.Abs(fifthGain - leftGain * 0.2f) < 0.0001,
                                        string.Join(", ", toned.Select(t => $"{Short(t.Key)}={t.Value:0.000}")));
                                }
                            }
                        }
                    }
                }

                // --- A missing saved capture source is shown as UNAVAILABLE and stays Muted Source; the ---
                // shaker opens at no more than the 50 recommended start.
                SettingsStore.SaveTo(settingsPath, new UserSettings
                {
                    CaptureSourceDeviceId = "{missing-capture-device}",
                    VerticalLevel = 90,
                    Outputs = null
                });
                // A capture ID that no endpoint has and no saved rows, so the form must show the
                // capture source as unavailable while staying in Muted Source.
                var missing = new MainForm(null, true, null, null) { ShowInTaskbar = false };
                using (missing)
                {
                    _ = missing.Handle;
                    Call(missing, "RefreshDevices");
                    // An unavailable capture source shows as a string item rather than an
                    // AudioEndpoint; the as-cast gives null for any other item, and that fails the
                    // check.
                    var shown = F<ComboBox>(missing, "captureInputBox").SelectedItem as string;
                    T("missing capture device: shown as UNAVAILABLE (still Muted Source)", shown?.StartsWith("UNAVAILABLE") == true);
                    var fallen = F<TrackBar>(missing, "verticalVolumeSlider").Value;
                    T("missing capture device: the shaker (Underseat level, 90 saved) still opens at no more than 50", fallen <= 50, $"{fallen}");
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from a missing field or method, ends the remaining
                // scenarios and records one failure with the innermost message.
                T("test ran to the end", false, ex.GetBaseException().Message);
            }
            finally
            {
                // Puts back every global hook set at the start, whether the run finished or threw.
                AudioRouter.CaptureFactory = null;
                AudioRouter.OutputFactory = null;
                AudioRouter.ClockForTest = null;
                SpeakerKeepAwake.OutputFactory = null;
                AudioRouter.LegacyShaker = legacyBefore;
                SettingsStore.DirectoryOverride = null;
            }

            // Picker item for a device ID; First throws if the picker does not list that device.
            AudioEndpoint In(ComboBox box, string id) => box.Items.OfType<AudioEndpoint>().First(e => e.Device.ID == id);

            // A row counts as silent when it is missing from the run or its peak is under 0.002,
            // the same bound SamplesMatch uses.
            bool Silent(Dictionary<string, Row> r, string id) => !r.TryGetValue(id, out var v) || v.Peak < 0.002f;

            // Checked after the hooks are reset, so it covers the whole run, including a run that
            // stopped in the catch.
            T("no real Windows audio device was opened", AudioRouter.RealDeviceOpens == realBefore, $"{AudioRouter.RealDeviceOpens - realBefore}");

            // Summary goes first: passes over passes plus failures, such as 40/42, with the skip
            // count added only when it is above 0.
            lines.Insert(0, $"CalvaTo 8.6.0 shaker-row test (silent): {pass}/{pass + fail}{(skip > 0 ? $" ({skip} skipped)" : "")}");
            File.WriteAllLines(Path.Combine(outDir, "shaker-row-test.txt"), lines);
            // Non-zero only for failures; skipped scenarios still give 0.
            return fail == 0 ? 0 : 1;
        }

        /// <summary>
        /// Last eight characters of a device ID for the detail text; IDs of eight or fewer are
        /// shown whole.
        /// </summary>
        private static string Short(string id) => id.Length <= 8 ? id : id[^8..];

        /// <summary>One output row of a run: whether it has the shaker stage, its level, the peak it played and the peak expected.</summary>
        internal readonly record struct Row(bool Stage, int Gain, float Peak, float Expected)
        {
            /// <summary>
            /// Within 0.002 of the expected peak: a stage row at 20 with master 1 expects 0.05 × 3
            /// × 0.2 = 0.03, so a peak from 0.028 to 0.032 passes.
            /// </summary>
            public bool SamplesMatch => Math.Abs(Peak - Expected) <= 0.002f;
        }

        /// <summary>
        /// Runs the router for three simulated seconds of a steady tone, after applying a change, and returns
        /// each row's stage, level and the peak it played.
        /// </summary>
        private static Dictionary<string, Row> Running(MainForm f, MMDevice source, Action change)
        {
            // Uses the form's router and its current routing targets, so the run reflects whatever
            // the form's controls hold at this moment.
            var router = F<AudioRouter>(f, "router");
            var targets = (PhysicalOutputTarget[])Call(f, "RoutingTargets");
            // Drops outputs and the capture left by earlier runs or StageRows, so only what this
            // Start opens is pulled and fed.
            outputs.Clear();
            capture = null;
            router.Start(source, targets, 10);
            try
            {
                // The change runs after Start, so it exercises how the live router reacts to
                // control changes, not its start-up state.
                change();
                double tonePhase = 0;
                // 300 steps of 10 ms make 3 s; each step delivers 480 stereo frames, pulls 480
                // frames from every output and advances the clock.
                for (var t = 0; t < 3000; t += 10)
                {
                    var data = new byte[480 * 8];
                    for (var i = 0; i < 480; i++)
                    {
                        // Both channels get the same sample; the phase steps 2π × 440 / 48000 ≈
                        // 0.0576 rad per frame, and the wrap keeps it within one cycle.
                        var frame = Tone * MathF.Sin((float)tonePhase);
                        tonePhase += 2 * Math.PI * 440 / Fs;
                        if (tonePhase > 2 * Math.PI)
                        {
                            tonePhase -= 2 * Math.PI;
                        }

                        // Left sample at byte i × 8 and right at i × 8 + 4, matching the 8-byte
                        // frames Pull reads back.
                        BitConverter.TryWriteBytes(data.AsSpan(i * 8, 4), frame);
                        BitConverter.TryWriteBytes(data.AsSpan(i * 8 + 4, 4), frame);
                    }

                    // Deliver needs the capture that Start created through CaptureFactory; null
                    // here would throw and end the run through Run's catch.
                    capture.Deliver(data);
                    // Every output opened for this run is pulled once per block, so at the end
                    // each peak history holds the last 200 ms.
                    foreach (var output in outputs)
                    {
                        output.Pull(480);
                    }

                    simMs += 10;
                }

                // Master gain and the row list are read after the run, so expected peaks use the
                // final values, not those at Start.
                var master = (float)typeof(AudioRouter).GetField("masterGain", Any).GetValue(router);
                var values = (IEnumerable)typeof(AudioRouter).GetField("outputs", Any).GetValue(router);
                // Keyed by row id; ToDictionary throws if two rows share an id.
                return values.Cast<object>().ToDictionary(
                    o => ((PhysicalOutputSetting)o.GetType().GetProperty("Setting").GetValue(o)).Id,
                    o =>
                    {
                        // A row holds the stage when its Shaker property is non-null.
                        var stage = o.GetType().GetProperty("Shaker").GetValue(o) != null;
                        var gain = ((PhysicalOutputSetting)o.GetType().GetProperty("Setting").GetValue(o)).GainPercent;
                        // The cast relies on every row's output having come from the replaced
                        // OutputFactory.
                        var output = (StandInOutput)o.GetType().GetProperty("Output").GetValue(o);
                        // Expected peak = Tone × 3 for a stage row (× 1 otherwise) × gain / 100 ×
                        // master; a plain row at 75 with master 1 expects 0.05 × 0.75 = 0.0375.
                        return new Row(stage, gain, output.RecentPeak, Tone * (stage ? 3f : 1f) * gain / 100f * master);
                    });
            }
            finally
            {
                // Stopped in finally so a throwing change or lookup never leaves the router
                // running into the next scenario.
                router.Stop();
            }
        }

        /// <summary>
        /// Three conditions: the stage rows are exactly ids, order ignored and with no extras or
        /// gaps; each stage row has the given gain; and every row, stage or not, matches its
        /// expected peak.
        /// </summary>
        private static bool AllShakersAt(Dictionary<string, Row> run, int gain, params string[] ids) =>
            run.Where(x => x.Value.Stage).Select(x => x.Key).OrderBy(x => x).SequenceEqual(ids.OrderBy(x => x))
            && run.Where(x => x.Value.Stage).All(x => x.Value.Gain == gain)
            && run.All(x => x.Value.SamplesMatch);

        /// <summary>
        /// One entry per row sorted by id: the id, '*' when it holds the stage, '=' and the gain,
        /// then played and expected peak to four decimals, such as additional-1*=20 (peak
        /// 0.0300/0.0300).
        /// </summary>
        private static string Show(Dictionary<string, Row> run) =>
            string.Join(", ", run.OrderBy(x => x.Key).Select(x => $"{x.Key}{(x.Value.Stage ? "*" : "")}={x.Value.Gain} (peak {x.Value.Peak:0.0000}/{x.Value.Expected:0.0000})"));

        /// <summary>
        /// Starts the router only long enough to read which rows got a shaker stage; no audio is
        /// fed, and any outputs it opens stay in the static list until the next Running clears it.
        /// </summary>
        private static List<string> StageRows(MainForm f, MMDevice source)
        {
            var router = F<AudioRouter>(f, "router");
            var targets = (PhysicalOutputTarget[])Call(f, "RoutingTargets");
            router.Start(source, targets, 10);
            try
            {
                var values = (IEnumerable)typeof(AudioRouter).GetField("outputs", Any).GetValue(router);
                return values.Cast<object>()
                    .Where(o => o.GetType().GetProperty("Shaker").GetValue(o) != null)
                    .Select(o => ((PhysicalOutputSetting)o.GetType().GetProperty("Setting").GetValue(o)).Id)
                    .ToList();
            }
            finally
            {
                // Stopped in finally so the router stops even when reading its rows by reflection
                // throws.
                router.Stop();
            }
        }
    }
}
