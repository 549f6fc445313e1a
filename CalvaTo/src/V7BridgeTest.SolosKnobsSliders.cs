using System.Diagnostics;
using System.Threading.Channels;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

// Drag probe: drives the SOLO chips and MUTE, the knobs by keyboard, wheel and a
// real press/move/release drag, and the two sliders, then reads the V6 controls
// and the page back.
namespace CalvaTo;

internal sealed partial class V7BridgeTest
{
    private async Task Solos()
    {
        Section("SOLO (one at a time, as V6 SoloChanged) and fifth MUTE");
        // Fill every channel first (V6 enables all five keys when each has a device).
        var originals = DeviceIds.Select(d => F<ComboBox>(d).SelectedIndex).ToArray();
        for (var channelIndex = 1; channelIndex < 5; channelIndex++)
        {
            var box = F<ComboBox>(DeviceIds[channelIndex]);
            // This takes the first AudioEndpoint entry, or −1 when there is none, which leaves
            // that box unchanged. Channel 0 is never touched by this loop.
            var firstDevice = Enumerable.Range(0, box.Items.Count).FirstOrDefault(i => box.Items[i] is AudioEndpoint, -1);
            if (firstDevice >= 0) box.SelectedIndex = firstDevice;
        }
        // Make sure MUTE is off first.
        var mute = F<CheckBox>("fifthMute");
        var muteOriginal = mute.Checked;
        mute.Checked = false;
        // This gives V6 time to recompute the SOLO keys' Enabled state after the device and MUTE
        // changes, before the synchronous read below.
        await Task.Delay(300);
        Check("V6 enables all five SOLO keys when every channel has a device", SoloIds.All(s => F<CheckBox>(s).Enabled), "");
        Check("page shows all five SOLO keys enabled", await UntilAsync(async () => await JsVal<bool>("[...document.querySelectorAll('button.solo')].every(b=>!b.disabled)")), "");

        // Page SOLO -> one at a time.
        foreach (var id in SoloIds)
        {
            await PageClick($"button[data-click={id}]");
            var ok = await Until(() => SoloIds.All(o => F<CheckBox>(o).Checked == (o == id)));
            Check($"page SOLO {id}: only {id} is on in V6", ok, string.Join(",", SoloIds.Where(o => F<CheckBox>(o).Checked)));
            // And the page mirrors it (every chip follows after the next V7 snapshot).
            var show = await UntilAsync(async () => (await JsVal<string[]>("[...document.querySelectorAll('button.solo.on')].map(b=>b.dataset.click)")).SequenceEqual([id]));
            Check($"page shows only {id} lit", show, "");
        }

        // Page SOLO again on the active channel turns it off (V6: none on).
        await PageClick("button[data-click=additionalSolo]");
        // This expects additionalSolo to be the key still lit after the loop, so clicking it again
        // clears every solo.
        Check("page SOLO again turns it off (none on)", await Until(() => SoloIds.All(o => !F<CheckBox>(o).Checked)), "");

        // V6 -> page: a solo selected on the V6 side shows on the page.
        F<CheckBox>("rearLeftSolo").Checked = true;
        Check("V6 -> page: rearLeftSolo on shown", await UntilAsync(async () => await DomHas("button[data-click=rearLeftSolo]", "on")), "");
        F<CheckBox>("rearLeftSolo").Checked = false;
        // The fifth SOLO is switched back on so the MUTE step can show MUTE turning it off.
        await PageClick("button[data-click=additionalSolo]");
        await Until(() => F<CheckBox>("additionalSolo").Checked);

        // MUTE via the page sets V6 fifthMute, V6 -> page likewise; fifth SOLO is
        // disabled and greyed while muted.
        await PageClick("#mute");
        Check("page MUTE -> V6 fifthMute on", await Until(() => mute.Checked), "");
        Check("V6: MUTE turns the fifth SOLO off and disables it", !F<CheckBox>("additionalSolo").Checked && !F<CheckBox>("additionalSolo").Enabled, "");
        Check("page: MUTE lit, fifth SOLO disabled and dark", await UntilAsync(async () => await DomHas("#mute", "on") && await DomDisabled("button[data-click=additionalSolo]") && !await DomHas("button[data-click=additionalSolo]", "on")), "");
        // A disabled control refuses input: a message arriving anyway is
        // rejected outright rather than reaching V6.
        var rej = bridge.MessagesRejected;
        // The message is posted directly, skipping the disabled button, so only the bridge can
        // refuse it.
        await Js("window.chrome.webview.postMessage({id:'additionalSolo',op:'click'})");
        await Task.Delay(250);
        Check("disabled fifth SOLO refused by the bridge", !F<CheckBox>("additionalSolo").Checked && bridge.MessagesRejected > rej, "");
        await PageClick("#mute");
        Check("page MUTE again -> V6 fifthMute off, fifth SOLO enabled", await Until(() => !mute.Checked && F<CheckBox>("additionalSolo").Enabled), "");
        mute.Checked = true;
        Check("V6 -> page: MUTE on shown", await UntilAsync(async () => await DomHas("#mute", "on")), "");
        mute.Checked = muteOriginal;

        // A device change that disables the current channel follows to the page.
        F<ComboBox>("rightBox").SelectedIndex = 0;
        Check("V6 disables Channel 03 SOLO with device NONE; page follows", await UntilAsync(async () => !F<CheckBox>("rearRightSolo").Enabled && await DomDisabled("button[data-click=rearRightSolo]")), "");
        // All five boxes are restored, including channel 0, which the fill loop skipped.
        for (var i = 0; i < 5; i++) F<ComboBox>(DeviceIds[i]).SelectedIndex = originals[i];
        await Task.Delay(200);
    }

