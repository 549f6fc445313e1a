namespace CalvaTo;

// V8-06 silent test: the focus recorder, which notes in a log file every time the
// foreground window changes and flags a focus loss of the game, above all when
// CalvaTo itself takes the foreground.
// All through real code shapes: the pure classifier by lines from canned inputs,
// then a real recorder writing a real file. No sound, no window, no game.
internal static class V8FocusTest
{
    /// <summary>
    /// Returns 0 only when every check passed and 1 otherwise, so a caller can use it as an exit
    /// code.
    /// </summary>
    internal static int Run(string outDir)
    {
        Directory.CreateDirectory(outDir);
        var lines = new List<string>();
        int pass = 0, fail = 0;
        void Check(string name, bool ok, string detail = "")
        {
            lines.Add((ok ? "PASS " : "FAIL ") + name + (detail.Length > 0 ? " (" + detail + ")" : ""));
            if (ok) pass++; else fail++;
        }

        // The watch remembers the previous foreground between Line calls, so each case below
        // depends on the one before it and their order matters.
        var watch = FocusWatch.ForTest(Path.Combine(outDir, "unused.log"));

        // The first window seen: nobody had focus, nothing to point out.
        string first = watch.Line("AssettoCorsaEVO", 100, cloaked: true, fullScreen: false);
        // "<<<" is the mark every flagged line carries, so its absence means nothing was flagged.
        Check("game takes the foreground: no loss flagged", !first.Contains("<<<"), first);

        // The exact freeze shape: the game steps aside for a full-screen,
        // uncloaked CalvaTo window.
        string stolen = watch.Line("CalvaTo", 200, cloaked: false, fullScreen: true);
        Check("game -> CalvaTo: flagged as LOST FOCUS TO CALVATO",
            stolen.Contains("AssettoCorsaEVO LOST FOCUS TO CALVATO"), stolen);

        // Moving within the process that took it points out nothing new.
        string calm = watch.Line("CalvaTo", 200, cloaked: false, fullScreen: true);
        Check("CalvaTo -> CalvaTo: nothing new flagged", !calm.Contains("<<<"), calm);

        // A different program stealing it says a different thing.
        watch.Line("AssettoCorsaEVO", 100, cloaked: true, fullScreen: false);
        string other = watch.Line("Discord", 300, cloaked: false, fullScreen: false);
        Check("game -> another program: flagged as lost focus",
            other.Contains("AssettoCorsaEVO lost focus") && !other.Contains("CALVATO"), other);

        // Moving between the game's own windows is not a loss at all.
        watch.Line("AssettoCorsaEVO", 100, cloaked: true, fullScreen: false);
        string within = watch.Line("AssettoCorsaEVO", 100, cloaked: true, fullScreen: false);
        Check("game -> game (another of its windows): not flagged", !within.Contains("<<<"), within);

        // The page's own renderer steals it too: the same words are flagged.
        string page = watch.Line("msedgewebview2", 400, cloaked: false, fullScreen: true);
        Check("game -> CalvaTo's page process: flagged as CalvaTo",
            page.Contains("LOST FOCUS TO CALVATO"), page);

        // And with a full-screen CalvaTo window that is cloaked.
        watch.Line("AssettoCorsaEVO", 100, cloaked: true, fullScreen: false);
        string full = watch.Line("CalvaTo", 200, cloaked: true, fullScreen: true);
        Check("game -> a full-screen CalvaTo window: still flagged",
            full.Contains("LOST FOCUS TO CALVATO"), full);

        // The file itself, written for real: start header, a note, the close line.
        string path = Path.Combine(outDir, "focus.log");
        // A log left from an earlier run could satisfy the checks below, so it is removed first.
        if (File.Exists(path)) File.Delete(path);
        using (var w = FocusWatch.Start(path))
        {
            Check("recorder starts", w != null);
            // Note is static and writes through Current, so Current points at this recorder only
            // for the call.
            FocusWatch.Current = w;
            FocusWatch.Note("routing started to under (shaker x5)");
            FocusWatch.Current = null;
        }
        // A missing file becomes empty text, which fails every content check instead of throwing.
        string text = File.Exists(path) ? File.ReadAllText(path) : "";
        Check("log has the start header with the hook on",
            text.Contains("started") && text.Contains("(hook on)"));
        Check("log lists the playback devices", text.Contains("Playback devices on:"));
        Check("log has CalvaTo's own notes",
            text.Contains("CalvaTo: routing started to under (shaker x5)"));
        // The close line is written when the using block disposes the recorder.
        Check("log has the close line", text.Contains("CalvaTo closed"));
        Check("no window titles are recorded (process names only)",
            !text.Contains("title", StringComparison.OrdinalIgnoreCase));

        lines.Insert(0, $"V8-06 focus recorder test (silent): {pass} passed, {fail} failed");
        File.WriteAllLines(Path.Combine(outDir, "focus-test.txt"), lines);
        return fail == 0 ? 0 : 1;
    }
}
