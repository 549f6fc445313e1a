/*
 * Runs the level and gain checks of the bridge test harness against the main form, its router and
 * its web page. LevelRampMaths checks GainRamp, GainRamp.Blend, CalibratedDelayProvider and
 * SpeakerLayouts as pure maths, with no window or audio device. CheckRouterParity and
 * CheckToneParity read the form's sliders and combo boxes, work out the level each output should
 * have, and compare it with the gains that the running router or diagnostic player reports.
 * ReleasedValueWins sends real mouse events to the page's master knob while a slowed ValueChanged
 * handler holds the form back. The form's private fields and methods are reached by name through
 * V7Bridge.FieldValue and reflection, so a rename only shows up when the test runs.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace CalvaTo;

internal sealed partial class V7BridgeTest
{
    /// <summary>
    /// The four id arrays use the same slot order: front or source, rear left, rear right, under or
    /// vertical, then the additional or fifth output.
    /// </summary>
    private static readonly string[] DeviceIds = ["sourceBox", "leftBox", "rightBox", "underseatBox", "additionalBox"];
    private static readonly string[] DelayIds = ["frontDelay", "rearLeftDelay", "rearRightDelay", "verticalDelay", "additionalDelay"];
    private static readonly string[] LocationIds = ["frontLocationBox", "rearLeftLocationBox", "rearRightLocationBox", "underLocationBox", "fifthLocationBox"];
    private static readonly string[] SoloIds = ["frontSolo", "rearLeftSolo", "rearRightSolo", "verticalSolo", "additionalSolo"];
    /// <summary>
    /// Looks up the private static key that Control uses for its Click event. Any of its field names
    /// (.NET, .NET Framework, Mono) is accepted, case-insensitively. First throws when no such field
    /// exists, so this fails at type load rather than later.
    /// </summary>
    private static readonly object ClickKey = typeof(Control).GetFields(BindingFlags.Static | BindingFlags.NonPublic)
        .First(f => f.Name.Equals("s_clickEvent", StringComparison.OrdinalIgnoreCase) || f.Name.Equals("EventClick", StringComparison.OrdinalIgnoreCase) || f.Name.Equals("ClickEvent", StringComparison.Ordinal))
        .GetValue(null)!;
    private static readonly string[] PanelParts =
        [".head", ".rows", ".advgrp", ".wsgrp", ".dials", ".appgrp", ".grp:has(#under)", ".grp:has(#fr)", ".meterrow", ".leftcol .btns", ".foot"];
    private static readonly string[] AllIds =
        ["master", "lr", "fifth", "under", "fr", "mute", "start", "spatial", "tone", "click", "save", "load", "refresh",
         "rearStereo", "advBtn", "paintTog", "miniBtn", "statusText", "rows"];
    /// <summary>
    /// ModeState reads these fields in this order, so the order of this list fixes the layout of
    /// the snapshot string it builds.
    /// </summary>
    private static readonly string[] ModeFields =
        ["captureInputBox", "sourceBox", "leftBox", "rightBox", "underseatBox", "additionalBox", "frontLocationBox", "rearLeftLocationBox",
         "rearRightLocationBox", "underLocationBox", "fifthLocationBox", "fifthLevelSlider", "fifthMute", "frontDelay", "rearLeftDelay",
         "rearRightDelay", "verticalDelay", "additionalDelay", "masterVolumeSlider", "rearVolumeSlider", "balanceSlider", "verticalVolumeSlider"];

    /// <summary>
    /// This is a hard cast, so a "router" field that holds some other type throws here. Diag below
    /// uses as, so it returns null in that case instead.
    /// </summary>
    private AudioRouter Router => (AudioRouter)V7Bridge.FieldValue(form, "router")!;
    private OutputDiagnosticPlayer? Diag => V7Bridge.FieldValue(form, "diagnosticPlayer") as OutputDiagnosticPlayer;
    /// <summary>
    /// Looks the method up by name only, so an overloaded name throws AmbiguousMatchException, and
    /// a missing one fails on the null-forgiven result.
    /// </summary>
    private T Call<T>(string method, params object[] args)
        => (T)typeof(MainForm).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, args)!;
    /// <summary>
    /// Quotes the field name with Q and calls the page's own send function with true as its third
    /// argument.
    /// </summary>
    private async Task PageSend(string field, int value) => await Js($"send({Q(field)},{value},true)");

    private void LevelRampMaths()
    {
        Section("Level ramp maths (no window, no audio)");
        // A 20 ms ramp at 48 kHz is 48000 * 20 / 1000 = 960 frames.
        var up = new GainRamp(0.2f, 48000, 20);
        int rampMs = 20;
        Check($"ramp length {rampMs} ms = {up.RampFrames} frames at 48 kHz (within the 10-30 ms brief)",
            up.RampFrames == 48000 * rampMs / 1000 && rampMs >= 10 && rampMs <= 30, "");
        up.SetTarget(0.8f);
        // Takes 50 frames past the end of the ramp so the check can see that the gain holds at the
        // target afterwards.
        float[] rising = Enumerable.Range(0, up.RampFrames + 50).Select(_ => up.Next()).ToArray();
        float maxStep = rising.Zip(rising.Skip(1), (a, b) => Math.Abs(b - a)).Max();
        // A first frame inside one even step of the 0.6 change passes: 0.6 / 960 ≈ 0.000625, with
        // 1% slack.
        Check("ramp up 0.2 -> 0.8: first frame moves only a little (not a step)",
            rising[0] > 0.2f && rising[0] < 0.2f + 0.6f / up.RampFrames * 1.01f, $"{rising[0]:0.000000}");
        Check("ramp up: monotonic (never goes back)", rising.Zip(rising.Skip(1), (a, b) => b >= a).All(x => x), "");
        Check("ramp up: no step bigger than |change| / ramp frames", maxStep <= 0.6f / up.RampFrames + 1e-6f,
            $"max step {maxStep:0.0000000}, limit {0.6f / up.RampFrames:0.0000000}");
        // These are exact float comparisons, so the ramp must snap onto the target on its last
        // frame rather than drift close to it through added steps.
        Check("ramp up: lands exactly on V6's target at the end of the ramp and stays there",
            rising[up.RampFrames - 1] == 0.8f && rising.Skip(up.RampFrames).All(x => x == 0.8f), $"{rising[up.RampFrames - 1]:0.0000000}");

        var down = new GainRamp(1f, 48000, 20);
        down.SetTarget(0f);
        // Runs half the ramp (480 frames) towards zero, then re-aims at 0.8 from wherever the gain
        // has reached.
        float[] falling = Enumerable.Range(0, down.RampFrames / 2).Select(_ => down.Next()).ToArray();
        down.SetTarget(0.8f);
        float[] back = Enumerable.Range(0, down.RampFrames + 10).Select(_ => down.Next()).ToArray();
        float turn = falling[^1];
        // The first frame after the re-aim may move at most one step of a full-length ramp that
        // spans |0.8 - turn|. A jump straight to the old or new target fails.
        bool reversal = falling.Zip(falling.Skip(1), (a, b) => b <= a).All(x => x)
            && back.Zip(back.Skip(1), (a, b) => b >= a).All(x => x)
            && Math.Abs(back[0] - turn) <= Math.Abs(0.8f - turn) / down.RampFrames + 1e-6f;
        Check("ramp down, then turned back up mid-way: each leg monotonic, no jump at the reversal", reversal, $"re-aim from {turn:0.0000}");
        Check("re-aimed ramp lands exactly on the new target", back[^1] == 0.8f, "");

        var same = new GainRamp(0.5f, 48000, 20);
        same.SetTarget(0.5f);
        Check("no change in level: gain stays exactly the same", Enumerable.Range(0, 100).All(_ => same.Next() == 0.5f), "");

        // Of the three gains, one rises from 0 to 1, one falls from 1 to 0 and one stays at 0.5.
        // Each must move in its own direction by at most 1/len per step.
        float[] from = [0f, 1f, 0.5f];
        float[] to = [1f, 0f, 0.5f];
        float[] blended = new float[3];
        int len = up.RampFrames;
        var steps = new List<float[]>();
        for (int s = 1; s <= len; s++)
        {
            GainRamp.Blend(blended, from, to, s, len);
            steps.Add((float[])blended.Clone());
        }
        Check("Spatial route-gain ramp: monotonic per gain, lands exactly on the targets, steps within the ramp",
            steps[^1].SequenceEqual(to)
            && steps.Zip(steps.Skip(1), (a, b) => b[0] >= a[0] && b[1] <= a[1] && b[2] == 0.5f && Math.Abs(b[0] - a[0]) <= 1f / len + 1e-6f).All(x => x), "");

        // Builds a stereo float source at 1000 Hz whose left sample in frame i is i+1 and whose
        // right sample is -(i+1). That is 1000 frames x 2 channels x 4 bytes = 8000 bytes.
        // ReadFully pads any short read with zeros.
        var source = new BufferedWaveProvider(WaveFormat.CreateIeeeFloatWaveFormat(1000, 2)) { ReadFully = true };
        float[] frames = new float[2000];
        for (int i = 0; i < 1000; i++)
        {
            frames[2 * i] = i + 1;
            frames[2 * i + 1] = -(i + 1);
        }
        byte[] bytes = new byte[8000];
        Buffer.BlockCopy(frames, 0, bytes, 0, 8000);
        source.AddSamples(bytes, 0, 8000);
        var delay = new CalibratedDelayProvider(source, 10);
        // Reads count frames of 8 bytes each through the delay stage and keeps only the left
        // channel, so each value names the source frame it came from.
        float[] Pull(int count)
        {
            byte[] b = new byte[count * 8];
            delay.Read(b, 0, b.Length);
            float[] p = new float[count * 2];
            Buffer.BlockCopy(b, 0, p, 0, b.Length);
            return p.Where((_, i) => i % 2 == 0).ToArray();
        }
        float[] fixedOut = Pull(40);
        // With a 10-frame delay, 40 frames out are 10 zeros followed by source frames 1..30.
        bool fixedOk = fixedOut.Take(10).All(x => x == 0f) && fixedOut.Skip(10).Select((x, i) => x == i + 1).All(x => x);
        // Raising the delay from 10 to 15 frames must insert 5 zeros and then go on at frame 31,
        // with no frames read a second time: 5 zeros, then 31..45.
        delay.SetDelay(15);
        float[] longer = Pull(20);
        bool longerOk = longer.Take(5).All(x => x == 0f) && longer.Skip(5).Select((x, i) => x == 31 + i).All(x => x);
        // Cutting the delay from 15 to 3 frames drops 12 frames (46..57), so the next value is 58
        // and no frame repeats.
        delay.SetDelay(3);
        float[] shorter = Pull(10);
        bool shorterOk = shorter.Select((x, i) => x == 58 + i).All(x => x);
        // Setting the same value again must leave the stream alone, so the read carries on at 68.
        delay.SetDelay(3);
        float[] unchanged = Pull(5);
        Check("live delay stage: fixed delay exact; longer inserts silence (no replay); shorter skips ahead (no repeat); same value changes nothing",
            fixedOk && longerOk && shorterOk && unchanged.Select((x, i) => x == 68 + i).All(x => x),
            $"{string.Join(",", fixedOut.Skip(8).Take(4))} | {string.Join(",", longer.Take(7))} | {string.Join(",", shorter.Take(3))} | {string.Join(",", unchanged.Take(2))}");

        float worst = 0f;
        int cases = 0;
        // Sweeps every location and route with edge and middle gains, balances, and the enabled,
        // disabled and muted states. Each setting uses three sample pairs, so the count grows with
        // the number of locations and routes.
        foreach (SpeakerLocation location in SpeakerLocations.All)
            foreach (DefaultMixRoute route in Enum.GetValues<DefaultMixRoute>())
                foreach (int gain in new[] { 0, 1, 37, 82, 100 })
                    foreach (int balance in new[] { -100, -40, 0, 25, 100 })
                        foreach ((bool enabled, bool muted) in new[] { (true, false), (false, false), (true, true) })
                        {
                            var setting = new PhysicalOutputSetting
                            {
                                Location = location, DefaultMix = route, GainPercent = gain, Balance = balance, Enabled = enabled, Muted = muted
                            };
                            foreach ((float l, float r) in new[] { (0.5f, -0.25f), (1f, 1f), (-0.7f, 0.3f) })
                            {
                                var distributed = SpeakerLayouts.Distribute(l, r, setting);
                                var mixed = SpeakerLayouts.Mix(l, r, route);
                                var gains = SpeakerLayouts.ChannelGains(setting);
                                worst = Math.Max(worst, Math.Max(Math.Abs(distributed.Item1 - mixed.Item1 * gains.Item1),
                                    Math.Abs(distributed.Item2 - mixed.Item2 * gains.Item2)));
                                cases++;
                            }
                        }
        Check($"gain-law parity: Mix x ChannelGains = V6 Distribute for {cases} cases (all Locations incl. Rear Stereo Pair, routes, levels, balances, mute)",
            worst <= 1e-6f, $"worst difference {worst:E1}");
    }

    /// <summary>
    /// Polls for up to 3 s until the page shows founder k and the given skin, has paint-on on the
    /// housing exactly when paint is set, shows a crest source ending in crest, and has selected
    /// etch marks whose second classes join to k.
    /// </summary>
    private async Task<bool> FounderShown(string k, string skin, bool paint, string crest) { return await UntilAsync(async () => (await JsVal<string>("document.documentElement.dataset.founder") == k)
            && (await JsVal<string>("document.documentElement.dataset.skin") == skin)
            && (await DomHas(".housing", "paint-on") == paint)
            && (await JsVal<string>("document.querySelector('.crest').getAttribute('src')")).EndsWith(crest)
            && await JsVal<bool>("[...document.querySelectorAll('.etchmark .mk.sel')].map(m=>m.classList[1]).join()==='" + k + "'"), 3000); }

    /// <summary>
    /// Copies each target's setting so that setting the balance from the slider leaves the form's
    /// own object unchanged. Each output's ChannelGains times master is then matched by Id to the
    /// router's report.
    /// </summary>
    private void CheckRouterParity(string when)
    {
        var targets = Call<PhysicalOutputTarget[]>("RoutingTargets");
        int balance = F<TrackBar>("balanceSlider").Value;
        float master = F<TrackBar>("masterVolumeSlider").Value / 100f;
        float worst = 0f;
        IReadOnlyList<(string Name, float Ch1, float Ch2, float DelayMs, float Nominal)> reported = Router.GainsForTest();
        var missing = new List<string>();
        foreach (var target in targets)
        {
            PhysicalOutputSetting setting = target.Setting.Copy();
            setting.Balance = balance;
            (float g1, float g2) = SpeakerLayouts.ChannelGains(setting);
            var found = reported.FirstOrDefault(r => r.Name == setting.Id);
            if (found.Name is null) missing.Add(setting.Id);
            else worst = Math.Max(worst, Math.Max(Math.Abs(found.Ch1 - g1 * master), Math.Abs(found.Ch2 - g2 * master)));
        }
        bool exact = worst < 1e-6f;
        bool within = worst <= master * 0.01f + 1e-6f;
        string name = "  gain law (" + when + "): every routed output's level = V6's value" + (exact ? "" : " (within V6's own one-percent rounding)");
        // The check passes within 1% of master (master 0.9 gives 0.009). Exactness only changes
        // the label. It also needs every target to be found and both lists to have the same
        // length.
        bool ok = missing.Count == 0 && within && targets.Length == reported.Count;
        Check(name, ok, $"{reported.Count} outputs, worst {worst:E1}" + (missing.Count > 0 ? ", missing " + string.Join(",", missing) : ""));
    }

    /// <summary>
    /// Builds the expected gains in a fixed output order: source, left, right, underseat,
    /// additional. The player's list is compared to this by index, with both channels held to the
    /// same value.
    /// </summary>
    private void CheckToneParity(string when)
    {
        OutputDiagnosticPlayer? tone = Diag;
        if (tone is null) { Check("  tone gain law (" + when + ")", false, "no tone"); return; }
        int balance = F<TrackBar>("balanceSlider").Value;
        float master = F<TrackBar>("masterVolumeSlider").Value / 100f;
        float rear = F<TrackBar>("rearVolumeSlider").Value / 100f;
        float vert = F<TrackBar>("verticalVolumeSlider").Value / 100f;
        // Balance attenuates only the opposite side. For example, balance 40 gives left 0.6 and
        // right 1, and balance -25 gives left 1 and right 0.75.
        float left = balance > 0 ? (100 - balance) / 100f : 1f;
        float right = balance < 0 ? (100 + balance) / 100f : 1f;
        var expect = new List<float>();
        if (F<ComboBox>("sourceBox").SelectedItem is AudioEndpoint) expect.Add(master);
        if (F<ComboBox>("leftBox").SelectedItem is AudioEndpoint) expect.Add(master * rear * left);
        if (F<ComboBox>("rightBox").SelectedItem is AudioEndpoint) expect.Add(master * rear * right);
        if (F<ComboBox>("underseatBox").SelectedItem is AudioEndpoint) expect.Add(master * vert);
        if (F<ComboBox>("additionalBox").SelectedItem is AudioEndpoint) expect.Add(master * F<TrackBar>("fifthLevelSlider").Value / 100f);
        var gains = tone.GainsForTest();
        // Different counts give MaxValue so the check fails. When both lists are empty,
        // DefaultIfEmpty makes worst 0 so the check passes.
        float worst = gains.Count == expect.Count
            ? gains.Select((g, i) => Math.Max(Math.Abs(g.Item1 - expect[i]), Math.Abs(g.Item2 - expect[i]))).DefaultIfEmpty(0f).Max()
            : float.MaxValue;
        Check("  tone gain law (" + when + "): each output's level = V6's formula", worst < 1e-5f, $"{gains.Count}/{expect.Count} outputs, worst {worst:E1}");
    }

    // A fast drag on the master knob while V6 handles each change slowly: the knob must stay where it
    // was released, V6 must end there too, and older queued values must be skipped rather than replayed.
    private async Task ReleasedValueWins()
    {
        Section("Released value wins: a fast knob drag ends where it was let go, even when V6 is slow");
        TrackBar bar = F<TrackBar>("masterVolumeSlider");
        int original = bar.Value;
        string box = ".dialbox[data-for=master]";
        string knobValue = "document.querySelector(" + Q(box) + ").getAttribute('aria-valuenow')";
        // Starts the knob from a known 50 and waits until the page shows it, so a drag that ends
        // above 50 proves the knob moved.
        bar.Value = 50;
        await UntilAsync(async () => await JsVal<string>(knobValue) == "50", 3000);
        // Sleeps for 120 ms on every change, so the page's messages pile up behind the slow form.
        EventHandler slow = (_, _) => Thread.Sleep(120);
        bar.ValueChanged += slow;
        // Takes a baseline here so the final check can see the count of skipped messages go up
        // during this test.
        int superseded0 = bridge.MessagesSuperseded;
        try
        {
            // The page records the knob's value at pointerup, in the capture phase and only once.
            // A 20 ms timer then logs the value only after that release has happened.
            await Js($"window.__rel=null;window.__hist=[];addEventListener('pointerup',()=>{{window.__rel={knobValue}}},{{capture:true,once:true}});"
                + $"window.__histT=setInterval(()=>{{if(window.__rel!==null)__hist.push({knobValue})}},20)");
            double[] rect = await Rect(box);
            double cx = rect[0] + rect[2] / 2d;
            double cy = rect[1] + rect[3] / 2d;
            // Presses at the top of the knob, 45% of its width above the centre. It then moves in
            // 24 steps, 16 ms apart, along a clockwise quarter circle that ends at the right-hand
            // side.
            double rad = rect[2] * 0.45;
            await Mouse("mousePressed", cx, cy - rad, 1, 0d);
            for (int i = 1; i <= 24; i++)
            {
                double angle = Math.PI / 2 * i / 24d;
                await Mouse("mouseMoved", cx + rad * Math.Sin(angle), cy - rad * Math.Cos(angle), 1, 0d);
                await Task.Delay(16);
            }
            await Mouse("mouseReleased", cx + rad, cy, 1, 0d);
            string released = await JsVal<string>("window.__rel") ?? "";
            // An unreadable release value becomes -1, so the form can never match it and the
            // checks fail.
            int target = int.TryParse(released, out int parsed) ? parsed : -1;
            bool v6 = await Until(() => bar.Value == target, 8000);
            // Keeps sampling for 600 ms after the form catches up, to catch any late snap back to
            // an older queued value.
            await Task.Delay(600);
            string[] history = await JsVal<string[]>("clearInterval(window.__histT);window.__hist") ?? [];
            string[] jumps = history.Where(h => h != released).Distinct().ToArray();
            Check($"real mouse drag released at {released}: the knob never jumps back afterwards ({history.Length} samples over the catch-up)",
                target > 50 && history.Length > 10 && jumps.Length == 0, jumps.Length != 0 ? "also showed " + string.Join(",", jumps) : "");
            Check("V6 ends at the released value " + released, v6, $"V6 {bar.Value}");
            bool agree = await JsVal<string>(knobValue) == bar.Value.ToString()
                && await DomText("#masterV") == bar.Value + "%";
            Check("page and V6 agree after the hold", agree, "");

            bar.Value = 50;
            await UntilAsync(async () => await JsVal<string>(knobValue) == "50", 5000);
            // Drives a scripted drag through the page's own dial functions in 61 steps of 16 ms,
            // going 50 + 30*i/60 from 50 to 80. It then samples the knob every 20 ms for 3 s and
            // sets __done.
            await Js("window.__h2=[];window.__done=false;(()=>{const b=document.querySelector('.dialbox[data-for=master]');hold('masterVolumeSlider',Infinity);dd={b,last:0};let i=0;const iv=setInterval(()=>{dialSet(b,50+30*i/60);if(++i>60){clearInterval(iv);endDial();const t0=performance.now();const sv=setInterval(()=>{__h2.push(b.getAttribute('aria-valuenow'));if(performance.now()-t0>3000){clearInterval(sv);__done=true}},20)}},16)})()");
            await UntilAsync(async () => await JsVal<bool>("window.__done"), 20000);
            string[] held = await JsVal<string[]>("window.__h2") ?? [];
            string[] others = held.Where(h => h != "80").Distinct().ToArray();
            Check($"fast 1-second drag 50 -> 80 while V6 is slow: the knob stays at 80 after release ({held.Length} samples over 3 s)",
                held.Length > 50 && others.Length == 0, others.Length != 0 ? "also showed " + string.Join(",", others) : "");
            bool v6At80 = await Until(() => bar.Value == 80, 8000);
            Check("...and V6 ends at 80", v6At80, $"V6 {bar.Value}");
            // The bridge's superseded counter must have risen, which shows that older values were
            // dropped rather than applied late.
            Check("...older queued values for the knob were skipped, not replayed after newer ones",
                bridge.MessagesSuperseded > superseded0, $"{bridge.MessagesSuperseded - superseded0} skipped");
        }
        finally
        {
            // Removes the slow handler before the control is restored, so the restore and the
            // unsequenced set below run at normal speed.
            bar.ValueChanged -= slow;
            bar.Value = original;
        }
        // Posts a set message with no sequence field, to show that such messages are still
        // applied.
        await Js("window.chrome.webview.postMessage({id:'masterVolumeSlider',op:'set',value:44})");
        bool applied = await Until(() => bar.Value == 44, 3000);
        Check("a set without a sequence number is still applied", applied, "");
        bar.Value = original;
    }

    /// <summary>
    /// Builds a snapshot string of the mode fields that can be compared before and after an action.
    /// A control of any other type shows as "=?".
    /// </summary>
    private string ModeState()
        => string.Join("|", ModeFields.Select(n => V7Bridge.FieldValue(form, n) switch
        {
            ComboBox combo => $"{n}={combo.SelectedIndex}:{combo.SelectedItem}",
            TrackBar slider => $"{n}={slider.Value}",
            NumericUpDown number => $"{n}={number.Value}",
            CheckBox check => $"{n}={check.Checked}",
            _ => n + "=?",
        }));

    private string RoutingView()
    {
        // Calls the form's CurrentSpeakerLayout with true and flattens each output's routing
        // fields into one comparable string.
        var layout = Call<List<PhysicalOutputSetting>>("CurrentSpeakerLayout", true);
        return string.Join(" ; ", layout.Select(x => $"{x.Id}:{x.EndpointId}:{x.IsSource}:{x.Enabled}:{x.Location}:{x.DefaultMix}:{x.GainPercent}:{x.DelayMs}"));
    }

    /// <summary>
    /// Has the shape of a capture factory but ignores device and latency. It returns a
    /// SilentCapture and records it in captures.
    /// </summary>
    private IWaveIn NewSilentCapture(MMDevice device, int latency)
    {
        var capture = new SilentCapture();
        captures.Add(capture);
        return capture;
    }

    private int SelectedIndexOf(string name) => F<ComboBox>(name).SelectedIndex;

    private int SliderValue(string name) => F<TrackBar>(name).Value;

    /// <summary>
    /// A null id selects the "NONE" text entry, and any other id selects the endpoint whose device
    /// ID matches. First throws when no item matches.
    /// </summary>
    internal static int IndexOf(ComboBox box, string? id)
        => id != null
            ? Enumerable.Range(0, box.Items.Count).First(i => box.Items[i] is AudioEndpoint endpoint && endpoint.Device.ID == id)
            : Enumerable.Range(0, box.Items.Count).First(i => box.Items[i] is string text && text == "NONE");

    /// <summary>
    /// These small predicates are there to be passed to the Until and UntilAsync polls.
    /// </summary>
    private bool RouterRunning() => Router.IsRunning;

    private async Task<bool> StartLit() => await DomHas("#start", "on");

    private bool MasterAt90() => F<TrackBar>("masterVolumeSlider").Value == 90;

    private bool RouterStopped() => !Router.IsRunning;

    private async Task<bool> StartUnlit() => !await DomHas("#start", "on");

    /// <summary>
    /// When there is no diagnostic player, the null-conditional gives null, which is not equal to
    /// Tone, so the result is false.
    /// </summary>
    private bool ToneOn() => Diag?.Mode == DiagnosticMode.Tone;
}
