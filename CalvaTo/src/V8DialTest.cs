/*
 * Drives the dial test: a hidden MainForm enables the dial with a counting callback, then Press
 * injects the dial's keys through SendInput and Pump runs the message loop so the form can react.
 * After each step the checks read the two sliders, the dial mode and the push count. Results go to
 * dial-test.txt, with a header naming any SendInput shortfall and any Shift, Ctrl or Alt key still
 * down. The exit code is 0 only if every check passed.
 */
using System.Runtime.InteropServices;

namespace CalvaTo;

/// Exercises the dial's key registration and turn/click paths by sending the same keys the dial sends
/// (SendInput), then writes a pass/fail report.
internal static class V8DialTest
{
    /// <summary>
    /// The explicit layout matches the 64-bit INPUT struct, where the union starts at offset 8, so
    /// Marshal.SizeOf gives the 40 bytes SendInput expects as its size argument.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 40)]
    private struct INPUT
    {
        [FieldOffset(0)] public uint type;
        [FieldOffset(8)] public KEYBDINPUT ki;
    }

    private struct KEYBDINPUT
    {
        public ushort wVk;
        public ushort wScan;
        public uint dwFlags, time;
        public nint extra;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint n, INPUT[] inputs, int size);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vk);

    private static string Sent = "";

    /// <summary>
    /// Sends every key-down in the given order and then the key-ups in reverse order, all in one
    /// SendInput call, so a chord such as Ctrl+Alt+Shift+PgDn reaches the form as one unbroken
    /// sequence.
    /// </summary>
    private static void Press(params ushort[] vks)
    {
        static uint Ext(ushort vk) => vk is 33 or 34 or 36 ? 1u : 0u;   // nav keys are extended
        var seq = new List<INPUT>();
        foreach (var vk in vks) seq.Add(new INPUT { type = 1, ki = new KEYBDINPUT { wVk = vk, dwFlags = Ext(vk) } });
        // Flag 2 is the key-up flag, combined with the extended flag where Ext set it.
        foreach (var vk in Enumerable.Reverse(vks)) seq.Add(new INPUT { type = 1, ki = new KEYBDINPUT { wVk = vk, dwFlags = Ext(vk) | 2u } });
        var sent = SendInput((uint)seq.Count, seq.ToArray(), Marshal.SizeOf<INPUT>());
        // A short count is not thrown; it is added to Sent, which appears in the report header.
        if (sent != seq.Count) Sent += $" [SendInput {sent}/{seq.Count} err {Marshal.GetLastWin32Error()}]";
        // Waits 150 ms so the form can process the injected keys before the caller reads the
        // sliders.
        Pump(150);
    }

    /// <summary>
    /// Sends key-ups for Shift, Ctrl and Alt so that no modifier from the chords stays held after
    /// the test.
    /// </summary>
    private static void ReleaseModifiers()
    {
        var keys = new[] { (ushort)0x10, (ushort)0x11, (ushort)0x12 }
            .Select(vk => new INPUT { type = 1, ki = new KEYBDINPUT { wVk = vk, dwFlags = 2 } }).ToArray();
        SendInput((uint)keys.Length, keys, Marshal.SizeOf<INPUT>());
    }

    internal static string Held()
    {
        // GetAsyncKeyState sets the high bit for a key that is down, so a negative value means
        // still held.
        return string.Join(",", new[] { 0x10, 0x11, 0x12 }.Where(k => GetAsyncKeyState(k) < 0).Select(k => k.ToString("X2")));
    }

    private static void Pump(int ms)
    {
        var end = Environment.TickCount64 + ms;
        // DoEvents lets the form's messages be handled on this thread, and Sleep(5) keeps the wait
        // from spinning.
        while (Environment.TickCount64 < end) { System.Windows.Forms.Application.DoEvents(); Thread.Sleep(5); }
    }

    internal static int Run(string outDir)
    {
        Directory.CreateDirectory(outDir);
        var lines = new List<string>();
        var pass = true;
        void P(string name, bool ok, string detail = "")
        {
            pass &= ok;
            lines.Add((ok ? "PASS" : "FAIL") + "  " + name + (detail == "" ? "" : "  (" + detail + ")"));
        }
        int pushes = 0;
        using var form = new MainForm(null, suppressPersistence: true) { ShowInTaskbar = false };
        // Reading Handle creates the window before EnableDial registers the keys.
        _ = form.Handle;
        pushes = 0;
        form.EnableDial(() => pushes++, register: true);
        var dial = form.DialForTest;
        var rear = (TrackBar)V7Bridge.FieldValue(form, "rearVolumeSlider");
        var master = (TrackBar)V7Bridge.FieldValue(form, "masterVolumeSlider");
        P("1. Keys registered", dial.Skipped.Count == 0, "skipped: " + string.Join(",", dial.Skipped));

        if (dial.Skipped.Count > 0)
        {
            // Another program still owns the dial keys: refuse, and do not press anything.
            lines.Insert(0, $"CalvaTo V8.4 dial test {DateTime.Now:yyyy-MM-dd HH:mm:ss}\nRESULT: FAIL (dial keys owned by another program: close CalvaTo and run again; no keys were pressed)\n");
            File.WriteAllLines(Path.Combine(outDir, "dial-test.txt"), lines);
            dial.Dispose();
            return 1;
        }

        // Known start values for the checks below, whose expected values assume a step of 4 per
        // turn, e.g. 50 plus three turns is 62.
        rear.Value = 50; master.Value = 40;
        // Resets the count so check 5 sees only the five presses made since then.
        pushes = 0;

        P("2. Starts on Front / Rear", dial.Mode == V8Dial.Target.FrontRear, "");

        Press(125);                                                // F14: turn right
        Press(125);
        Press(125);
        P("3. Turn right x3 (F14): Front / Rear 50 -> 62, Master unchanged", rear.Value == 62 && master.Value == 40, $"rear {rear.Value}, master {master.Value}");

        Press(124);                                                // F13: turn left
        P("4. Turn left (F13): Front / Rear 62 -> 58", rear.Value == 58, $"rear {rear.Value}");

        Press(126);                                                // F15: click
        P("5. Click (F15): swaps to Master, page told", dial.Mode == V8Dial.Target.Master && pushes >= 5, $"mode {dial.Mode}, pushes {pushes}");

        Press(125);
        Press(125);
        P("6. Turn right x2: Master 40 -> 48, Front / Rear unchanged", master.Value == 48 && rear.Value == 58, $"master {master.Value}, rear {rear.Value}");

        Press(17, 18, 16, 34);                                     // the second key set: Ctrl + Alt + Shift + PgDn ...
        P("7. Second key set (Ctrl+Alt+Shift+PgDn): Master 48 -> 44", master.Value == 44, $"master {master.Value}");

        Press(17, 18, 16, 36);                                     // ... and its click
        P("8. Second key set click: back to Front / Rear", dial.Mode == V8Dial.Target.FrontRear, "");

        // 99 plus two turns of 4 would be 107, so reaching exactly 100 shows the value is clamped.
        rear.Value = 99;
        Press(125);
        Press(125);
        P("9. Stops at the end (99 -> 100, not past)", rear.Value == 100, $"rear {rear.Value}");

        rear.Value = 1;
        Press(124);
        Press(124);
        P("10. Stops at the start (1 -> 0)", rear.Value == 0, $"rear {rear.Value}");

        var page = (Dictionary<string, object>)dial.PageState();
        P("11. Page state", (string)page["mode"] == "fr" && (int)page["keys"] == 6, $"mode {page["mode"]}, keys {page["keys"]}");

        var released = dial.Release();
        P("12. After close all keys are released (unregistered, no key pressed)", released == 6, $"released {released}");
        dial.Dispose();

        // Runs before Held so the header shows only modifiers that stay down even after their
        // release.
        ReleaseModifiers();
        lines.Insert(0, $"CalvaTo V8.4 dial test {DateTime.Now:yyyy-MM-dd HH:mm:ss}\nRESULT: {(pass ? "PASS" : "FAIL")}{Sent}  modifiers still held after test: [{Held()}]\n");
        File.WriteAllLines(Path.Combine(outDir, "dial-test.txt"), lines);
        return pass ? 0 : 1;
    }
}