    private async Task Mouse(string type, double x, double y, int buttons = 0, double deltaY = 0)
    {
        // Moves report "left" only while the button is held (buttons bitmask 1). Press and release
        // always name "left", and wheel events must say "none".
        var button = type == "mouseMoved" ? (buttons == 1 ? "left" : "none") : "left";
        var wheel = type == "mouseWheel" ? FormattableString.Invariant($",\"deltaX\":0,\"deltaY\":{deltaY}") : "";
        if (type == "mouseWheel") button = "none";
        await bridge.Web.CoreWebView2.CallDevToolsProtocolMethodAsync("Input.dispatchMouseEvent",
            FormattableString.Invariant($"{{\"type\":\"{type}\",\"x\":{x:0.##},\"y\":{y:0.##},\"button\":\"{button}\",\"buttons\":{buttons},\"clickCount\":{(type == "mouseMoved" || type == "mouseWheel" ? 0 : 1)}{wheel}}}"));
    }

    private async Task<double[]> Rect(string selector) =>
        (await JsVal<double[]>($"(()=>{{const r=document.querySelector({Q(selector)}).getBoundingClientRect();return [r.left,r.top,r.width,r.height]}})()"))!;

    private async Task Knobs()
    {
        Section("Knobs: Master, Left/Right, Fifth output (keyboard, wheel, real drag)");
        // (dom id, V6 control name, page readout check)
        foreach (var (dom, field, label) in new[] { ("master", "masterVolumeSlider", "Master volume"), ("lr", "balanceSlider", "Left/Right balance"), ("fifth", "fifthLevelSlider", "Fifth output level") })
        {
            var bar = F<TrackBar>(field);
            var original = bar.Value;
            // This uses integer division, so a −100..100 bar rests at 0 and a 0..100 bar at 50.
            var defaultValue = (bar.Minimum + bar.Maximum) / 2;
            // Rest: the centre of the range.
            bar.Value = defaultValue;
            var box = $".dialbox[data-for={dom}]";
            await UntilAsync(async () => await JsVal<string>($"document.querySelector({Q(box)}).getAttribute('aria-valuenow')") == bar.Value.ToString());
            var start = bar.Value;

            // Keyboard: three ArrowUps raise the value by 3 and update the page readout.
            await Js($"(()=>{{const b=document.querySelector({Q(box)});b.focus();for(let i=0;i<3;i++)b.dispatchEvent(new KeyboardEvent('keydown',{{key:'ArrowUp',bubbles:true}}))}})()");
            // This assumes one ArrowUp step equals one unit on the V6 bar.
            Check($"{label}: keyboard ▲x3 -> V6 {field} {start + 3}", await Until(() => bar.Value == start + 3), $"got {bar.Value}");

            // Wheel: mouse-wheel down on the knob lowers the value.
            var r = await Rect(box);
            var cx = r[0] + r[2] / 2; var cy = r[1] + r[3] / 2;
            await Mouse("mouseWheel", cx, cy, 0, 100); await Mouse("mouseWheel", cx, cy, 0, 100);
            // Each wheel notch lowers the value by one, so the net change is +3 −2, giving
            // start+1.
            Check($"{label}: wheel down x2 -> V6 {field} {start + 1}", await Until(() => bar.Value == start + 1), $"got {bar.Value}");

            // Real drag on the dial: press at 12 o'clock, sweep to 3 o'clock, release.
            await Js("__v7sent.length=0");
            // The 0.45 factor keeps the circular path just inside the dial box.
            var rad = r[2] * 0.45;
            await Mouse("mousePressed", cx, cy - rad, 1, 0);
            // Paused at the top, the press lands on the mid value.
            await Task.Delay(250);
            Check($"{label}: press at 12 o'clock -> V6 mid value", await Until(() => Math.Abs(bar.Value - defaultValue) <= 1), $"got {bar.Value}");
            var sw = Stopwatch.StartNew();
            for (var step = 1; step <= 24; step++)
            {
                // Angle 0 is the top of the dial. Screen y grows downward, so y uses cy − rad·cos,
                // and π/2 lands at the right-hand 3 o'clock point.
                var angle = (Math.PI / 2) * step / 24;  // 12 o'clock clockwise to 3 o'clock
                await Mouse("mouseMoved", cx + rad * Math.Sin(angle), cy - rad * Math.Cos(angle), 1, 0);
                await Task.Delay(16);
            }
            var dragSeconds = sw.Elapsed.TotalSeconds;
            await Mouse("mouseReleased", cx + rad, cy, 1, 0);
            // Expected value at 3 o'clock is the minimum plus 5/6 of the range. The press at 12
            // o'clock sits at the midpoint (1/2), and the quarter turn adds 1/3, so a 90° sweep
            // covers a third of the range. For a 0..100 bar this gives 83, accepted within ±1.
            var expected = (int)Math.Round(bar.Minimum + 5.0 / 6.0 * (bar.Maximum - bar.Minimum));
            var settled = await Until(() => Math.Abs(bar.Value - expected) <= 1);
            var page = await JsVal<string>($"document.querySelector({Q(box)}).getAttribute('aria-valuenow')") ?? "";
            Check($"{label}: drag to 3 o'clock -> V6 {field} ≈ {expected}, page and V6 agree after release",
                settled && page == bar.Value.ToString(), $"V6 {bar.Value}, page {page}");
            // Only messages whose id matches the V6 field are counted, so other traffic does not
            // count toward the rate.
            var sends = await JsVal<int>($"__v7sent.filter(s=>s.m.id==={Q(field)}).length");
            // The 0.2 s floor keeps a very short measured drag from inflating the rate. The 24
            // moves with 16 ms pauses take at least about 0.38 s. The 45/s limit leaves headroom
            // above the ≈30/s throttle.
            var rate = sends / Math.Max(0.2, dragSeconds);
            Check($"{label}: sends throttled during drag (≈30/s max)", rate <= 45, $"{sends} sends in {dragSeconds:0.00}s = {rate:0}/s");

            if (dom == "lr")
            {
                // Signed percentage rules: negative reads "L n%", zero "CENTRE", positive "R n%".
                bar.Value = 0;
                Check("V6 balance 0 shown as CENTRE", await UntilAsync(async () => await DomText("#lrV") == "CENTRE"), "");
                bar.Value = -40;
                Check("V6 balance -40 shown as 'L 40%'", await UntilAsync(async () => await DomText("#lrV") == "L 40%"), "");
                bar.Value = 25;
                Check("V6 balance 25 shown as 'R 25%'", await UntilAsync(async () => await DomText("#lrV") == "R 25%"), "");
                // And the page drives it back: 25 lefts -> 0 on the page.
                await Js($"(()=>{{const b=document.querySelector({Q(box)});b.focus();for(let i=0;i<25;i++)b.dispatchEvent(new KeyboardEvent('keydown',{{key:'ArrowLeft',bubbles:true}}))}})()");
                // The value was 25 before this step, so 25 ArrowLeft steps bring it back to
                // exactly 0.
                var v0 = await Until(() => bar.Value == 0) && await UntilAsync(async () => await DomText("#lrV") == "CENTRE");
                Check("page L/R knob back to 0 -> V6 0, page CENTRE", v0, "");
                Check("V6 balanceValue label agrees", F<Label>("balanceValue").Text == "CENTRE", "");
            }
            else
            {
                // V6-provided state also reaches the page.
                bar.Value = 23;
                Check($"V6 {field} 23 -> page knob and readout '23%'",
                    await UntilAsync(async () => await DomText($"#{dom}V") == "23%" && await JsVal<string>($"document.querySelector({Q(box)}).getAttribute('aria-valuenow')") == "23"), "");
            }
            bar.Value = original;
        }
    }

