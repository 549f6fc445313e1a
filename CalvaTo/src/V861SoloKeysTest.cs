using System.Reflection;

namespace CalvaTo;

/// CalvaTo 8.6.1, SOLO from the dial keys:
///
///   F16 / F17 / F18 are registered without auto-repeat and stand for SOLO rear left, centre
///   (the under row) and rear right; a press SOLOs that speaker on the real form, one at a time
///   as the SOLO buttons do, a second press turns it off, and the page is told each time.
///   The keys are not registered with Windows: the dial's own press handler is driven, so the
///   run needs no hotkeys. Every case prints PASS / FAIL; the exit code carries the result.
internal static class V861SoloKeysTest
{
    private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    private static T F<T>(object o, string name) => (T)o.GetType().GetField(name, Any)!.GetValue(o)!;

    internal static int Run(string outDir)
    {
        var lines = new List<string>();
        int pass = 0, fail = 0;
        void Check(string name, bool ok, string detail = "") { lines.Add((ok ? "PASS" : "FAIL") + " " + name + (detail.Length > 0 ? " (" + detail + ")" : "")); if (ok) pass++; else fail++; }

        var dir = Path.Combine(Path.GetTempPath(), "calvato-solo-keys-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            // The key table: hotkey id / 10 is the action it triggers.
            var keys = ((int Id, uint Mods, uint Vk)[])typeof(V8Dial).GetField("Keys", Any)!.GetValue(null)!;
            foreach (var (vk, action) in new[] { (0x7Fu, V8Dial.Action.SoloRearLeft), (0x80u, V8Dial.Action.SoloCentre), (0x81u, V8Dial.Action.SoloRearRight) })
            {
                var key = keys.FirstOrDefault(k => k.Vk == vk && k.Mods == 0x4000);
                Check($"F{vk - 0x6F} is registered without repeat for {action}", key.Id / 10 == (int)action, $"id {key.Id}");
            }

            SettingsStore.DirectoryOverride = dir;
            SettingsStore.SaveTo(Path.Combine(dir, "settings.json"), new UserSettings());
            using var form = new MainForm(null, true, null, null) { ShowInTaskbar = false };
            _ = form.Handle;
            form.GetType().GetMethod("RefreshDevices", Any)!.Invoke(form, null);
            var src = F<ComboBox>(form, "sourceBox").SelectedItem as AudioEndpoint;
            var boxes = new[] { "leftBox", "rightBox", "underseatBox" }.Select(n => F<ComboBox>(form, n)).ToArray();
            var outs = boxes[0].Items.OfType<AudioEndpoint>().Where(e => src == null || e.Device.ID != src.Device.ID).ToList();
            if (src == null || outs.Count < 3) { lines.Add($"SKIP needs a Source and 3 other output devices, found {outs.Count}"); }
            else
            {
                for (int i = 0; i < boxes.Length; i++)
                    boxes[i].SelectedItem = boxes[i].Items.OfType<AudioEndpoint>().First(e => e.Device.ID == outs[i].Device.ID);
                Application.DoEvents();
                int pushes = 0;
                form.EnableDial(() => pushes++, register: false);
                var dial = form.DialForTest!;
                string[] solos = ["frontSolo", "rearLeftSolo", "rearRightSolo", "verticalSolo", "additionalSolo"];
                string On() => string.Join(",", solos.Where(s => F<CheckBox>(form, s).Checked));
                void Press(V8Dial.Action a) { dial.Dial(a); Application.DoEvents(); }

                Press(V8Dial.Action.SoloRearLeft);
                Check("F16: SOLO rear left, the page told", On() == "rearLeftSolo" && pushes == 1, $"{On()}, pushes {pushes}");
                Press(V8Dial.Action.SoloCentre);
                Check("F17: SOLO moves to centre (the under row), rear left off", On() == "verticalSolo" && pushes == 2, $"{On()}, pushes {pushes}");
                Press(V8Dial.Action.SoloRearRight);
                Check("F18: SOLO moves to rear right", On() == "rearRightSolo", On());
                Press(V8Dial.Action.SoloRearRight);
                Check("F18 again: SOLO off, every speaker plays", On() == "" && pushes == 4, $"{On()}, pushes {pushes}");
                Check("the SOLO keys leave the dial's mode alone", dial.Mode == V8Dial.Target.FrontRear, $"{dial.Mode}");
            }
        }
        catch (Exception ex) { Check("test ran to the end", false, ex.GetBaseException().Message); }
        SettingsStore.DirectoryOverride = null;
        try { Directory.Delete(dir, true); } catch { }

        lines.Insert(0, $"CalvaTo 8.6.1 SOLO keys test (silent): {pass}/{pass + fail}");
        Directory.CreateDirectory(outDir);
        File.WriteAllLines(Path.Combine(outDir, "solo-keys-test.txt"), lines);
        return fail == 0 ? 0 : 1;
    }
}
