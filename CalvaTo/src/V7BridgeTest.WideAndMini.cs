/*
 * Checks that the web panel switches between its tall, widescreen and mini layouts as the real
 * form is resized, and that its controls still move the WinForms controls in each layout. It
 * resizes the form's client area at sizes scaled by the screen DPI, asks the page for its layout
 * and element geometry, drives page controls with synthetic keys, pointer events and mouse input,
 * and compares form bounds, TopMost, opacity, border style and a localStorage flag. The steps run
 * in a fixed order: the no-flicker checks depend on which layout the previous size produced, and
 * leaving mini is compared against the bounds captured just before entering it. The finally block
 * puts the mini flag, the master value, the minimum size and the client size back whatever
 * happened.
 */
using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;

namespace CalvaTo;

internal sealed partial class V7BridgeTest
{
    /// <summary>
    /// One long sequence: each section starts from the window state the previous one left, so
    /// moving a section changes what it actually tests.
    /// </summary>
    async Task WideAndMini()
    {
        Section("Widescreen layout and mini player");

        // The minimum size and the start size are kept so the finally block can restore them.
        Size minimum = form.MinimumSize;
        Size start   = form.ClientSize;
        // DPI scale factor used for every target size, e.g. 144 DPI gives 1.5, so a 1350-wide
        // target becomes 2025 pixels.
        double k     = form.DeviceDpi / 96.0;
        // Cleared so the small mini and test sizes are not clamped by the form's minimum.
        form.MinimumSize = Size.Empty;

        var master = F<TrackBar>("masterVolumeSlider");
        // Starting Master value, restored in the finally block.
        int m0     = master.Value;

        try
        {
            // AllIds is serialized into a JS array literal; each id must match exactly one
            // element, so a missing id and a duplicate id both fail.
            bool allIds = await JsVal<bool>($"({JsonSerializer.Serialize(AllIds)}).every(i=>document.querySelectorAll('#'+i).length===1)");
            Check("every control id is present exactly once", allIds);

            // Tall case: the check needs Layout("wide") to be false and the element geometry to
            // report no overlap or clipping.
            await SetClient((int)(1350 * k), (int)(1265 * k));
            var tall = await LayoutSound(PanelParts);
            Check("tall layout (1350 x 1265 window): tall layout kept, no overlaps, nothing clipped",
                  !await Layout("wide") && tall.Ok, tall.Msg);
            await Shot("v7-tall-1350x1265.png");

            // ---------- widescreen, picked WITHOUT JS from real ClientSizes ----------
            (int w, int h)[] shots = [(1920, 1080), (2560, 1080), (1600, 900)];
            foreach (var (w, h) in shots)
            {
                // The client height is the nominal screen height minus 48, e.g. at k = 1.25,
                // 1920x1080 asks for 2400x1290 pixels.
                await SetClient((int)(w * k), (int)((h - 48) * k));   // the CSS viewport is h-48 tall
                var wide = await LayoutSound(PanelParts);
                // The a entry of #win's computed transform is its horizontal scale; requiring more
                // than 0.3 rejects a panel that scaled down to almost nothing.
                double scale = await JsVal<double>("new DOMMatrix(getComputedStyle(document.getElementById('win')).transform).a");
                Check($"{w} x {h - 48} window: widescreen layout, no overlaps, nothing clipped, scale {scale:0.00}",
                      await Layout("wide") && wide.Ok && scale > 0.3, wide.Msg);
                await Shot($"v7-wide-{w}x{h - 48}.png");
            }

            // The layout must NOT flicker mid-resize:
            // after a wide window it keeps the widescreen layout, after a tall one it keeps the tall layout.
            await SetClient((int)(1650 * k), (int)(1000 * k));      // aspect 1.65, last time was wide
            // The next three sizes test hysteresis: 1650/1000 = 1.65 stays wide after a wide
            // window, 1450/1000 = 1.45 goes tall, then 1.65 again must stay tall.
            Check("aspect 1.65 after a wide window: stays widescreen (no flicker while resizing)",
                  await Layout("wide"));
            await SetClient((int)(1450 * k), (int)(1000 * k));      // cross the whole band going tall
            Check("aspect 1.45: back to the tall layout", !await Layout("wide"));
            await SetClient((int)(1650 * k), (int)(1000 * k));      // aspect 1.65, last time was tall
            Check("aspect 1.65 after a tall window: stays tall", !await Layout("wide"));

            // ---------- widescreen controls are the same products on the same V6 ----------
            await SetClient((int)(1920 * k), (int)(1032 * k));   // back to the big wide window
            // Set from the WinForms side first; the 300 ms pause lets the page take the value up
            // before keys are sent.
            master.Value = 40;
            await Task.Delay(300);

            await Js("(()=>{const b=document.querySelector('.dialbox[data-for=master]');b.focus();"
                   + "for(let i=0;i<3;i++)b.dispatchEvent(new KeyboardEvent('keydown',{key:'ArrowUp',bubbles:true}))})()");
            // Three ArrowUp presses are expected to move 40 to exactly 43, one step per key.
            Check("widescreen: Master knob still drives V6",
                  await Until(() => master.Value == 43), $"V6 {master.Value}");

            // Underseat really moves: a REAL pointer-down -> moves -> up on its enlarged slider column.
            var under = F<TrackBar>("verticalVolumeSlider");
            // Saved and restored after the drag so the Underseat value does not leak into later
            // checks.
            int u0 = under.Value;
            // Starting high at 90 makes the drag toward the left end show up as a clear drop.
            under.Value = 90;
            await Task.Delay(300);
            var ur = await Rect("#under");
            // The drag runs along the vertical middle of the #under rectangle (x, y, width,
            // height).
            double uy = ur[1] + ur[3] / 2;
            // Press at 90 % of the width, eight moves of 8 % each, release at 26 %; the check only
            // asks for a value below 40.
            await Mouse("mousePressed",  ur[0] + ur[2] * 0.90, uy, 1);
            for (int i = 1; i <= 8; i++) { await Mouse("mouseMoved", ur[0] + ur[2] * (0.90 - 0.08 * i), uy, 1); await Task.Delay(16); }
            await Mouse("mouseReleased", ur[0] + ur[2] * 0.26, uy, 1);
            Check("widescreen: Underseat slider (enlarged column) still drives V6 by real drag",
                  await Until(() => under.Value < 40), $"V6 {under.Value}");
            under.Value = u0;

            // ---------- mini: a second always-on-top mode, remembered ----------
            var            before    = form.Bounds;
            // Bounds and TopMost from before mini; leaving mini must restore both exactly.
            bool           topBefore = form.TopMost;
            await PageClick("#miniBtn");
            // Waits for the bridge and the form first, and only then polls the page for the mini
            // layout.
            bool entered = await Until(() => bridge.MiniOn && form.TopMost);
            if (entered) entered = await UntilAsync(() => Layout("mini"));
            await Task.Delay(700);
            Check("mini player: window shrinks to the mini width and stays on top",
                  entered && form.ClientSize.Width == V7Bridge.MiniClientSize(k).Width && form.TopMost,
                  $"{form.ClientSize.Width}x{form.ClientSize.Height}");

            // Largest gap between the #win box and any viewport edge, in CSS pixels; it must not
            // exceed 4.5.
            double widest = await JsVal<double>(
                "(()=>{const r=document.querySelector('#win').getBoundingClientRect();return Math.max(r.left,innerWidth-r.right,r.top,innerHeight-r.bottom)})()");
            Check("mini player: the panel fills its window (no black border wider than 4 px)",
                  widest <= 4.5, $"widest margin {widest:0.0} CSS px");
            Check("mini player: no activation (WS_EX_NOACTIVATE)", bridge.NoActivate);

            // The page must have stored "1" for the mini flag.
            string rem = await JsVal<string>("localStorage.getItem('fw7.mini')");
            Check("mini player remembered in page local storage only", rem == "1");

            var mini = await LayoutSound(".head",".dials",".grp:has(#under)",".grp:has(#fr)",".wsgrp",".foot");
            // Each listed element must be hidden or have zero width in the mini layout.
            bool miniNice = await JsVal<bool>(
                "['.rows','.etchmark','.advgrp','.meterrow','.leftcol'].every(s=>{const e=document.querySelector(s);"
              + "return getComputedStyle(e).display==='none'||e.getBoundingClientRect().width===0})");
            Check("mini player shows only the knobs, MUTE, the two sliders, Wired stereo and the status lamp; no overlaps, nothing clipped",
                  mini.Ok && miniNice, mini.Msg);
            await Shot("v7-mini.png");

            master.Value = 50;
            await Task.Delay(300);
            // Copy of the op counters plus the message count; the one-second idle window after it
            // only feeds the failure message below.
            var oc0 = new Dictionary<string, int>(bridge.OpCounts);
            long mh0 = bridge.MessagesHandled;
            await Task.Delay(1000);
            long mh1 = bridge.MessagesHandled;
            // Lists each op whose counter changed while idle as name+delta, e.g. "x+3"; ops
            // missing from the copy count from zero.
            string idleOps = string.Join(",", bridge.OpCounts.Where(kv => kv.Value != oc0.GetValueOrDefault(kv.Key))
                                                .Select(kv => kv.Key + "+" + (kv.Value - oc0.GetValueOrDefault(kv.Key))));
            string dbgCo = $"idle msgs/s={mh1 - mh0} [{idleOps}] size={form.ClientSize.Width}x{form.ClientSize.Height} coalesceOn={bridge.CoalesceRunningForTest}";
            // A forced push now (a value that differs from the page):
            bridge.Push(true);
            await Task.Delay(250);
            // Records the page's master value after the forced push, for the failure message only.
            dbgCo += " afterForcedPush=" + await Js("document.getElementById('master').value");
            // Collects the page's master value, hold/wait state and snapshot value, then
            // re-renders inside a page try/catch so a render error is reported as text instead of
            // failing the call.
            string pageMasterBefore = await Js("(()=>{let r=document.getElementById('master').value+'/held='+held('masterVolumeSlider')+'/wait='+waiting('masterVolumeSlider')+'/snap='+(snap&&snap.controls.masterVolumeSlider.value);try{render(snap);r+='/render ok '+document.getElementById('master').value}catch(e){r+='/render ERR '+e.message+' '+(e.stack||'').split(String.fromCharCode(10))[1]}return r})()");

            await Js("(()=>{const b=document.querySelector('.dialbox[data-for=master]');b.focus();"
                   + "for(let i=0;i<2;i++)b.dispatchEvent(new KeyboardEvent('keydown',{key:'ArrowDown',bubbles:true}))})()");
            // Two ArrowDown presses from 50 must land on exactly 48.
            Check("mini player: Master knob drives V6",
                  await Until(() => master.Value == 48), $"V6 {master.Value}; page before keys {pageMasterBefore}; {dbgCo}");

            // Clicked twice, so the check proves both directions and leaves MUTE off.
            await PageClick("#mute");
            bool muted = await Until(() => F<CheckBox>("fifthMute").Checked);
            await PageClick("#mute");
            Check("mini player: MUTE drives V6",
                  muted && await Until(() => !F<CheckBox>("fifthMute").Checked));

            // ---------- mini: frameless, 4:3 by default, userdrag, resize to playback aspect ----------
            Check("8.1 mini: frameless (no Windows title bar or border)",
                  form.FormBorderStyle == FormBorderStyle.None);

            // Mini opens 4:3 no matter what it was last dragged to.
            bool opened16x9 = await Layout("m16");
            // Aspect below 1.48 counts as 4:3: 4:3 is 1.333 and passes, 16:9 is 1.778 and fails.
            bool first = !opened16x9 && form.ClientSize.Width / (double)form.ClientSize.Height < 1.48;
            Check("8.1 mini: opens 4:3 by default", first, $"{form.ClientSize.Width}x{form.ClientSize.Height}");

            // Corner grip dragged far right -> the mini takes YouTube's aspect (16:9), the panel refits,
            // and every control is laid out the wide way.
            var s43 = form.ClientSize;
            bridge.ResizeBy(0, 0, true);                       // take the grip at its start point
            // E.g. from a 400x300 client the grip moves +200 across and -75 down; the result must
            // land within 0.03 of 16/9.
            bridge.ResizeBy((int)(s43.Width * 0.5), -(int)(s43.Height * 0.25), false);   // drag it right and up
            bool wideOn = await UntilAsync(() => Layout("m16"));
            await Task.Delay(700);
            double asp16 = form.ClientSize.Width / (double)form.ClientSize.Height;
            Check("8.1 mini: corner grip dragged wide -> 16:9 layout in a 16:9 window",
                  wideOn && Math.Abs(asp16 - 16.0 / 9.0) < 0.03, $"{form.ClientSize.Width}x{form.ClientSize.Height} ({asp16:0.000})");

            var wMini = await LayoutSound(".head", ".dc.lg", ".grp:has(#under)", ".grp:has(#fr)", ".wsgrp", ".foot");
            Check("8.1 mini 16:9: Master, Wired stereo (bottom left), both sliders with meters, header and footer: no overlaps, nothing clipped",
                  wMini.Ok, wMini.Msg);
            await Shot("v81-mini-16x9.png");

            // On the 16:9 bar the folded drawer must shorten the WINDOW.  The button still toggles.
            await PageClick("#fwdraw");
            // Folded means the height is under a sixth of the width, e.g. under 106 for a 640-wide
            // window.
            bool fold16 = await Until(() => form.ClientSize.Height < form.ClientSize.Width / 6);
            await Task.Delay(400);
            var bar = await LayoutSound(".minibtn", "#fwdraw", "#fwop", ".hmaster", ".word");
            Check("8.1 mini 16:9: drawer folds to the strip; strip controls all inside it",
                  fold16 && bar.Ok, $"{form.ClientSize.Width}x{form.ClientSize.Height}; {bar.Msg}");
            await PageClick("#fwdraw");
            // Unfolding must restore a 16:9 window (within 0.03) and the page must be in its m16
            // layout again.
            bool unfold16 = await Until(() => Math.Abs(form.ClientSize.Width / (double)form.ClientSize.Height - 16.0 / 9.0) < 0.03);
            if (unfold16) unfold16 = await Layout("m16");
            Check("8.1 mini 16:9: drawer opens back to 16:9",
                  unfold16, $"{form.ClientSize.Width}x{form.ClientSize.Height}");

            // Now drag it back towards square -> it returns to 4:3.
            var s16 = form.ClientSize;
            bridge.ResizeBy(0, 0, true);
            // E.g. from 640x360 the grip moves -192 across and +324 down, which pushes the aspect
            // below 1.48.
            bridge.ResizeBy(-(int)(s16.Width * 0.30), (int)(s16.Height * 0.90), false);
            bool tallOn = await UntilAsync(async () => !await Layout("m16"));
            await Task.Delay(700);
            double asp43 = form.ClientSize.Width / (double)form.ClientSize.Height;
            Check("8.1 mini: dragged back towards square -> 4:3 layout again",
                  tallOn && asp43 < 1.48, $"{form.ClientSize.Width}x{form.ClientSize.Height} ({asp43:0.000})");
            await Shot("v81-mini-4x3.png");

            // Opacity: accepted, and the window still never takes focus.
            await Js("(()=>{const s=document.getElementById('fwop');s.value=40;s.dispatchEvent(new Event('input'))})()");
            Check("8.1 mini: opacity slider sets the window's opacity (40 %)",
                  await Until(() => Math.Abs(form.Opacity - 0.40) < 0.01), $"{form.Opacity:0.00}");
            Check("8.1 mini: after an opacity change it still never takes focus (WS_EX_NOACTIVATE bit set)",
                  bridge.NoActivateBitForTest);

            // Top strip: the drawer folds the WINDOW up to just the strip, top edge unmoved.
            int topY = form.Top;
            await PageClick("#fwdraw");
            bool folded = await Until(() => form.ClientSize.Height < form.ClientSize.Width / 6);
            await Task.Delay(400);
            Check("8.1 mini: drawer folds the window up to the top strip (top edge stays put)",
                  folded && form.Top == topY,
                  $"{form.ClientSize.Width}x{form.ClientSize.Height}, top {form.Top} vs {topY}");
            // ?? "" keeps a null script result from throwing in the Contains checks below.
            string strip = await JsVal<string>("document.querySelector('.hmaster').innerText") ?? "";
            // The strip is TEXT, not canvas: it must carry Master's live level beside the VOL legend.
            var sLay = await LayoutSound(".minibtn", "#fwdraw", "#fwop", ".hmaster", ".word");
            Check("8.1 mini 4:3: folded strip controls all inside it (nothing clipped)",
                  sLay.Ok, sLay.Msg);
            Check("8.1 mini: folded strip shows VOL beside Master's level",
                  strip.Contains("VOL") && strip.Contains(master.Value + "%"), strip.Replace("\n", " "));
            await Shot("v81-mini-drawer.png");
            await PageClick("#fwdraw");                              // and opens again
            // Open again once the height is more than half the width.
            bool unfolded = await Until(() => form.ClientSize.Height > form.ClientSize.Width / 2);
            Check("8.1 mini: drawer opens again",
                  unfolded, $"{form.ClientSize.Width}x{form.ClientSize.Height}");
            // Opacity goes back to 100 so the exit check can expect a fully opaque window.
            await Js("(()=>{const s=document.getElementById('fwop');s.value=100;s.dispatchEvent(new Event('input'))})()");
            await Until(() => form.Opacity > 0.99);

            int miniW = V7Bridge.MiniClientSize(k).Width;
            // Mini width with the earlier 4:3 ratio, e.g. mini width 480 with a 400x300 reference
            // gives 480x360.
            form.ClientSize = new Size(miniW, (int)Math.Round((double)(miniW * s43.Height) / s43.Width));
            await Task.Delay(500);
            // Reloading shows whether the page restores mini from the stored flag; the poll allows
            // 6000 ms.
            await Js("location.reload()");
            await Task.Delay(1200);
            Check("after a page reload the mini player comes back by itself",
                  await UntilAsync(() => Layout("mini"), 6000) && bridge.MiniOn);

            await PageClick("#miniBtn");
            // Leaving mini needs the bridge flag off, exactly the earlier bounds and the earlier
            // TopMost; the stored flag must then read "0".
            bool exited = await Until(() => !bridge.MiniOn)
                       && form.Bounds == before && form.TopMost == topBefore;
            if (exited) exited = !await Layout("mini");
            Check("full screen again: size, position and always-on-top restored",
                  exited && await JsVal<string>("localStorage.getItem('fw7.mini')") == "0", $"{form.Bounds} vs {before}");
            Check("8.1 full window: frame back and fully opaque",
                  form.FormBorderStyle != FormBorderStyle.None && form.Opacity > 0.99, $"{form.FormBorderStyle}, {form.Opacity:0.00}");

            // ---------- dial magnet: only 12 o'clock catches, with a grab range ----------
            // Pointer at 12 o'clock -> landing snaps to 50; sweeping past lets go; grabbing on the pointer
            // is fine adjust.
            string mag = await JsVal<string>(
                "(()=>{const b=document.querySelector('.dialbox[data-for=master]'),r=document.getElementById('master'),out=[];"
              + "function at(d){const q=b.getBoundingClientRect(),cx=q.left+q.width/2,cy=q.top+q.height/2,a=d*Math.PI/180;"
              + "return {clientX:cx+q.width*.45*Math.sin(a),clientY:cy-q.height*.45*Math.cos(a),pointerId:1,pointerType:'mouse',isPrimary:true,buttons:1,bubbles:true}}"
              + "function drag(f,t){b.dispatchEvent(new PointerEvent('pointerdown',at(f)));const v=[];for(const x of t){dispatchEvent(new PointerEvent('pointermove',at(x)));v.push(Math.round(+r.value))}"
              + "dispatchEvent(new PointerEvent('pointerup',at(t[t.length-1])));return v.join('/')}"
              + "out.push(drag(90,[25,10,-25]));out.push(drag(0,[8]));out.push(drag(-90,[-35]));return out.join(' ; ')})()") ?? "";
            await Task.Delay(500);
            // The three drags come back joined by " ; ", and each drag's readings are joined by
            // "/".
            var m = mag.Split(" ; ");
            Check("8.1 dial magnet: catches at 12 o'clock between 11 and 1, holds, lets go past it; grab at 12 = fine adjust",
                  m.Length == 3 && m[0] == "50/50/50"
               && int.TryParse(m[1], out int arrived) && arrived > 50 && arrived < 56
               && int.TryParse(m[2], out int released) && released < 45, mag);

            int rej = bridge.MessagesRejected;
            // 'yes' is not a boolean, so the rejected count must rise by exactly one and mini must
            // stay off.
            await Js("window.chrome.webview.postMessage({op:'mini',value:'yes'})");
            await Task.Delay(250);
            Check("a mini message without true/false is refused",
                  bridge.MessagesRejected == rej + 1 && !bridge.MiniOn);
        }
        finally
        {
            // Restores mini off, the stored flag, Master, the minimum size and the client size
            // even after a failed check.
            if (bridge.MiniOn) bridge.SetMini(false);
            // A script failure here is swallowed so the remaining restores still run.
            try { await Js("localStorage.setItem('fw7.mini','0')"); } catch { }
            master.Value          = m0;
            form.MinimumSize      = minimum;
            form.ClientSize       = start;
            await Task.Delay(400);
        }
    }
}