    private async Task Sliders()
    {
        Section("Sliders: Underseat level, Front/Rear balance (+ meters follow)");
        foreach (var (dom, field, label) in new[] { ("under", "verticalVolumeSlider", "Underseat level"), ("fr", "rearVolumeSlider", "Front/Rear balance") })
        {
            var bar = F<TrackBar>(field);
            var original = bar.Value;
            var r = await Rect($"#{dom}");
            var cy = r[1] + r[3] / 2;
            // The thumb travel is inset 14 px from each end. Fractions of x1−x0 stand for slider
            // percent.
            var x0 = r[0] + 14; var x1 = r[0] + r[2] - 14;
            // Drag the thumb toward 20% (the click also sets it there first).
            await Js("__v7sent.length=0");
            await Mouse("mousePressed", x0 + (x1 - x0) * 0.5, cy, 1, 0);
            for (var step = 0; step <= 12; step++)
            {
                // Step 12 reaches 0.5 − 0.3 = 0.2, the same point as the release.
                await Mouse("mouseMoved", x0 + (x1 - x0) * (0.5 - 0.3 * step / 12), cy, 1, 0);
                await Task.Delay(16);
            }
            await Mouse("mouseReleased", x0 + (x1 - x0) * 0.2, cy, 1, 0);
            // The check accepts ±2 around 20 to allow for pixel rounding on the track.
            var settled = await Until(() => Math.Abs(bar.Value - 20) <= 2);
            var page = await DomValue($"#{dom}");
            Check($"{label}: real drag to 20% -> V6 {field} ≈ 20, page agrees",
                settled && page == bar.Value.ToString(), $"V6 {bar.Value}, page {page}");

            // Keyboard-style set via the page (dispatched as a WebView message) -> V6.
            await Js($"(()=>{{const r=document.getElementById({Q(dom)});r.value=63;r.dispatchEvent(new Event('input',{{bubbles:true}}));r.dispatchEvent(new Event('change',{{bubbles:true}}))}})()");
            Check($"{label}: keyboard-style change to 63 -> V6", await Until(() => bar.Value == 63), "");
            // Forward direction: V6 behind the page's back.
            bar.Value = 81;
            Check($"V6 {field} 81 -> page slider and '81%'",
                await UntilAsync(async () => await DomValue($"#{dom}") == "81" && await DomText($"#{dom}V") == "81%"), "");
            bar.Value = original;
        }

        // The meter needles follow the sliders.
        F<TrackBar>("verticalVolumeSlider").Value = 100;
        F<TrackBar>("rearVolumeSlider").Value = 0;
        // The angles are read only once, so this wait has to cover the needle update.
        await Task.Delay(1500);
        // slice(7) drops the "rotate(" prefix so parseFloat reads the needle angle.
        var angles = await JsVal<double[]>("[...document.querySelectorAll('.meters .vu')].map(v=>parseFloat(v.querySelector('.vuNeedle').getAttribute('transform').slice(7)))");
        var labels = await JsVal<string[]>("[...document.querySelectorAll('.meters .vu')].map(v=>v.getAttribute('aria-label'))");
        // The meters are found by their aria-label prefix, not by position, so their order on the
        // page does not matter.
        var under = Array.FindIndex(labels!, n => n.StartsWith("UNDER")); var front = Array.FindIndex(labels!, n => n.StartsWith("FRONT"));
        Check("UNDERSEAT meter needle at top of scale for 100%, FRONT/REAR at bottom for 0%", under >= 0 && front >= 0 && angles![under] > 45 && angles[front] < -45, string.Join(",", angles ?? []));
        // Both back up.
        F<TrackBar>("verticalVolumeSlider").Value = 100;
        F<TrackBar>("rearVolumeSlider").Value = 100;
    }
}
