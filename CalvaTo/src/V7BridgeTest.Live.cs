/*
 * Drives the form's Start, Tone and Click handlers through the embedded page, with the router and
 * diagnostic player given silent capture and output factories, and checks that live level, balance
 * and delay changes reach the running audio objects without a restart. Each phase starts from the
 * page, waits with Until/UntilAsync polls of up to 3000 ms, checks start counters, object identity
 * and gain or delay readers, then stops from the page before the next phase. Saved control values
 * and device-open counters bracket the run. The finally block stops any player or routing, clears
 * the factories and restores every saved control, so later sections see the earlier state.
 */
using System.Diagnostics;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace CalvaTo;

/// <summary>
/// V7 checks: the WebView bridge drives the SAME V6 routing and
/// diagnostics code as V6's own buttons. Runs the real #start, #tone and
/// #click handlers through the embedded JavaScript page. The only seam is
/// a silent stand-in for the audio hardware: audio device open counters
/// prove no real device was opened. Observables are V6's own
/// GainsForTest / DelaysForTest / Targets readers.
/// </summary>
internal sealed partial class V7BridgeTest {
    /// <summary>
    /// Phases run in a fixed order (routing, tone, click) because each one expects the previous one
    /// stopped: every start count is compared against a value taken just before its own page click.
    /// </summary>
    private async Task Live() {
        Section("Live levels: a level change never stops or restarts anything (V6's real code on silent stand-in devices)");
        // The factories must be set before any page click so that every capture and output opened
        // by the router or the player comes from them; they are reset to null in the finally
        // block.
        AudioRouter.CaptureFactory = NewSilentCapture;
        AudioRouter.OutputFactory = (_, _) => new SilentOutput();
        OutputDiagnosticPlayer.OutputFactory = (_, _) => new SilentOutput();
        // The open counters are snapshotted here and compared at the end: any growth means a real
        // device was opened despite the factories.
        long savedRouterOpens = AudioRouter.RealDeviceOpens;
        long savedPlayerOpens = OutputDiagnosticPlayer.RealDeviceOpens;
        var sliders = new[] { "masterVolumeSlider", "rearVolumeSlider", "balanceSlider", "verticalVolumeSlider", "fifthLevelSlider" };
        var rows = new[] { "sourceBox", "leftBox", "rightBox", "underseatBox", "additionalBox" };
        // Every control the test writes is saved first, keyed by control name, so the finally
        // block can put the form back even when a check throws.
        var savedRows = rows.ToDictionary(b => b, b => F<ComboBox>(b).SelectedIndex);
        var savedSliders = sliders.ToDictionary(b => b, b => F<TrackBar>(b).Value);
        var capture = F<ComboBox>("captureInputBox");
        int savedCapture = capture.SelectedIndex;
        var rearLeftDelay = F<NumericUpDown>("rearLeftDelay");
        var savedDelayValue = rearLeftDelay.Value;
        var location = F<ComboBox>("rearLeftLocationBox");
        int savedLocation = location.SelectedIndex;
        var fifthMute = F<CheckBox>("fifthMute");
        bool savedFifthMute = fifthMute.Checked;
        try {
            // Device IDs are taken only from AudioEndpoint items of the source box and
            // de-duplicated, so a device listed twice fills one row, not two.
            var endpoints = F<ComboBox>("sourceBox").Items.OfType<AudioEndpoint>().Select(e => e.Device.ID).Distinct().ToList();
            Note($"this PC lists {endpoints.Count} output devices; rows used: {Math.Min(endpoints.Count, 5)}");
            // Routing needs at least two distinct outputs; with fewer the section fails one check
            // and returns, and the finally block still restores the form.
            if (endpoints.Count < 2) {
                Check("at least two output devices to route between", false, $"{endpoints.Count} found");
                return;
            }
            else {
                // This uses the FirstOrDefault overload with a default of -1, because index 0 is a
                // valid match. The loopback capture is the "NONE" item.
                int loop = Enumerable.Range(0, capture.Items.Count).FirstOrDefault(i => capture.Items[i] is string s && s == "NONE", -1);
                // If no "NONE" item exists the capture selection is left as it was.
                if (loop >= 0) {
                    capture.SelectedIndex = loop;
                }
                // Row i gets the i-th distinct device; with 3 devices the underseat and additional
                // rows get IndexOf(box, null), whatever index that lookup gives for an empty
                // entry.
                for (int i = 0; i < rows.Length; i++) {
                    ComboBox boxRef = F<ComboBox>(rows[i]);
                    // Rows beyond the number of listed devices get IndexOf with null.
                    boxRef.SelectedIndex = IndexOf(boxRef, i < endpoints.Count ? endpoints[i] : null);
                }
                // Known starting levels make the later gain comparisons predictable; the 300 ms
                // pause lets the control events settle before the start click.
                location.SelectedIndex = 0;
                fifthMute.Checked = false;
                F<TrackBar>("masterVolumeSlider").Value = 80;
                F<TrackBar>("rearVolumeSlider").Value = 90;
                F<TrackBar>("balanceSlider").Value = 0;
                F<TrackBar>("verticalVolumeSlider").Value = 70;
                F<TrackBar>("fifthLevelSlider").Value = 60;
                await Task.Delay(300);

                // Requiring exactly one new start, not just more, also catches a double start from
                // the page.
                int starts = Router.StartCount;
                await PageClick("#start");
                bool started = await Until(() => Router.StartCount > starts, 3000) && Router.StartCount == starts + 1
                    && await UntilAsync(async () => await JsVal<string>("runningState.textContent") == "Running", 3000);
                Check("Wired stereo started by the page through V6's own handler (silent stand-ins)", started,
                    $"running {Router.IsRunning}");

                // The last entry in captures is taken as the live capture; later checks compare
                // captures.LastOrDefault() with it, so any newly created capture shows up as a
                // restart.
                SilentCapture? liveCapture = captures.LastOrDefault();
                int startCount = Router.StartCount;
                // Feeding 4800 frames of left 0.5, right 0.25 puts audio through the router before
                // its routed output IDs are read.
                liveCapture?.Feed(0.5f, 0.25f, 4800);
                string[] routed = Router.GainsForTest().Select(x => x.Id).ToArray();
                Note("routed outputs: " + string.Join(", ", routed));

                var changes = new[] { ("masterVolumeSlider", 37), ("rearVolumeSlider", 55), ("balanceSlider", -40), ("verticalVolumeSlider", 25), ("fifthLevelSlider", 30) };
                foreach (var (field, value) in changes) {
                    await PageSend(field, value);
                    // Where a "center" output is routed, the wait ends only when its gain equals
                    // value / 100f; with no center routed, any non-empty gain list ends the wait.
                    bool settled = await Until(() => {
                        var g = Router.GainsForTest();
                        return g.Count > 0 && (!routed.Contains("center") || g.FirstOrDefault(x => x.Id == "center") is { Item2: var m } && m == value / 100f);
                    }, 3000);
                    liveCapture?.Feed(0.5f, 0.25f, 2400);
                    // A change only counts as live when the router is running, its start count is
                    // unchanged, the same capture object is still the last one and it is still
                    // recording.
                    Check($"Wired stereo: {field} -> {value} from the page: applied live, router NOT restarted (same capture, still running)", settled && Router.IsRunning && Router.StartCount == startCount && captures.LastOrDefault() == liveCapture && liveCapture?.Recording == true,
                        $"starts {Router.StartCount - startCount}, running {Router.IsRunning}");
                    CheckRouterParity($"after {field} {value}");
                }

                // The sample check needs a routed rear-left output; its index in the routed ID
                // list is the index used for the gain and output readers.
                int rearLeft = Array.IndexOf(routed, "rear-left");
                if (rearLeft >= 0 && liveCapture is not null) {
                    // The output is cleared first so the buffer read below holds only frames
                    // produced after the level change.
                    Router.ClearOutputForTest(rearLeft);
                    float before = Router.GainsForTest()[rearLeft].Item4;
                    await PageSend("masterVolumeSlider", 90);
                    // The wait ends when the fourth gain field moves away from its earlier value;
                    // the second field is then read as the new level.
                    await Until(() => Router.GainsForTest()[rearLeft].Item4 != before, 3000);
                    float after = Router.GainsForTest()[rearLeft].Item2;
                    liveCapture.Feed(0.5f, 0.25f, 2400);
                    // 19200 bytes hold 2400 frames of 8 bytes; only the first float of each frame
                    // is read, which is why v is built from i * 8 offsets and count / 8 entries.
                    byte[] buffer = new byte[19200];
                    int count = Router.ReadOutputForTest(rearLeft, buffer);
                    float[] v = Enumerable.Range(0, count / 8).Select(i => BitConverter.ToSingle(buffer, i * 8)).ToArray();
                    int ramp = 960;
                    // The step limit is the per-sample share of the total change over a 960-sample
                    // ramp, plus a small tolerance; for a change of 0.48 the limit is 0.5 * 0.48 /
                    // 960 = 0.00025, plus 0.000001.
                    float max = 0.5f * Math.Abs(after - before) / ramp + 0.000001f;
                    // DefaultIfEmpty(0) keeps Max from throwing when fewer than two frames were
                    // read.
                    float worstStep = v.Zip(v.Skip(1), (a, b) => Math.Abs(b - a)).DefaultIfEmpty(0).Max();
                    // At 48000 samples per second the 960-sample ramp is 20 ms; the check wants
                    // 2400 frames, never falling, no jump above the limit, a first value below the
                    // final level and the last value exactly on it.
                    Check($"Wired stereo samples: rear left glides {0.5f * before:0.000} -> {0.5f * after:0.000} over ~{ramp * 1000 / 48000} ms, monotonic, no step, ends exactly on V6's level",
                        v.Length == 2400 && v.Zip(v.Skip(1), (a, b) => b >= a).All(x => x) && worstStep <= max && v[^1] == 0.5f * after && v[0] < 0.5f * after,
                        $"{v.Length} frames, first {v.FirstOrDefault():0.0000}, last {v.LastOrDefault():0.0000}, worst step {worstStep:0.0000000} (limit {max:0.0000000})");
                }
                else {
                    Check("rear-left output routed for the sample check", false, string.Join(",", routed));
                }

                // The new delay is the saved value plus 7, clamped to the control's maximum: saved
                // 20 with maximum 500 gives 27.
                int target = (int)Math.Min(rearLeftDelay.Maximum, savedDelayValue + 7);
                rearLeftDelay.Value = target;
                bool applied = await Until(() => Router.DelaysForTest().Any(d => d.Id == "rear-left" && d.Milliseconds == target), 3000);
                Check("Wired stereo: a delay change applies live (rear-left delay stage = new value), router NOT restarted", applied && Router.StartCount == startCount && Router.IsRunning && captures.LastOrDefault() == liveCapture,
                    $"starts {Router.StartCount - startCount}, delays {string.Join(",", Router.DelaysForTest().Select(d => $"{d.Id}={d.Milliseconds}"))}");

                // Restoring the delay and waiting for the delay stage to report it again keeps the
                // old value from leaking into the tone phase.
                rearLeftDelay.Value = savedDelayValue;
                await Until(() => Router.DelaysForTest().Any(d => d.Id == "rear-left" && d.Milliseconds == (int)savedDelayValue), 3000);
                await PageClick("#start");
                bool stopped = await Until(() => !Router.IsRunning, 3000) && await UntilAsync(async () => await JsVal<string>("stateBadge.textContent") == "OFF", 3000);
                Check("Wired stereo stopped by the page", stopped, "");

                int toneStarts = OutputDiagnosticPlayer.StartCount;
                await PageClick("#tone");
                // Exactly one new player start is required, and the page button text must change
                // to "STOP TONE".
                bool toned = await Until(() => Diag is not null && Diag.Playing, 3000) && OutputDiagnosticPlayer.StartCount == toneStarts + 1
                    && await UntilAsync(async () => await JsVal<string>("toneButton.textContent") == "STOP TONE", 3000);
                Check("tone started by the page through V6's own handler (silent stand-ins)", toned, "");

                OutputDiagnosticPlayer? toneBefore = Diag;
                var toneChanges = new[] { ("masterVolumeSlider", 64), ("rearVolumeSlider", 72), ("balanceSlider", 30), ("verticalVolumeSlider", 45), ("fifthLevelSlider", 85) };
                foreach (var (field, value) in toneChanges) {
                    await PageSend(field, value);
                    bool settled = await Until(() => {
                        var g = Diag?.GainsForTest();
                        // Each change, whichever slider it moves, is settled once the first
                        // target's left value equals the master slider over 100 within 0.0001.
                        return g is { Count: > 0 } && g[0] is var c && Math.Abs(c.LeftTarget - F<TrackBar>("masterVolumeSlider").Value / 100f) < 0.0001f;
                    }, 3000);
                    Check($"tone: {field} -> {value}: tone keeps playing, NOT stopped or restarted (same player, no new start)",
                        settled && Diag == toneBefore && OutputDiagnosticPlayer.StartCount == toneStarts + 1 && F<Button>("toneButton").Text == "STOP TONE",
                        $"same player {Diag == toneBefore}, starts {OutputDiagnosticPlayer.StartCount - toneStarts}");
                    CheckToneParity($"after {field} {value}");
                }
                if (toneBefore is not null) {
                    float[] s = new float[9600];
                    toneBefore.ReadForTest(0, s);
                    // Only the second half of the 9600 samples is searched for the peak, after the
                    // gain glide has finished; the peak must match 0.12 times the first gain
                    // within 0.002.
                    float peak = s.Skip(s.Length / 2).Select(Math.Abs).Max();
                    float expected = 0.12f * toneBefore.GainsForTest()[0].Item1;
                    Check($"tone samples: Channel 01 plays at V6's level after the glide (peak {peak:0.0000} ≈ 0.12 x {toneBefore.GainsForTest()[0].Item1:0.000})",
                        Math.Abs(peak - expected) < 0.002f, "");
                }

                // Unlike level changes, a delay change is expected to start a new player, so the
                // start count must grow here.
                int tonesBefore = OutputDiagnosticPlayer.StartCount;
                rearLeftDelay.Value = Math.Min(rearLeftDelay.Maximum, savedDelayValue + 9);
                bool toneRestarted = await Until(() => Diag?.Playing == true && OutputDiagnosticPlayer.StartCount > tonesBefore, 3000);
                Check("a delay change still restarts the tone, as in V6", toneRestarted, "");
                rearLeftDelay.Value = savedDelayValue;
                await Task.Delay(200);

                int pairLocation = Array.IndexOf(SpeakerLocations.All, SpeakerLocation.RearStereoPair);
                await PageClick("#tone");
                await Until(() => Diag?.Playing == true, 3000);
                // Clearing the right row and moving rear-left to the rear stereo pair location
                // leaves one target carrying both sides.
                F<ComboBox>("rightBox").SelectedIndex = IndexOf(F<ComboBox>("rightBox"), null);
                location.SelectedIndex = pairLocation;
                F<TrackBar>("balanceSlider").Value = -40;
                // This click starts the tone again with the pair location and a balance of -40 in
                // place.
                await PageClick("#tone");
                await Until(() => Diag?.Targets.Count > 0, 3000);
                DiagnosticTarget? pair = Diag?.Targets.FirstOrDefault(x => x.Location == SpeakerLocation.RearStereoPair);
                float master = F<TrackBar>("masterVolumeSlider").Value / 100f;
                int rear = F<TrackBar>("rearVolumeSlider").Value;
                // With master 64 and rear 72 from the tone changes, the left side must be 0.64 *
                // 72 / 100 = 0.4608 and, at balance -40, the right side 60 % of that, 0.27648.
                Check("tone on a Rear Stereo Pair follows balance per side (L -40: left side full, right side 60 %)",
                    pair is not null && Math.Abs(pair.Gain - master * rear / 100f) < 0.0001f && pair.RightGain is { } rg && Math.Abs(rg - pair.Gain * 0.6f) < 0.0001f,
                    pair is null ? "no target" : $"left {pair.Gain:0.000}, right {pair.RightGain:0.000}");
                await PageSend("balanceSlider", 50);
                // At balance 50 the pair's left gain is awaited at half of the left gain found
                // above.
                await Until(() => Diag?.Targets.FirstOrDefault(x => x.Location == SpeakerLocation.RearStereoPair)?.Gain == pair!.Gain * 0.5f, 3000);
                IReadOnlyList<(float, float, float, float)>? gains = Diag?.GainsForTest();
                int index = Diag?.Targets.ToList().FindIndex(x => x.Location == SpeakerLocation.RearStereoPair) ?? -1;
                // Exactly three player starts since tonesBefore are allowed, so the balance change
                // itself must not add one; the left gain must be half the right.
                Check("...and follows a balance change live (R 50: left side 50 %, right side full), without a restart",
                    gains is not null && index >= 0 && Math.Abs(gains[index].Item1 - gains[index].Item2 * 0.5f) < 0.0001f && OutputDiagnosticPlayer.StartCount == tonesBefore + 3,
                    gains is null || index < 0 ? "?" : $"left {gains[index].Item1:0.000}, right {gains[index].Item2:0.000}");
                await PageClick("#tone");
                // Stopping the tone must leave neither a player nor a running router, and the page
                // badge must read "OFF".
                bool tonesStopped = await Until(() => Diag is null && !Router.IsRunning, 3000) && await UntilAsync(async () => await JsVal<string>("stateBadge.textContent") == "OFF", 3000);
                Check("tone stopped by the page", tonesStopped, "");

                location.SelectedIndex = 0;
                F<TrackBar>("balanceSlider").Value = 0;
                // The right row goes back to the third device, or to the null lookup when only two
                // devices exist, and balance returns to 0 before the click phase.
                F<ComboBox>("rightBox").SelectedIndex = IndexOf(F<ComboBox>("rightBox"), endpoints.Count > 2 ? endpoints[2] : null);
                await Task.Delay(200);

                int clickPlayers = OutputDiagnosticPlayer.StartCount;
                await PageClick("#click");
                // The click path starts both a player and the router, so both must be seen before
                // the phase continues.
                bool clicked = await Until(() => Diag is not null && Router.IsRunning, 3000);
                Check("click started by the page: Lite path and click player (silent stand-ins)", clicked && OutputDiagnosticPlayer.StartCount == clickPlayers + 1, "");
                OutputDiagnosticPlayer? click = Diag;
                int clickRouterStarts = Router.StartCount;

                var clickSliders = new[] { ("masterVolumeSlider", 52), ("rearVolumeSlider", 66), ("fifthLevelSlider", 40) };
                foreach (var (field, value) in clickSliders) {
                    await PageSend(field, value);
                    bool settled = await Until(() => Router.GainsForTest().Any(g => g.Item2 < 1.1f), 3000);
                    // Besides no restart of either part, the click player's first gain must equal
                    // the master slider over 100 within 0.000001.
                    Check($"click: {field} -> {value}: click and its Lite path NOT restarted; click at master level; Lite gains = V6's law",
                        settled && Diag == click && OutputDiagnosticPlayer.StartCount == clickPlayers + 1 && Router.StartCount == clickRouterStarts && Router.IsRunning && Math.Abs((click?.GainsForTest()[0].Item1 ?? -1) - F<TrackBar>("masterVolumeSlider").Value / 100f) < 0.000001f,
                        $"click starts {OutputDiagnosticPlayer.StartCount - clickPlayers}, Lite starts {Router.StartCount - clickRouterStarts}");
                    CheckRouterParity($"click, after {field} {value}");
                }

                // The click delay fast path: 8 steps of 1 ms from the page must reach the
                // running Lite path without restarting the click or the Lite path.
                if (Router.DelaysForTest().Any(d => d.Id == "rear-left")) {
                    // Eight single-millisecond steps with 40 ms gaps are sent from the page; the
                    // final delay must be exactly the starting value plus 8, in both the control
                    // and the delay stage.
                    int d0 = (int)rearLeftDelay.Value;
                    var fast = Stopwatch.StartNew();
                    for (int step = 1; step <= 8; step++) {
                        await PageClick("button[data-step=rearLeftDelay][data-d='1']");
                        await Task.Delay(40);
                    }
                    bool all = await Until(() => Router.DelaysForTest().Any(d => d.Id == "rear-left" && d.Milliseconds == d0 + 8), 3000);
                    Check($"click: 8 fast delay steps from the page reach the running Lite path (rear left {d0} -> {d0 + 8} ms in {fast.ElapsedMilliseconds} ms); click and Lite NOT restarted",
                        all && (int)rearLeftDelay.Value == d0 + 8 && Diag == click && OutputDiagnosticPlayer.StartCount == clickPlayers + 1 && Router.StartCount == clickRouterStarts && Router.IsRunning,
                        $"V6 {rearLeftDelay.Value}, click starts {OutputDiagnosticPlayer.StartCount - clickPlayers}, Lite starts {Router.StartCount - clickRouterStarts}");
                    // A 400 ms pause after the steps gives any queued restart time to occur before
                    // the start counts are checked again.
                    await Task.Delay(400);
                    Check("click: no restart arrives late after the steps (none queued)", Router.StartCount == clickRouterStarts && OutputDiagnosticPlayer.StartCount == clickPlayers + 1, "");
                    rearLeftDelay.Value = d0;
                }
                else {
                    Check("rear-left output routed for the click delay check", false, "");
                }

                if (click is not null) {
                    // The player is advanced by 800 samples before a one-second window of 48000
                    // samples is searched for the first non-zero sample.
                    click.ReadForTest(400);
                    click.ReadForTest(400);
                    int firstClick = Array.FindIndex(click.ReadForTest(48000), x => x != 0);
                    if (firstClick >= 0) {
                        // Move half a second away from the next click, then step the delay:
                        // the next click must follow within 10 ms.
                        int remaining = 48000 - firstClick;
                        // The skip count is wrapped into 0..47999: a click at 1000 leaves 47000
                        // samples in the window, and (24000 - 47000 + 48000) % 48000 reads 25000
                        // more.
                        click.ReadForTest((24000 - remaining % 48000 + 48000) % 48000);
                        rearLeftDelay.Value = rearLeftDelay.Value + 1;
                        await Task.Delay(100);
                        float[] after = click.ReadForTest(4800);
                        int quick = Array.FindIndex(after, x => x != 0);
                        // 480 samples is 10 ms at 48 samples per millisecond.
                        Check($"click: after a delay change the next click plays at once (within 10 ms, was ~500 ms away; found at {quick / 48.0:0.0} ms)", quick >= 0 && quick <= 480, "");
                        rearLeftDelay.Value = rearLeftDelay.Value - 1;
                        await Task.Delay(100);
                        // The next click is expected 14400 samples (300 ms) after the found one,
                        // less what was already read: a click at 100 of 4800 samples gives 14400 -
                        // 4700 = 9700 samples, about 202.1 ms.
                        int expected = 14400 - (4800 - quick);
                        int second = Array.FindIndex(click.ReadForTest(24000), x => x != 0);
                        // One sample of slack is allowed on the spacing.
                        Check($"click: a change soon after a click keeps 300 ms spacing (next click {second / 48.0:0.0} ms later, expected {expected / 48.0:0.0} ms)", quick >= 0 && Math.Abs(second - expected) <= 1, "");
                    }
                    else {
                        Check("click samples found for the click-soon check", false, "");
                    }
                }

                await PageClick("#click");
                // Stopping the click must also stop the router it started.
                bool clickStopped = await Until(() => Diag is null && !Router.IsRunning, 3000);
                Check("click stopped by the page (its Lite path too)", clickStopped, "");

                // Equal open counters prove every device opened during the section came from the
                // silent factories.
                Check("no real audio device was opened (router and players used silent stand-ins only)",
                    AudioRouter.RealDeviceOpens == savedRouterOpens && OutputDiagnosticPlayer.RealDeviceOpens == savedPlayerOpens,
                    $"router {AudioRouter.RealDeviceOpens - savedRouterOpens}, players {OutputDiagnosticPlayer.RealDeviceOpens - savedPlayerOpens}");
            }
        }
        finally {
            // The player is stopped before routing because the click and tone paths may have
            // started both.
            if (Diag is not null) {
                Call<object>("StopDiagnostics");
            }
            if (Router.IsRunning) {
                Call<object>("StopRouting");
            }
            // Clearing the factories returns both classes to opening real devices for later
            // sections.
            AudioRouter.CaptureFactory = null;
            AudioRouter.OutputFactory = null;
            OutputDiagnosticPlayer.OutputFactory = null;
            location.SelectedIndex = savedLocation;
            rearLeftDelay.Value = savedDelayValue;
            fifthMute.Checked = savedFifthMute;
            foreach (var (box, index) in savedRows) {
                F<ComboBox>(box).SelectedIndex = index;
            }
            capture.SelectedIndex = savedCapture;
            foreach (var (box, value) in savedSliders) {
                F<TrackBar>(box).Value = value;
            }
            // The pause lets the restore events finish before AssertSilent checks that nothing is
            // still playing.
            await Task.Delay(300);
        }
        AssertSilent("after live-level checks");
    }
}
