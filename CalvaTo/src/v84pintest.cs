// CalvaTo V8.4 --pin-test: the "pin to top" flag logic of the mini player and its no-activate /
// maximise box handling (V8.4.1).
//
// No UI, no window: the flag logic is pure (V7Bridge.TopMostFor and V7Bridge.MiniStyleBits), and the
// op-parse cases go through V7Bridge.ParseOnTop.
using System.Text.Json;

namespace CalvaTo;

internal static class V84PinTest
{
    /// <summary>
    /// These are the Win32 WS_EX_NOACTIVATE and WS_MAXIMIZEBOX bits.
    /// </summary>
    const long NoActivate = 0x8000000L;       // WindowBits.Ex
    const long MaximizeBox = 0x10000L;        // WindowBits.Style
    static bool Na(V7Bridge.WindowBits b) => (b.Ex & NoActivate) != 0;
    static bool Mx(V7Bridge.WindowBits b) => (b.Style & MaximizeBox) != 0;

    internal static int Run(string outDir)
    {
        Directory.CreateDirectory(outDir);
        var lines = new List<string>();
        bool pass = true;
        void Check(string name, bool ok) { pass &= ok; lines.Add((ok ? "PASS" : "FAIL") + "  " + name); }

        // ---- the topmost flag: mini player follows the pin, full window its own setting ----
        foreach (bool mini in new[] { true, false })
            foreach (bool pinTop in new[] { true, false })
                foreach (bool full in new[] { true, false })
                {
                    // All eight combinations: in the mini player only the pin counts, otherwise
                    // only the full window's setting.
                    bool expect = mini ? pinTop : full;
                    Check($"TopMostFor(mini={mini}, pin={pinTop}, fullTopMost={full}) = {expect}", V7Bridge.TopMostFor(mini, pinTop, full) == expect);
                }
        // ---- V8.4.1 behaviours over V7Bridge.MiniStyleBits ----
        foreach (bool on in new[] { true, false })
        {
            string tag = on ? "pin on" : "pin off";
            // Entering the mini player is applied over two steps; the start bits have a maximise box.
            var m1 = V7Bridge.MiniStyleBits(new V7Bridge.WindowBits(0xC00100L, 0xC10100L, false), true, on, true);
            // The maximise box is put back before the second step to show that step strips it
            // again.
            var m2 = V7Bridge.MiniStyleBits(m1 with { Style = m1.Style | MaximizeBox }, true, on, true);
            Check($"V8.4.1 {tag}: entering the mini player holds no-activate on both steps (never takes focus from a game)",
                Na(m1) && Na(m2));
            // Once settled, no-activate follows the pin.
            var settled = V7Bridge.MiniStyleBits(m2, true, on, false);
            Check($"V8.4.1 {tag}: settled mini player no-activate = {on} (pin off = can be clicked / Alt+Tabbed back)",
                Na(settled) == on);
            // No maximise box in the mini player, on every step.
            Check($"V8.4.1 {tag}: no maximise box in the mini player on every step",
                !Mx(m1) && !Mx(m2) && !Mx(settled) && settled.HadMaximizeBox);
            // An opacity change re-applies the mask with fresh=false.
            var reapplied = V7Bridge.MiniStyleBits(settled with { Ex = settled.Ex & ~NoActivate }, true, on, false);
            Check($"V8.4.1 {tag}: after an opacity change no-activate is {on} again, max box still off",
                Na(reapplied) == on && !Mx(reapplied));
            // Switching pin while the player is open: no-activate follows the pin.
            var toggled = V7Bridge.MiniStyleBits(reapplied, true, !on, false);
            Check($"V8.4.1 {tag} -> {(on ? "off" : "on")} live in the mini player: no-activate follows the pin, max box still off",
                Na(toggled) == !on && !Mx(toggled));
            // Leaving: no-activate gone, the hidden max box restored once, other bits untouched.
            var afterLeave = V7Bridge.MiniStyleBits(toggled, false, !on, false);
            Check($"V8.4.1 {tag}: leaving the mini player: no no-activate, max box restored once, other bits untouched",
                !Na(afterLeave) && Mx(afterLeave) && !afterLeave.HadMaximizeBox
                && (afterLeave.Ex & 0xC00100L) == 0xC00100L
                && (afterLeave.Style & 0xC00100L) == 0xC00100L);
            // A second leave call must not add another max box.
            var stillThere = V7Bridge.MiniStyleBits(afterLeave with { Style = afterLeave.Style & ~MaximizeBox }, false, on, false);
            Check($"V8.4.1 {tag}: a second leave call does not add a max box that the window no longer has", !Mx(stillThere));
        }
        // A window that never had a maximise box.
        var nb = V7Bridge.MiniStyleBits(V7Bridge.MiniStyleBits(
            new V7Bridge.WindowBits(0, 0xC00100L, false), true, true, true), false, true, false);
        Check("V8.4.1 a window without a max box never gets one from the mini player", !Mx(nb));

        // ---- op parsing ----
        // Value must be a real bool; anything else is rejected.
        string onMsg = "ontop value:true accepted (on)";
        Check(onMsg, PinParseOnTop("{\"op\":\"ontop\",\"value\":true}") is true);
        string offMsg = "ontop value:false accepted (off)";
        Check(offMsg, PinParseOnTop("{\"op\":\"ontop\",\"value\":false}") is false);
        // Rejected inputs: no value, a number, the string "true", null, and roots that are not
        // objects.
        foreach (var bad in new[] { "{\"op\":\"ontop\"}", "{\"op\":\"ontop\",\"value\":1}", "{\"op\":\"ontop\",\"value\":\"true\"}", "{\"op\":\"ontop\",\"value\":null}",
            "[true]", "true" })
        {
            string badName = "malformed rejected: " + bad;
            Check(badName, PinParseOnTop(bad) is null);
        }

        // The summary is inserted at the top after all checks, so it reflects every result.
        lines.Insert(0, $"CalvaTo {Program.AppVersion} --pin-test  {DateTime.Now:yyyy-MM-dd HH:mm:ss}  RESULT: " + (pass ? "PASS" : "FAIL"));
        File.WriteAllLines(Path.Combine(outDir, "pin-test.txt"), lines);
        return pass ? 0 : 1;
    }

    // ---- shims over the shipped logic ----
    internal static bool TopMostApply(V7Bridge.WindowBits b) => (b.Ex & NoActivate) != 0;
    internal static bool TopMostFlagKnown(V7Bridge.WindowBits b) => (b.Style & MaximizeBox) != 0;
    internal static bool? PinParseOnTop(string json)
    {
        // JsonDocument.Parse throws on invalid JSON, so every case fed here must be well-formed
        // JSON. The document is disposed even if ParseOnTop throws.
        var doc = JsonDocument.Parse(json);
        try { return V7Bridge.ParseOnTop(doc.RootElement); }
        finally { doc.Dispose(); }
    }
}
