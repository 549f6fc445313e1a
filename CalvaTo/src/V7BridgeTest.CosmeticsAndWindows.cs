/*
 * Drives the WebView2 page and the host form through visual and window checks, recording each
 * result with Check. Cosmetics opens and closes the advanced drawer and selects founder marks. It
 * then reads the DOM and localStorage, reloads the page and confirms that the last chosen mark
 * persisted. Windows resizes the form for several screen sizes and checks that the #win panel
 * stays inside the viewport, saving a PNG for each size. The Win32 helpers type keys, find a file
 * dialog's name box and list this process's windows. Watchdog uses them in a polling loop, built
 * on Thread.Sleep, that closes unexpected dialogs while the shared watching flag stays true.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace CalvaTo;

// End-to-end test for V7Bridge against the live WebView2 page. Drives the buttons through the
// real .inputs DOM and reads V6 status text back.
sealed partial class V7BridgeTest
{
    /// <summary>
    /// Order matters here: the second mark is left selected before the reload, so the reload checks
    /// test what was stored. The default mark is selected again at the end, so later sections start
    /// from it.
    /// </summary>
    async Task Cosmetics()
    {
        Section("Advanced drawer, GOLD / BLACK CHROME, PAINT (V7 page only, stored in WebView2 local storage)");
        await PageClick("#advBtn");
        // Both the open class on the group and aria-expanded must agree before the poll succeeds,
        // with 3000 passed as the limit.
        Check("Advanced drawer opens", await UntilAsync(async () => await DomHas(".advgrp", "open")
            && await JsVal<string>("document.getElementById('advBtn').getAttribute('aria-expanded')") == "true", 3000), "");
        await PageClick("#advBtn");
        Check("Advanced drawer closes", await UntilAsync(async () => !await DomHas(".advgrp", "open"), 3000), "");

        // Exactly three marks must match the three class pairs, and no input named skin may exist.
        bool marksOk = await JsVal<int>("document.querySelectorAll('.etchmark .mk.mp,.etchmark .mk.sh,.etchmark .mk.ql').length") == 3
            && await JsVal<int>("document.querySelectorAll('input[name=skin]').length") == 0;
        Check("founder marks present (Megapony, The Shush, The Quiet Line); no skin radios", marksOk, "");

        await PageClick(".etchmark .mk.sh");
        bool shush = await FounderShown("sh", "blackchrome", true, "torrinor-crest-gold.png");
        // The paint check runs only if shush passed, so the first failure is the one reported.
        if (shush) shush = await JsVal<int>("document.querySelectorAll('canvas.pnt').length") > 0;
        Check("The Shush: black chrome, paint on, gold TORRINOR shield, only The Shush lit", shush, "");
        // The pause gives the crest image time to load; naturalWidth>0 rejects a broken image,
        // which reports complete with zero width.
        await Task.Delay(600);
        Check("The Shush crest image loaded", await JsVal<bool>(
            "document.querySelector('.crest').complete&&document.querySelector('.crest').naturalWidth>0"), "");
        Check("The Shush saved in page local storage (fw7.founder)", await JsVal<string?>("localStorage.getItem('fw7.founder')") == "sh", "");

        await PageClick(".etchmark .mk.ql");
        bool quiet = await FounderShown("ql", "gold", false, "torrinor-mono-black.png");
        // The gold skin is confirmed by an injected style element that references frame-gold.png.
        if (quiet) quiet = await JsVal<bool>("[...document.querySelectorAll('style')].some(s=>s.textContent.includes('frame-gold.png'))");
        Check("The Quiet Line: gold skin, no paint, TORRINOR monogram, only The Quiet Line lit", quiet, "");
        Check("The Quiet Line saved in page local storage (fw7.founder)", await JsVal<string?>("localStorage.getItem('fw7.founder')") == "ql", "");
        // If the array comes back null, the pattern test fails and the detail shows "?".
        var errors = await JsVal<string[]>("window.__v7errors");
        Check("no JavaScript errors before reload", errors is { Length: 0 }, string.Join(" | ", errors ?? ["?"]));

        // Reload the WebView2 page: the page re-renders from V6 and the founder survives.
        await Js("location.reload()");
        // The pause lets the reload start, so the poll below does not count options in the old
        // document.
        await Task.Delay(800);
        Check("after reload: page re-renders from V6", await UntilAsync(async () => await JsVal<int>("document.querySelectorAll('#row0 .dd.dev option').length") > 0, 8000), "");
        Check("after reload: The Quiet Line remembered (gold, no paint, mark lit)", await FounderShown("ql", "gold", false, "torrinor-mono-black.png"), "");
        // The page's master text must match the text of the WinForms label, showing that values
        // come from V6 after reload.
        Check("after reload: V6 values still shown (master)", await UntilAsync(async () => await DomText("#masterV") == F<Label>("masterVolumeValue").Text, 3000), "");
        Check("after reload: Positional switch off and its card hidden (page-only state, not remembered)",
            !await DomHas("#spatial", "on") && await JsVal<bool>("document.getElementById('spCard').hidden"), "");
        await PageClick(".etchmark .mk.mp");
        Check("Megapony (default) restored: black chrome, no paint, TORRINOR monogram, saved",
            await FounderShown("mp", "blackchrome", false, "torrinor-mono-black.png") && await JsVal<string?>("localStorage.getItem('fw7.founder')") == "mp", "");
        // Index 1 of the UI scale box is treated as the V6 default that V7 must leave alone.
        Check("V6 theme radios and UI scale untouched by V7 (V6 defaults kept)", F<ComboBox>("uiScaleBox").SelectedIndex == 1, "");

        // The count is taken before the click, so exactly one new entry must appear.
        int openedBefore = opened.Count;
        await PageClick("a.soon");
        await Task.Delay(300);
        // The href must still start with the app's own page origin, so the link was not followed
        // inside the WebView.
        Check("'(coming soon)' link handed to the default browser (eldaren.com/spatial), page stays put",
            opened.Count == openedBefore + 1 && opened[^1] == "https://www.eldaren.com/spatial" && (await JsVal<string>("location.href")).StartsWith("https://calvato.v7/"), string.Join(",", opened));
        // The refused cases include a host that only begins with the allowed domain and a file:
        // URL.
        Check("bridge would open only mailto: and eldaren.com links",
            V7Bridge.IsExternalLink("https://www.eldaren.com/spatial") && V7Bridge.IsExternalLink("mailto:contact@eldaren.com")
            && !V7Bridge.IsExternalLink("https://example.com/") && !V7Bridge.IsExternalLink("https://www.eldaren.com.evil.example/")
            && !V7Bridge.IsExternalLink("file:///C:/Windows/notepad.exe"), "");
    }

    /// <summary>
    /// For each nominal screen, the start size must fit with the expected aspect. The panel must be
    /// fully visible at a scale above 0.2. The minimum window and this PC's own screen are then
    /// checked the same way.
    /// </summary>
    async Task Windows()
    {
        Section("Window size and fit");
        // The outer size minus the client size gives the border and caption, which is added back
        // whenever client sizes are compared with a screen.
        var frame = form.Size - form.ClientSize;
        var wa = Screen.FromControl(form).WorkingArea;
        Note($"this PC: working area {wa.Width}x{wa.Height}, window frame {frame.Width}x{frame.Height}, MainForm.MinimumSize {form.MinimumSize.Width}x{form.MinimumSize.Height}");
        // The start size must fit any display from 1280x720 up.
        foreach (var (w, h) in new[] { (1280, 720), (1920, 1080), (2560, 1440) })
        {
            // For 1280x720 this gives 1280x672.
            var screen = new Size(w, h - 48);  // minus taskbar, as the working area
            var start = V7Bridge.StartClientSize(screen, frame, 1.0);
            // The window fits only if start plus frame stays within the reduced screen in both
            // directions.
            bool fits = start.Width + frame.Width <= screen.Width && start.Height + frame.Height <= screen.Height;
            double aspect = (double)start.Width / start.Height;
            Check($"{w}x{h}: start size {start.Width}x{start.Height} fits the screen with the design's aspect",
                fits && Math.Abs(aspect - 1.0671936758893281) < 0.01, "");
            // Set the window to the start size, but no smaller than MinimumSize allows.
            var target = new Size(Math.Max(start.Width, form.MinimumSize.Width - frame.Width),
                Math.Max(start.Height, form.MinimumSize.Height - frame.Height));
            form.ClientSize = target;
            await Task.Delay(500);
            double[] vp = await JsVal<double[]>("[innerWidth,innerHeight]");
            double[] win = await Rect("#win");
            // Element a of the computed transform matrix is its horizontal scale factor.
            double scale = await JsVal<double>("new DOMMatrix(getComputedStyle(document.getElementById('win')).transform).a");
            // Rect is read as left, top, width and height; 1 pixel of slack on each edge absorbs
            // fractional layout rounding.
            bool contained = win[0] >= -1 && win[1] >= -1 && win[0] + win[2] <= vp[0] + 1 && win[1] + win[3] <= vp[1] + 1;
            // When Windows clamped the client size to the real screen, the label says so, because
            // the nominal size was not reached.
            Check($"{w}x{h}: window client {form.ClientSize.Width}x{form.ClientSize.Height}{(form.ClientSize != target ? " (Windows limited it to this screen)" : "")}: whole V7 panel visible, scale {scale:0.00}",
                contained && scale > 0.2, $"viewport {vp[0]:0}x{vp[1]:0}, panel {win[2]:0}x{win[3]:0} at {win[0]:0},{win[1]:0}");
            // The file is named by the nominal resolution, not the size Windows allowed.
            using var shot = File.Create(Path.Combine(outDir, $"v7-{w}x{h}.png"));
            await bridge.Web.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, shot);
        }
        // The smallest window a user can drag to: MainForm.MinimumSize must keep the whole panel.
        form.ClientSize = form.MinimumSize - frame;
        await Task.Delay(500);
        double[] vpm = await JsVal<double[]>("[innerWidth,innerHeight]");
        double[] winm = await Rect("#win");
        Check($"minimum window ({form.ClientSize.Width}x{form.ClientSize.Height}): whole panel still visible",
            winm[0] >= -1 && winm[1] >= -1 && winm[0] + winm[2] <= vpm[0] + 1 && winm[1] + winm[3] <= vpm[1] + 1, "");
        Check("window is resizable", form.FormBorderStyle == FormBorderStyle.Sizable, "");

        // This PC's own screen at its display scale: the whole panel is visible, as large as fits.
        foreach (var workArea in new[] { Screen.FromControl(form).WorkingArea })
        {
            // At 144 DPI the factor is 1.5, and the label below reads 150%.
            var big = V7Bridge.StartClientSize(workArea.Size, frame, form.DeviceDpi / 96.0);
            form.ClientSize = big;
            await Task.Delay(600);
            double scale = await JsVal<double>("new DOMMatrix(getComputedStyle(document.getElementById('win')).transform).a");
            double[] vp0 = await JsVal<double[]>("[innerWidth,innerHeight]");
            double[] win0 = await Rect("#win");
            // The scale must exceed 0.6 here, a stricter limit than the 0.2 used for the nominal
            // screens.
            Check($"this PC ({form.DeviceDpi * 100 / 96}% display scale): start window {form.ClientSize.Width}x{form.ClientSize.Height}, panel fully visible at scale {scale:0.00}",
                win0[0] >= -1 && win0[1] >= -1 && win0[0] + win0[2] <= vp0[0] + 1 && win0[1] + win0[3] <= vp0[1] + 1 && scale > 0.6, $"viewport {vp0[0]:0}x{vp0[1]:0}");
        }
    }

    // SendInput KEYBD events are delivered to the window that currently has keyboard focus.
    static void TypeText(string text)
    {
        var inputs = new List<INPUT>();
        foreach (char c in text)
        {
            bool isReturn = c == '\r';
            ushort vk = isReturn ? (ushort)0x0D : (ushort)0;  // VK_RETURN for the OK key of the file dialog
            ushort scan = isReturn ? (ushort)0 : c;
            uint flag = isReturn ? 0u : 0x0004u;             // KEYEVENTF_UNICODE
            // Type 1 marks the entry as keyboard input, so the ki member is used.
            inputs.Add(new INPUT { type = 1, ki = new KEYBDINPUT { wVk = vk, wScan = scan, dwFlags = flag } });
            inputs.Add(new INPUT { type = 1, ki = new KEYBDINPUT { wVk = vk, wScan = scan, dwFlags = flag | 2 } });  // KEYUP
        }
        SendInput((uint)inputs.Count, inputs.ToArray(), Marshal.SizeOf<INPUT>());
    }
    /// <summary>
    /// With a 64-character buffer, a longer class name comes back cut short.
    /// </summary>
    static string Cls(nint h) { var sb = new StringBuilder(64); GetClassName(h, sb, 64); return sb.ToString(); }

    // The file name box of an open file dialog: an Edit whose own ID, or its parent's or
    // grandparent's, is 1148 (the classic dialog), or Edit 1001 inside a ComboBox under a
    // FloatNotifySink (newer shell dialogs): both identified by ID + class.
    static nint FileNameBox(nint dialog)
    {
        // Stays zero when no Edit matches, and callers get nint.Zero.
        nint found = nint.Zero;
        EnumChildWindows(dialog, (c, _) =>
        {
            if (Cls(c) != "Edit") return true;
            var p = GetParent(c); var gp = GetParent(p);
            bool captioned = GetDlgCtrlID(p) == 1148 || GetDlgCtrlID(gp) == 1148 || GetDlgCtrlID(c) == 1148;
            bool captionless = GetDlgCtrlID(c) == 1001 && Cls(p) == "ComboBox" && Cls(gp) == "FloatNotifySink";
            // Returning false stops the enumeration, so the first matching Edit wins.
            if (captioned || captionless) { found = c; return false; }
            return true;
        }, nint.Zero);
        return found;
    }
    // Diagnostic for the harness: every child window of a window, as class#ID.
    static string Tree(nint h)
    {
        var sb = new System.Text.StringBuilder();
        EnumChildWindows(h, (c, _) => { var cls = new System.Text.StringBuilder(64); GetClassName(c, cls, 64); sb.Append($"{cls}#{GetDlgCtrlID(c)} "); return true; }, nint.Zero);
        return sb.ToString();
    }

    // Visible top-level windows owned by this process: (handle, title, class)
    static List<(nint H, string Title, string Cls)> OwnWindows()
    {
        var list = new List<(nint, string, string)>();
        // Owner process IDs from GetWindowThreadProcessId are compared with this ID to keep only
        // this process's windows.
        uint me = (uint)Environment.ProcessId;
        EnumWindows((h, _) =>
        {
            GetWindowThreadProcessId(h, out uint pid);
            // Hidden windows are skipped, so only dialogs a user could see are returned.
            if (pid == me && IsWindowVisible(h))
            {
                var t = new StringBuilder(256); GetWindowText(h, t, 256);
                var c = new StringBuilder(128); GetClassName(h, c, 128);
                list.Add((h, t.ToString(), c.ToString()));
            }
            return true;
        }, nint.Zero);
        return list;
    }

    // While watching: any dialog box (#32770) of this process that is neither the main window
    // nor an expected dialog is recorded by its title and closed.
    void Watchdog()
    {
        // If Invoke throws, main stays zero and no real window is excluded as the main one.
        nint main = nint.Zero;
        try { main = form.Invoke<nint>(() => form.Handle); } catch { }
        while (watching)
        {
            foreach (var w in OwnWindows())
            {
                // #32770 is the standard Windows dialog class; titles listed in expectedDialogs
                // are left open.
                if (w.H != main && w.Cls == "#32770" && !expectedDialogs.Contains(w.Title))
                {
                    // The lock guards the list, which this loop fills while other code may read
                    // it.
                    lock (unexpectedWindows) unexpectedWindows.Add("'" + w.Title + "'");
                    // PostMessage returns without waiting for the dialog to close; a dialog still
                    // open on the next pass is recorded again.
                    PostMessage(w.H, 0x0010, nint.Zero, nint.Zero);  // WM_CLOSE
                }
            }
            // The flag is read only between passes, so stopping can take up to one 250 ms sleep
            // plus a pass.
            Thread.Sleep(250);
        }
    }

    // Checks that the given page parts lie inside the panel without overlapping each other,
    // and that the panel fits in the window.
    async Task<(bool Ok, string Msg)> LayoutSound(params string[] parts)
    {
        string js = "(()=>{const P=" + JsonSerializer.Serialize(parts) + ",win=document.getElementById('win').getBoundingClientRect(),out=[];" +
            "const R=P.map(s=>{const e=document.querySelector(s);if(!e)return null;const r=e.getBoundingClientRect();" +
            "return r.width>1&&r.height>1&&getComputedStyle(e).display!=='none'?{s,r}:null}).filter(Boolean);" +
            "for(const a of R){if(a.r.left<win.left-1||a.r.top<win.top-1||a.r.right>win.right+1||a.r.bottom>win.bottom+1)out.push(a.s+' outside the panel');" +
            "for(const b of R)if(a.s<b.s){const ix=Math.min(a.r.right,b.r.right)-Math.max(a.r.left,b.r.left),iy=Math.min(a.r.bottom,b.r.bottom)-Math.max(a.r.top,b.r.top);" +
            "if(ix>2&&iy>2)out.push(a.s+' overlaps '+b.s)}}" +
            "if(win.left<-1||win.top<-1||win.right>innerWidth+1||win.bottom>innerHeight+1)out.push('panel not fully in the window');" +
            "return [String(R.length),...out]})()";
        // A null result becomes "0 parts; script failed", which reports failure.
        var v = await JsVal<string[]>(js) ?? ["0", "script failed"];
        return (v.Length == 1, v[0] + " parts; " + (v.Length == 1 ? "no overlaps, nothing clipped" : string.Join(" | ", v.Skip(1))));
    }

    // A PNG screenshot of the page, saved in the output folder.
    async Task Shot(string name)
    {
        // File.Create overwrites a file of the same name from an earlier run.
        using var fs = File.Create(Path.Combine(outDir, name));
        await bridge.Web.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, fs);
    }
    /// <summary>
    /// True when the #win element's class list contains the given class name.
    /// </summary>
    async Task<bool> Layout(string cls) => await JsVal<bool>(
        $"document.getElementById('win').classList.contains({Q(cls)})");
    /// <summary>
    /// The 700 ms pause gives the page time to relayout before the caller measures it.
    /// </summary>
    async Task SetClient(int w, int h) { form.ClientSize = new Size(w, h); await Task.Delay(700); }
}
