using System.Reflection;

namespace CalvaTo;

/// CalvaTo 8.6.1, the Bass shaker knob rule (ShakerRule):
///
///   which level the knob drives (the fifth speaker's in Standard, the underseat's with the
///   Source muted), what it shows (clamped, 0 while the shaker is muted in Standard), what
///   Reset sets in each mode, that the page state carries the same rule, that every level
///   the rule names is a real MainForm slider, and that the knob opens no louder than 50 %.
///   Every case prints PASS / FAIL; the exit code carries the result.
internal static class V861KnobRuleTest
{
    private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

    private static T F<T>(object o, string name) => (T)o.GetType().GetField(name, Any)!.GetValue(o)!;

    internal static int Run(string outDir)
    {
        var lines = new List<string>();
        int pass = 0, fail = 0;
        void Check(string name, bool ok, string detail = "") { lines.Add((ok ? "PASS" : "FAIL") + " " + name + (detail.Length > 0 ? " (" + detail + ")" : "")); if (ok) pass++; else fail++; }

        var dir = Path.Combine(Path.GetTempPath(), "calvato-knob-rule-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            // Which level the knob drives.
            Check("Standard: the knob drives the fifth speaker's level", ShakerRule.KnobField(false) == ShakerRule.FifthLevel);
            Check("Muted Source: the knob drives the underseat level", ShakerRule.KnobField(true) == ShakerRule.UnderseatLevel);

            // What the knob shows.
            Check("Standard: the knob shows the fifth level", ShakerRule.KnobValue(false, 30, 70) == 30, $"{ShakerRule.KnobValue(false, 30, 70)}");
            Check("Muted Source: the knob shows the underseat level", ShakerRule.KnobValue(true, 30, 70) == 70, $"{ShakerRule.KnobValue(true, 30, 70)}");
            Check("Standard, shaker muted: the knob shows 0", ShakerRule.KnobValue(false, 30, 70, shakerMute: true) == 0);
            Check("Muted Source: the fifth MUTE does not zero the knob (it drives the underseat)", ShakerRule.KnobValue(true, 30, 70, shakerMute: true) == 70);
            Check("the knob value is clamped to 0-100", ShakerRule.KnobValue(false, 130, 0) == 100 && ShakerRule.KnobValue(true, 0, -5) == 0);

            // What Reset sets.
            var standard = ShakerRule.ResetLevels(false).ToDictionary(r => r.Field, r => r.Level);
            var muted = ShakerRule.ResetLevels(true).ToDictionary(r => r.Field, r => r.Level);
            Check("Standard Reset: Bass shaker 50, Underseat 75, Master 50",
                standard.TryGetValue(ShakerRule.FifthLevel, out var f) && f == 50 && standard[ShakerRule.UnderseatLevel] == 75 && standard["masterVolumeSlider"] == 50);
            Check("Muted Source Reset: the underseat (the knob) 50, the fifth level left alone",
                muted[ShakerRule.UnderseatLevel] == 50 && !muted.ContainsKey(ShakerRule.FifthLevel));
            Check("the Reset prompts say what Reset sets", ShakerRule.ResetText(false).Contains("Underseat 75") && !ShakerRule.ResetText(true).Contains("75"));

            // Every level the rule names is a MainForm slider: a rename there must be made here too.
            string[] named = ShakerRule.ResetLevels(false).Concat(ShakerRule.ResetLevels(true)).Select(r => r.Field)
                .Append(ShakerRule.FifthLevel).Append(ShakerRule.UnderseatLevel).Distinct().ToArray();
            string[] missing = named.Where(n => typeof(MainForm).GetField(n, Any)?.FieldType != typeof(TrackBar)).ToArray();
            Check("every level the rule names is a MainForm slider", missing.Length == 0, string.Join(",", missing));

            // The page state carries the same rule.
            foreach (bool m in new[] { false, true })
            {
                var page = ShakerRule.PageState(m);
                var reset = ((object[])page["reset"]).Cast<object[]>().Select(x => ((string)x[0], (int)x[1])).ToArray();
                Check($"page state ({(m ? "Muted Source" : "Standard")}): knob, its label, Reset and its prompt follow the rule",
                    (string)page["knob"] == ShakerRule.KnobField(m)
                    && (string)page["knobLabel"] == (m ? "verticalVolumeValue" : "fifthLevelValue")
                    && reset.SequenceEqual(ShakerRule.ResetLevels(m))
                    && (string)page["resetText"] == ShakerRule.ResetText(m));
            }

            // The knob opens no louder than 50 %, whatever was saved; a quieter level opens as saved.
            SettingsStore.DirectoryOverride = dir;
            string settingsPath = Path.Combine(dir, "settings.json");
            (int Fifth, int Under) Open(int fifth, int under, string? capture)
            {
                var layout = SpeakerLayouts.Legacy(new UserSettings { VerticalLevel = under });
                layout.Add(new PhysicalOutputSetting { Id = ShakerRule.FifthId, Name = "Additional Output", Role = "Additional", GainPercent = fifth });
                SettingsStore.SaveTo(settingsPath, new UserSettings { LayoutVersion = SpeakerLayouts.CurrentVersion, Outputs = layout, VerticalLevel = under, CaptureSourceDeviceId = capture });
                using var form = new MainForm(null, true, null, null) { ShowInTaskbar = false };
                return (F<TrackBar>(form, ShakerRule.FifthLevel).Value, F<TrackBar>(form, ShakerRule.UnderseatLevel).Value);
            }
            var loud = Open(80, 80, null);
            Check("Standard, saved Bass shaker 80: opens at 50; the underseat 80 is not the knob and stays", loud == (50, 80), $"{loud}");
            var quiet = Open(30, 80, null);
            Check("Standard, saved Bass shaker 30: opens at 30 (never raised)", quiet.Fifth == 30, $"{quiet}");
            var mutedOpen = Open(80, 80, "{0.0.1.00000000}.{calvato-muted-source}");
            Check("Muted Source, saved underseat 80: opens at 50; the fifth level 80 stays", mutedOpen == (80, 50), $"{mutedOpen}");
        }
        catch (Exception ex) { Check("test ran to the end", false, ex.GetBaseException().Message); }
        SettingsStore.DirectoryOverride = null;
        try { Directory.Delete(dir, true); } catch { }

        lines.Insert(0, $"CalvaTo 8.6.1 knob rule test (silent): {pass}/{pass + fail}");
        Directory.CreateDirectory(outDir);
        File.WriteAllLines(Path.Combine(outDir, "knob-rule-test.txt"), lines);
        return fail == 0 ? 0 : 1;
    }
}
