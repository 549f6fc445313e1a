/*
 * Checks how the page's controls are wired to the form's buttons while keeping any sound from
 * starting. First, each button's Click handlers are saved and replaced by a probe that records the
 * button's name. The test then clicks page controls and checks which probe fired, and takes the
 * Positional switch through its timing, card, link and off states. Next it drives changes the
 * other way, calling the form's private SetRunning through reflection and setting button texts,
 * and waits for the page switches to follow. A finally block puts the saved handlers back even if
 * a step throws, and the closing checks confirm the restore and that nothing was asked to play.
 */
using System.Reflection;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace CalvaTo;

internal sealed partial class V7BridgeTest
{
    private async Task Wiring()
    {
        Section("Audio controls - WIRING ONLY (V6 handlers swapped for probes; nothing plays)");

        // Each pair maps a page selector to the form's button field name. The spatial pair is
        // included so its handler is swapped and restored like the others, even though no page
        // click is expected to reach it.
        var pairs = new[] { ("#start", "startButton"), ("#tone", "toneButton"),
                            ("#click", "clickButton"), ("#spatial", "spatialButton") };
        // Keyed by button name so the finally block can put back exactly what was there; a null
        // entry means the button had no Click handler.
        Dictionary<string, Delegate?> originals = new();
        List<string> hits = new();
        foreach (var (sel, btnName) in pairs)
        {
            var btn = F<Button>(btnName);
            var events = Events(btn);
            // The stored value is the combined delegate for every Click subscriber, so one
            // RemoveHandler below removes them all at once.
            var original = events[ClickKey];
            originals[btnName] = original;

            // Spatial also has a V6 Click handler, so it is checked the same way.
            Check($"V6 {btnName} has its own Click handler ({original?.GetInvocationList().Length ?? 0}) declared in MainForm",
                original?.GetInvocationList().All(d => (d.Method.DeclaringType?.FullName ?? "").StartsWith(typeof(MainForm).FullName!)) == true,
                string.Join(",", original?.GetInvocationList().Select(d => d.Method.Name) ?? Array.Empty<string>()));

            if (original is not null) events.RemoveHandler(ClickKey, original);
            // The probe records only the button name, so a click reaching the form shows up in
            // hits without running the form's code.
            events.AddHandler(ClickKey, (EventHandler)((_, _) => hits.Add(btnName)));
        }

        try
        {
            // Empties the page's list of requested sounds so the later check counts only requests
            // made during this test.
            await Js("window.__sfx.length=0");

            // Page clicks route to the V6 handlers.
            foreach (var (pos, btnName) in pairs)
            {
                // The Positional switch does not go through a form button, so it is checked on its
                // own further down.
                if (pos == "#spatial") continue;
                hits.Clear();
                await PageClick(pos);
                await Until(() => hits.Count > 0, 3000);
                // The short wait after the first hit lets a second, duplicate hit arrive, so
                // SequenceEqual can catch a double press as well as a wrong button.
                await Task.Delay(150);
                Check($"page {pos} -> exactly V6 {btnName}.Click (PerformClick)", hits.SequenceEqual(new[] { btnName }), string.Join(",", hits));
            }

            // The Spatial switch is the Positional switch, reached by its own
            // route: the page rocks and lights it first and only turns it on
            // once the rock is done. V6's Spatial button is never pressed.
            hits.Clear();
            Check("Positional switch: labelled POSITIONAL, card hidden at rest",
                await DomText("#spatial .rk-label") == "POSITIONAL"
                && await JsVal<bool>("document.getElementById('spCard').hidden") && !await DomHas("#spatial", "on"), "");

            // Started before the click, so elapsed includes the page round trip. For example, 1100
            // ms passes the 900–2500 ms window, while 850 ms fails as too early.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            await PageClick("#spatial");
            await Task.Delay(600); // inside the rock - the switch has not yet moved
            // Sampled 600 ms in: the switch must be lit and rocked but not yet on, and the card
            // still hidden.
            bool arming = await DomHas("#spatial", "lit") && await DomHas("#spatial", "rocked") && !await DomHas("#spatial", "on")
                && await JsVal<bool>("document.getElementById('spCard').hidden");

            bool turnedOn = await UntilAsync(async () => await DomHas("#spatial", "on") && !await JsVal<bool>("document.getElementById('spCard').hidden"), 3000);
            double elapsed = sw.Elapsed.TotalMilliseconds;
            Check($"Positional press: rocks and lights first, then turns on after about 1 s ({elapsed:0} ms)",
                arming & turnedOn && elapsed >= 900 && elapsed < 2500, "");

            // Title, plain coming-soon text, and a link to the full Positional page.
            Check("Positional on: card shown with title, coming-soon text and the Carsound link",
                !await JsVal<bool>("document.getElementById('spCard').hidden")
                && await DomText("#spCard h4") == "CalvaTo Positional"
                && await DomText("#spCard p") == "Positional sound that puts every car around you. Coming soon."
                && await JsVal<string>("document.querySelector('#spCard a.spgo').getAttribute('href')") == "https://www.carsound.example/spatial"
                && (await DomText("#spCard a.spgo")).StartsWith("Find out more"), "");

            // 'Find out more' hands the address to the default browser; the page stays put.
            await Task.Delay(1700); // past the lit window - the switch stays on
            // Recording the count first lets the check require exactly one new entry, and that
            // entry must be the card link's address.
            int openedBefore = opened.Count;
            await PageClick("#spCard a.spgo");
            await Task.Delay(300);
            bool handedOff = opened.Count == openedBefore + 1 && opened[^1] == "https://www.carsound.example/spatial";
            Check("'Find out more' handed to the default browser (carsound.example/spatial), page stays put",
                handedOff && (await JsVal<string>("location.href")).StartsWith("https://calvato.v7/"), string.Join(",", opened));

            // After the close button hides the card, the switch must still carry the on class.
            await PageClick("#spClose");
            Check("× closes the card; the switch stays on",
                await UntilAsync(async () => await JsVal<bool>("document.getElementById('spCard').hidden"), 3000) && await DomHas("#spatial", "on"), "");

            await PageClick("#spatial");
            // Only 500 ms are allowed here because switching off has no rocking delay. All four
            // transient classes must be gone and the timed class present.
            Check("Positional off: switch off at once, card stays hidden",
                await UntilAsync(async () => !await DomHas("#spatial", "on") && !await DomHas("#spatial", "lit") && !await DomHas("#spatial", "rocked") && !await DomHas("#spatial", "dark") && await DomHas("#spatial", "timed"), 500)
                && await JsVal<bool>("document.getElementById('spCard').hidden"), "");

            await PageClick("#spatial");
            await UntilAsync(async () => await DomHas("#spatial", "on") && !await JsVal<bool>("document.getElementById('spCard').hidden"), 3000);
            // Waits past the lit window so the next click is taken as a plain off press.
            await Task.Delay(1700); // past the lit window
            await PageClick("#spatial");
            Check("on again shows the card; switching off hides it",
                await UntilAsync(async () => !await DomHas("#spatial", "on") && await JsVal<bool>("document.getElementById('spCard').hidden"), 1000), "");

            // hits was cleared before the Positional steps, so any entry would mean the form's
            // Spatial button was pressed. The form's spatialMixer field must also still be null.
            Check("Positional never presses V6's Spatial button and opens no Spatial window",
                hits.Count == 0 && V7Bridge.FieldValue(form, "spatialMixer") is null, string.Join(",", hits));

            var asked = await JsVal<string[]>("window.__sfx");
            // Two rubber requests are expected, one each from the Tone and Click page presses made
            // earlier.
            Check("switch sounds asked for: Wired stereo toggle, rubber Tone and Click, Positional rocker",
                asked is not null && asked.Contains("toggleOn") && asked.Count(s => s == "rubber") == 2 && asked.Contains("rocker"), string.Join(",", asked ?? Array.Empty<string>()));

            // Muted bridge: the pages asked for sound, the AudioContext never got created.
            Check("switch sounds stay silent in tests: page opened with ?mute=1, no Web Audio context created, WebView2 muted",
                await JsVal<bool>("SFX_MUTED&&ac===null&&location.search.includes('mute=1')") && bridge.Web.CoreWebView2.IsMuted, "");

            // Page follows the V6 state: SetRunning only changes the UI.
            var wdog = F<System.Windows.Forms.Timer>("spatialOwnershipTimer");
            // Paused only around the two SetRunning calls and restarted after them, so it does not
            // tick while they run.
            wdog.Stop();
            var setRunning = typeof(MainForm).GetMethod("SetRunning", BindingFlags.NonPublic | BindingFlags.Instance)!;
            setRunning.Invoke(form, new object[] { true });
            bool onState = false;
            // If the button text did not change, onState stays false and the check fails without
            // waiting for the page.
            if (F<Button>("startButton").Text == "STOP WIRED STEREO")
                onState = await UntilAsync(async () => await DomHas("#start", "on"), 3000);
            Check("V6 SetRunning(true) (UI state only) -> start text 'STOP WIRED STEREO'; page switch ON", onState, "");

            setRunning.Invoke(form, new object[] { false });
            Check("V6 SetRunning(false) -> page switch OFF, status 'Stopped', lamp dark",
                await UntilAsync(async () => !await DomHas("#start", "on") && await DomText("#busy") == "Stopped" && !await DomHas("#start .led", "lit"), 3000), "");
            wdog.Start();

            // The page switches follow the 'STOP TONE'/'STOP CLICK' texts. Those texts
            // are only put on the buttons, the V6 toggle never runs.
            foreach (var (pos, btnName, onText, idleText) in new[] { ("#tone", "toneButton", "STOP TONE", "TONE"),
                                                                     ("#click", "clickButton", "STOP CLICK", "CLICK") })
            {
                // Writing the text directly mimics the state change without running the form's
                // toggle, so nothing starts playing.
                F<Button>(btnName).Text = onText;
                Check($"V6 {btnName} text '{onText}' (as set by ToggleDiagnostic) -> page {pos} ON",
                    await UntilAsync(async () => await DomHas(pos, "run"), 3000), "");
                F<Button>(btnName).Text = idleText;
                Check($"V6 {btnName} text '{idleText}' -> page {pos} OFF",
                    await UntilAsync(async () => !await DomHas(pos, "run"), 3000), "");
            }
        }
        finally
        {
            // Runs even if a check throws. It removes whatever is wired now, which is the probe,
            // and then re-adds the saved chain only when one existed.
            foreach (var (_, btnName) in pairs)
            {
                var btn = F<Button>(btnName);
                var events = Events(btn);
                var wired = events[ClickKey];
                if (wired is not null) events.RemoveHandler(ClickKey, wired);
                if (originals[btnName] is not null) events.AddHandler(ClickKey, originals[btnName]!);
            }
        }

        // Delegate equality compares invocation lists, so this holds only when each button ends up
        // with the same handler chain it started with, or none.
        Check("V6 Click handlers restored exactly", pairs.All(p =>
            Events(F<Button>(p.Item2))[ClickKey] == originals[p.Item2]),
            "");

        // V6's own handlers were swapped for probes, so nothing was asked to play.
        AssertSilent("after wiring checks");
    }
}
