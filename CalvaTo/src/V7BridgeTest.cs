using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace CalvaTo;

// Headless-silent test for the V7 bridge (V7Bridge + V7Shell), driven against the real V6 form. Fakes inputs only: no real audio device is
// opened (the router and diagnostic player are asserted idle), the shared settings file (%LOCALAPPDATA%\CalvaTo\settings.json) is checked
// unchanged, and the application's own CandidateState\settings.json is restored byte for byte.
sealed partial class V7BridgeTest
{
    readonly string outDir;
    int failures, passes;
    MainForm? form;
    V7Bridge? bridge;
    Live.SpatialControlChannel? channel;
    int formThreadId;
    int captureOriginal;
    decimal latencyOriginal;

    // Filters which sections run ("muted" runs only the muted-source section, "mini" only the wide/mini section), for targeted runs.
    internal static string? Only;

    [System.Runtime.InteropServices.DllImport("user32")] static extern bool EnumWindows(EnumProc cb, nint l);
    [System.Runtime.InteropServices.DllImport("user32")] static extern uint GetWindowThreadProcessId(nint h, out uint pid);
    [System.Runtime.InteropServices.DllImport("user32", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern int GetWindowText(nint h, System.Text.StringBuilder sb, int n);
    [System.Runtime.InteropServices.DllImport("user32", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern int GetClassName(nint h, System.Text.StringBuilder sb, int n);
    [System.Runtime.InteropServices.DllImport("user32")] static extern bool IsWindowVisible(nint h);
    [System.Runtime.InteropServices.DllImport("user32")] static extern nint GetDlgItem(nint h, int id);
    [System.Runtime.InteropServices.DllImport("user32", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern nint FindWindowEx(nint parent, nint after, string cls, string? title);
    [System.Runtime.InteropServices.DllImport("user32", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern nint SendMessage(nint h, int msg, nint w, string l);
    [System.Runtime.InteropServices.DllImport("user32")] static extern bool PostMessage(nint h, int msg, nint w, nint l);
    [System.Runtime.InteropServices.DllImport("user32")] static extern bool SetForegroundWindow(nint h);
    [System.Runtime.InteropServices.DllImport("user32")] static extern nint SetFocus(nint h);
    [System.Runtime.InteropServices.DllImport("user32")] static extern bool EnumChildWindows(nint parent, EnumProc cb, nint l);
    [System.Runtime.InteropServices.DllImport("user32")] static extern int GetDlgCtrlID(nint h);
    [System.Runtime.InteropServices.DllImport("user32", SetLastError = true)]
    static extern uint SendInput(uint n, INPUT[] inputs, int size);
    [System.Runtime.InteropServices.DllImport("user32")] static extern nint GetParent(nint h);

    public static int Run(string outDir) => new V7BridgeTest(Path.GetFullPath(outDir)).Execute();
    V7BridgeTest(string outDir) { this.outDir = outDir; }

    readonly StringBuilder report = new();
    readonly List<string> unexpectedWindows = [];
    readonly List<string> badResponses = [];
    readonly List<string> foreignRequests = [];
    readonly List<string> opened = [];
    readonly List<string> statusHistory = [];
    volatile string[] expectedDialogs = [];
    volatile bool watching = true;

    readonly List<SilentCapture> captures = [];

    void Check(string name, bool ok, string detail = "") { if (ok) passes++; else failures++; report.AppendLine($"{(ok ? "PASS" : "FAIL")}  {name}{(detail.Length > 0 ? "  [" + detail + "]" : "")}"); }
    void Section(string name) => report.AppendLine().AppendLine("== " + name);
    void Note(string text) => report.AppendLine("note  " + text);
    T F<T>(string name) where T : class => V7Bridge.Field<T>(form!, name);
    async Task<string> Js(string script) => await bridge!.Web.ExecuteScriptAsync(script);
    async Task<T?> JsVal<T>(string script) => JsonSerializer.Deserialize<T>(await Js(script));

    static async Task<bool> Until(Func<bool> cond, int ms = 3000)
    {
        var end = Environment.TickCount64 + ms;
        while (Environment.TickCount64 < end) { if (cond()) return true; await Task.Delay(30); }
        return cond();
    }

    static async Task<bool> UntilAsync(Func<Task<bool>> cond, int ms = 3000)
    {
        var end = Environment.TickCount64 + ms;
        while (Environment.TickCount64 < end) { if (await cond()) return true; await Task.Delay(40); }
        return await cond();
    }

    static string Q(string s) => JsonSerializer.Serialize(s);

    // The V7 page's visible text for a V6 Location combo item: "Default (X)" shows as X, and the Fifth Output shows as Bass Shaker.
    static string PageLocationText(string v6)
    {
        var m = System.Text.RegularExpressions.Regex.Match(v6, "^Default \\((.*)\\)$");
        if (m.Success) return m.Groups[1].Value == "Fifth Output" ? "Bass Shaker" : m.Groups[1].Value;
        return v6;
    }

    int Execute()
    {
        string Hash(string p) => File.Exists(p) ? Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(p))) : "absent";
        Directory.CreateDirectory(outDir);
        var sharedSettings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalvaTo", "settings.json");
        var candidateSettings = Path.Combine(AppContext.BaseDirectory, "CandidateState", "settings.json");
        var sharedHash0 = Hash(sharedSettings);
        var candidateHash0 = Hash(candidateSettings);
        var candidateBytes0 = File.Exists(candidateSettings) ? File.ReadAllBytes(candidateSettings) : null;
        channel = new Live.SpatialControlChannel("Local\\CalvaToV7BridgeTest_" + Guid.NewGuid().ToString("N"));
        form = new MainForm(null, true, channel, null);
        form.ShowInTaskbar = false;
        bridge = V7Shell.Attach(form, Path.Combine(outDir, "webview-data"));
        bridge.OpenExternal = uri => opened.Add(uri);           // no system browser launch in a test
        bridge.SilentPage = true;                               // no diagnostic audio from the test pages

        bridge.BeforeNavigate = async core =>
        {
            // script captures (error/rejection/console, message log) survive ALL navigations of this page
            await core.AddScriptToExecuteOnDocumentCreatedAsync(
                "window.__v7errors=[];window.__v7sent=[];" +
                "addEventListener('error',e=>{__v7errors.push('error: '+(e.message||(e.target&&(e.target.src||e.target.href))||'resource'))},true);" +
                "addEventListener('unhandledrejection',e=>__v7errors.push('unhandled rejection: '+e.reason));" +
                "(()=>{const ce=console.error;console.error=function(...a){__v7errors.push('console.error: '+a.join(' '));ce.apply(console,a)};" +
                "const w=window.chrome&&window.chrome.webview;if(w){const pm=w.postMessage.bind(w);w.postMessage=m=>{__v7sent.push({t:performance.now(),m});pm(m)}}})();");
            core.WebResourceResponseReceived += (_, e) =>
            {
                var url = e.Request.Uri;
                if (!url.StartsWith("https://calvato.v7/", StringComparison.OrdinalIgnoreCase)) foreignRequests.Add(url);
                if (e.Response.StatusCode >= 400) badResponses.Add($"{e.Response.StatusCode} {url}");
            };
        };

        form.Shown += async (_, _) =>
        {
            formThreadId = Environment.CurrentManagedThreadId;
            var w = new Thread(Watchdog) { IsBackground = true };
            w.Start();
            try
            {
                await Steps();
            }
            catch (Exception ex) { Check("test ran without exceptions", false, ex.ToString()); }
            finally { watching = false; form.Close(); }
        };
        try
        {
            Application.Run(form);
        }
        finally
        {
            if (candidateBytes0 is not null) File.WriteAllBytes(candidateSettings, candidateBytes0); else if (File.Exists(candidateSettings)) File.Delete(candidateSettings);
        }

        Section("Persistence");
        Check("shared %LOCALAPPDATA%\\CalvaTo\\settings.json unchanged", Hash(sharedSettings) == sharedHash0);
        Check("V7's own CandidateState\\settings.json restored byte for byte", Hash(candidateSettings) == candidateHash0);
        Check("no unexpected V6 dialogs or message boxes", unexpectedWindows.Count == 0, string.Join(" | ", unexpectedWindows));

        report.Insert(0, $"CalvaTo V7 bridge test  {DateTime.Now:yyyy-MM-dd HH:mm:ss}\r\nResult: {(failures == 0 ? "ALL PASS" : failures + " FAILED")}  ({passes} passed, {failures} failed)\r\n" +
            "Silent: no audio device is opened (the live-level checks run on silent stand-ins; Spatial never runs); router and diagnostic player asserted idle outside those checks.\r\n");
        File.WriteAllText(Path.Combine(outDir, "v7-bridge-report.txt"), report.ToString(), new UTF8Encoding(true));
        return failures == 0 ? 0 : 1;
    }

    async Task Steps()
    {
        var done = await Task.WhenAny(bridge!.PageReady.Task, Task.Delay(20000));
        Section("Page start-up");
        Check("page loaded and asked V6 for state", done == bridge.PageReady.Task && bridge.PageReady.Task.Result);
        if (failures > 0) return;
        Check("five channel rows rendered from V6", await UntilAsync(async () => (await JsVal<int>("document.querySelectorAll('#rows .row').length")) == 5 &&
            ((await JsVal<int>("document.querySelectorAll('#row0 .dd.dev option').length")) > 0)));
        await Js("window.__fonts=null;Promise.all(['DotGothic16','Silkscreen','Saira','Inter','JetBrains Mono']" +
            ".map(f=>document.fonts.load('16px \"'+f+'\"').then(x=>x.length))).then(a=>window.__fonts=a)");
        await UntilAsync(async () => (await Js("window.__fonts")) != "null");
        int[]? fonts = await JsVal<int[]>("window.__fonts");
        Check("all five design fonts load from local files (offline)", fonts is { Length: 5 } && fonts.All(x => x > 0), string.Join(",", fonts ?? []));

        if (Only == "muted")
        {
            latencyOriginal = F<NumericUpDown>("latencyBox").Value;
            await MutedSource();
        }
        else if (Only == "mini")
        {
            latencyOriginal = F<NumericUpDown>("latencyBox").Value;
            await WideAndMini();
        }
        else
        {
            await Devices();
            await CaptureAndRow1();
            await Locations();
            await Delays();
            await Solos();
            await Knobs();
            await Sliders();
            await SaveLoadRefresh();
            await RearStereo();
            await MutedSource();
            await Wiring();
            LevelRampMaths();
            await Live();
            await ReleasedValueWins();

            // ----- SPATIAL + WINDOWS -----
            await SpatialOwnership();
            await Cosmetics();
            await Windows();
            await WideAndMini();
        }
        Section("Page health and safety");
        var errors = await JsVal<string[]>("window.__v7errors");
        Check("no JavaScript errors or console errors", errors is { Length: 0 }, string.Join(" | ", errors ?? ["?"]));
        Check("no failed page resources (HTTP >= 400)", badResponses.Count == 0, string.Join(" | ", badResponses));
        Check("page made no network requests outside the app (fonts and assets are local)", foreignRequests.Count == 0, string.Join(" | ", foreignRequests.Take(5)));
        Check("WebView2 SmartScreen look-ups off (IsReputationCheckingRequired = false)", !bridge!.Web.CoreWebView2.Settings.IsReputationCheckingRequired);
        var nonIntSent = await JsVal<double[]>("__v7sent.filter(s=>s.m.op==='set'&&!Number.isInteger(s.m.value)).map(s=>s.m.value)");
        Check("every value the page sent is an integer", nonIntSent is not null && nonIntSent.Length == 0, string.Join(",", nonIntSent ?? []));
        var bufferSentToV6 = await JsVal<int>("__v7sent.filter(s=>s.m.id==='captureInputBox'||s.m.id==='latencyBox').length");
        Check("page sent no capture source or output buffer value since its last reload (drawer removed; the earlier page has no such controls, checked above)",
            bufferSentToV6 == 0);
        Check("V6 output buffer value untouched by V7", F<NumericUpDown>("latencyBox").Value == latencyOriginal, $"{latencyOriginal} -> {F<NumericUpDown>("latencyBox").Value}");
        AssertSilent("end of test");
        Check("no real audio device was opened at any point (router, tone, click)", AudioRouter.RealDeviceOpens == 0 && OutputDiagnosticPlayer.RealDeviceOpens == 0,
            $"router {AudioRouter.RealDeviceOpens}, players {OutputDiagnosticPlayer.RealDeviceOpens}");
        await Task.Delay(400);
        using (var shot = File.Create(Path.Combine(outDir, "v7-bridge.png"))) await bridge!.Web.CoreWebView2.CapturePreviewAsync(Microsoft.Web.WebView2.Core.CoreWebView2CapturePreviewImageFormat.Png, shot);
        Check("screenshot saved (v7-bridge.png)", new FileInfo(Path.Combine(outDir, "v7-bridge.png")).Length > 10000);
        Note($"bridge messages handled={bridge.MessagesHandled} rejected={bridge.MessagesRejected} (rejections are deliberate tests)");
    }

    void AssertSilent(string when)
    {
        var router = V7Bridge.FieldValue(form!, "router") as AudioRouter;
        Check("silent (" + when + "): router not running, no diagnostic player, no Spatial window", router is not null && !router.IsRunning && V7Bridge.FieldValue(form!, "diagnosticPlayer") is null && V7Bridge.FieldValue(form!, "spatialMixer") is null);
    }

    async Task PageSelect(string id, int index) =>
        await Js($$"""(()=>{const s=document.querySelector('select[data-id={{Q(id)}}]');s.selectedIndex={{index}};s.dispatchEvent(new Event('change',{bubbles:true}))})()""");
    async Task PageType(string id, string text) =>
        await Js($$"""(()=>{const i=document.querySelector('input[data-id={{Q(id)}}]');i.focus();i.value={{Q(text)}};i.dispatchEvent(new Event('change',{bubbles:true}));i.blur()})()""");
    async Task PageClick(string selector) => await Js($$"""document.querySelector({{Q(selector)}}).click()""");
    async Task<int> DomSelected(string id) => await JsVal<int>($$"""document.querySelector('select[data-id={{Q(id)}}]').selectedIndex""");
    async Task<bool> DomDisabled(string selector) => await JsVal<bool>($$"""document.querySelector({{Q(selector)}}).disabled""");
    async Task<bool> DomHas(string selector, string cls) => await JsVal<bool>($$"""document.querySelector({{Q(selector)}}).classList.contains({{Q(cls)}})""");
    async Task<string> DomText(string selector) => (await JsVal<string>($$"""document.querySelector({{Q(selector)}}).textContent""")) ?? "";
    async Task<string> DomValue(string selector) => (await JsVal<string>($$"""document.querySelector({{Q(selector)}}).value""")) ?? "";


    // ----- per-channel: Device =================================================================
    async Task Devices()
    {
        Section("Channel device combos (5)");
        for (var r = 0; r < 5; r++)
        {
            var box = F<ComboBox>(DeviceIds[r]);
            var original = box.SelectedIndex;
            var n = box.Items.Count;
            var listOk = await UntilAsync(async () => (await JsVal<string[]>("[...document.querySelectorAll('select[data-id=" + Q(DeviceIds[r]) + "] option')].map(o=>o.textContent)"))!.SequenceEqual(box.Items.Cast<object>().Select(x => x.ToString() ?? "")));
            Check($"Channel {r + 1:00} device list matches V6 {DeviceIds[r]}.Items ({n} items)", listOk);
            if (n > 1)
            {
                // page -> V6
                var target = (original + 1) % n;
                await PageSelect(DeviceIds[r], target);
                Check($"page -> V6: Channel {r + 1:00} device -> {DeviceIds[r]}", await Until(() => box.SelectedIndex == target), $"expected {target}, got {box.SelectedIndex}");
                // V6 -> page
                var back = (target + 1) % n;
                box.SelectedIndex = back;
                var shown = await UntilAsync(async () => (await DomSelected(DeviceIds[r])) == back && (await DomHas($"#row{r} .dd.dev", "none")) == !(box.SelectedItem is AudioEndpoint));
                Check($"V6 -> page: {DeviceIds[r]} index {back} shown (NONE styling {(box.SelectedItem is AudioEndpoint ? "off" : "on")})", shown);
                box.SelectedIndex = original; // restore
            }
            else Check($"Channel {r + 1:00} device combo both ways", false, "fewer than 2 items on this PC");
        }

        // a bad request is refused: nothing changes, a rejection is counted
        var rej = bridge!.MessagesRejected;
        var before = F<ComboBox>("leftBox").SelectedIndex;
        await Js($$"""window.chrome.webview.postMessage({id:'leftBox',op:'set',value:9999})""");
        await Task.Delay(250);
        Check("out-of-range combo index refused", bridge.MessagesRejected > rej && F<ComboBox>("leftBox").SelectedIndex == before);
        rej = bridge.MessagesRejected;
        await Js("window.chrome.webview.postMessage({id:'statusLabel',op:'set',value:1});window.chrome.webview.postMessage({id:'notAField',op:'click'})");
        await Task.Delay(250);
        Check("unknown or read-only fields refused", bridge.MessagesRejected >= rej + 2);
    }

    // ----- Standard: capture source selector removed from the page (still set on V6, directly) -----
    async Task CaptureAndRow1()
    {
        Section("Channel 01 rules (capture source set on V6 directly; the page no longer shows it)");
        var cap = F<ComboBox>("captureInputBox");
        captureOriginal = cap.SelectedIndex;
        latencyOriginal = F<NumericUpDown>("latencyBox").Value;
        var fd = F<NumericUpDown>("frontDelay");
        var fl = F<ComboBox>("frontLocationBox");
        cap.SelectedIndex = 0;
        await Task.Delay(300);
        var settled = cap.SelectedIndex == 0 && await UntilAsync(async () => !(await JsVal<bool>("!!document.getElementById('rowSrc')")) == true);
        Check("Standard: no Capture source control or Output buffer on the page (the old drawer stays removed)",
            settled && (await JsVal<bool>("!document.getElementById('capture')&&!document.getElementById('buffer')&&!document.querySelector('[data-buf],[data-id=captureInputBox],[data-id=latencyBox]')&&!/source channel/i.test(document.getElementById('advBtn').textContent)")) == true,
            $"capture index {cap.SelectedIndex}");

        if (cap.Items.Count > 1)
        {
            // Set, then NONE
            foreach (var i in new[] { 1, 0 })
            {
                cap.SelectedIndex = i;
                var routed = i > 0;
                Check($"V6 rule: Channel 01 delay/location {(routed ? "enabled" : "disabled")} with capture {(routed ? "set" : "NONE")}", fd.Enabled == routed && fl.Enabled == routed);
                var shown = await UntilAsync(async () => (await DomHas("#row0 .spin", "off")) == !routed && (await DomDisabled("input[data-id=frontDelay]")) == !routed &&
                    (await DomHas("#row0 .dd.loc", "off")) == !routed && (await DomDisabled("select[data-id=frontLocationBox]")) == !routed);
                Check($"page shows Channel 01 delay/location {(routed ? "enabled" : "disabled")}", shown);
                // Muted Source reframes Channel 01: no capture-source sub-label or second line
                var small = (await JsVal<string>("(document.querySelector('#row0 .lab small')||{}).textContent||''")) ?? "";
                var label = (await JsVal<string>("document.querySelector('#row0 .lab').firstChild.textContent")) ?? "";
                Check($"Channel 01 label {(routed ? "is 'Channel 01' with no second line (Muted Source)" : "shows 'Source channel / Windows output'")}",
                    routed ? small == "" && label == "Channel 01" : small == "Windows output" && label == "Source channel", $"{label} / {small}");
                // V7 Advanced layout is independent of the capture source: it follows Rear == Stereo alone (shows Rear stereo only)
                var advLit = await DomHas("#advLed", "on");
                Check($"Advanced LED does not follow the capture source ({(routed ? "set" : "NONE")}); it shows Rear stereo only", !advLit);
            }
            cap.SelectedIndex = 1; // restore the capture source the stream test needs
        }
        else Check("capture source both ways", false, "only NONE available");
    }

    // ----- per-channel: Location =================================================================
    async Task Locations()
    {
        Section("Location combos (5)");
        for (var r = 0; r < 5; r++)
        {
            var box = F<ComboBox>(LocationIds[r]);
            var original = box.SelectedIndex;
            var n = box.Items.Count;
            if (!box.Enabled) { Check(LocationIds[r] + " enabled for test", false); continue; }
            Check($"Channel {r + 1:00} location list matches V6 ({n} items)", (await JsVal<string[]>("[...document.querySelectorAll('select[data-id=" + Q(LocationIds[r]) + "] option')].map(o=>o.textContent)"))!.SequenceEqual(box.Items.Cast<object>().Select(x => PageLocationText(x.ToString() ?? ""))));
            var target = original == 2 ? 3 : 2;
            await PageSelect(LocationIds[r], target);
            Check($"page -> V6: {LocationIds[r]}", await Until(() => box.SelectedIndex == target), $"expected {target}, got {box.SelectedIndex}");
            box.SelectedIndex = n - 1;
            Check($"V6 -> page: {LocationIds[r]} index {n - 1}", await UntilAsync(async () => (await DomSelected(LocationIds[r])) == n - 1));
            box.SelectedIndex = original;
            await UntilAsync(async () => (await DomSelected(LocationIds[r])) == original);
        }
    }

    async Task Delays()
    {
        Section("Delays (5) incl. clamping at 0..500 ms");
        for (var r = 0; r < 5; r++)
        {
            var id = DelayIds[r];
            var nud = F<NumericUpDown>(id);
            var original = nud.Value;
            var inp = "input[data-id=" + id + "]";
            if (!nud.Enabled) { Check(id + " enabled for test", false); continue; }

            // out-of-range values clamp; valid values pass
            await Typing(id, "250", 250);
            await Typing(id, "9999", nud.Maximum);
            await Typing(id, "-7", nud.Minimum);
            // step buttons clamp too (nothing changes beyond the ends)
            await PageClick($$"""button[data-step={{id}}][data-d='-1']""");
            await Task.Delay(300);
            Check($"▼ at minimum keeps {id} = {nud.Minimum}", nud.Value == nud.Minimum);
            await PageClick($$"""button[data-step={{id}}][data-d='1']""");
            Check("▲ -> " + id + " = 1", await Until(() => nud.Value == 1));
            // V6 -> page
            nud.Value = nud.Maximum;
            Check($"V6 -> page: {id} = {nud.Maximum}", await UntilAsync(async () => (await DomValue(inp)) == nud.Maximum.ToString()));
            await PageClick($$"""button[data-step={{id}}][data-d='1']""");
            await Task.Delay(300);
            Check($"▲ at maximum keeps {id} = {nud.Maximum}", nud.Value == nud.Maximum && (await DomValue(inp)) == nud.Maximum.ToString());
            // V6 -> page at a non-boundary value
            nud.Value = 77;
            Check("V6 -> page: " + id + " = 77", await UntilAsync(async () => (await DomValue(inp)) == "77"));
            nud.Value = original;
        }

        F<ComboBox>("captureInputBox").SelectedIndex = captureOriginal;
        var off = !F<NumericUpDown>("frontDelay").Enabled;
        Check("capture restored; page Channel 01 delay availability follows V6", await UntilAsync(async () => (await DomDisabled("input[data-id=frontDelay]")) == off));

        async Task Typing(string field, string text, decimal expected)
        {
            await PageType(field, text);
            Check($"typed \"{text}\" -> {field} = {expected}", await Until(() => F<NumericUpDown>(field).Value == expected));
        }

        // disabled Channel 01 delay (None source) cannot be set from the page
        if (off)
        {
            var rej = bridge!.MessagesRejected;
            var original = F<NumericUpDown>("frontDelay").Value;
            await Js("window.chrome.webview.postMessage({id:'frontDelay',op:'set',value:321})");
            await Task.Delay(250);
            Check("disabled Channel 01 delay cannot be set from the page", F<NumericUpDown>("frontDelay").Value == original && bridge.MessagesRejected > rej);
        }
    }
}
