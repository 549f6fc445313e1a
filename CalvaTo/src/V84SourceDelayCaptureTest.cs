/*
 * Runs a self-contained check of the Source Delay capture choice and writes a PASS/FAIL report
 * file, returning 0 when every check passes and 1 otherwise. It first walks every input
 * combination of the pure selector SourceDelayCapture.Select against rules restated inline. It
 * then drives a SourceDelayChangeWatch through timed observations to check when a capture change
 * asks for a restart. Finally it swaps the static seams on SourceDelayPatch and SourceDelayCapture
 * for lambdas to exercise the live paths, and restores them in finally blocks so later code sees
 * the real readers again.
 */
using System.Linq;
using System.Text.Json;

namespace CalvaTo;

static class V84SourceDelayCaptureTest
{
    const string Endpoint = "{11111111-2222-3333-4444-555555555555}";
    /// <summary>
    /// Dev ends with the same Endpoint string that the ReadEndpoint seam returns in the third
    /// section.
    /// </summary>
    const string Dev = "{0.0.0.00000000}." + Endpoint;

    internal static int Run(string outDir)
    {
        // Ok folds every result into pass with &=, so one failing check makes the whole run FAIL
        // and the exit code 1.
        Directory.CreateDirectory(outDir); var lines = new List<string>(); bool pass = true;
        void Ok(string name, bool ok) { pass &= ok; lines.Add((ok ? "PASS" : "FAIL") + "  " + name); }

        // 1. the whole decision table (8.6.2: Endpoint or Tap, never guessed silently)
        int cells = 0; bool table = true;
        // 2 × 5 × 2 × 3 = 60 cells; the delay values include -5 and 0 so that non-positive delays
        // are checked as off alongside 1, 20 and 1000.
        foreach (bool patchOn in new[] { false, true })
            foreach (int ms in new[] { -5, 0, 1, 20, 1000 })
                foreach (bool muted in new[] { false, true })
                    foreach (SourceDelayTapState tap in new[] { SourceDelayTapState.Alive, SourceDelayTapState.Missing, SourceDelayTapState.Stopped })
                    {
                        // Only these table calls pass rate 48000 and channels 2; most later Select
                        // calls omit them.
                        var s = SourceDelayCapture.Select(patchOn, ms, muted, tap, 48000, 2);
                        // A cell counts as in the patch only when the Source is not muted, the
                        // patch is on and the delay is above zero. For example, patchOn=true,
                        // ms=1000, muted=true gives Endpoint with an empty reason.
                        bool inPatch = !muted && patchOn && ms > 0;
                        var wantKind = !inPatch
                            ? SourceDelayCaptureKind.Endpoint
                            : tap == SourceDelayTapState.Alive ? SourceDelayCaptureKind.Tap : SourceDelayCaptureKind.Endpoint;
                        // Outside the patch the reason must be empty; inside it, each tap state
                        // has its own exact sentence, compared character for character.
                        string wantReason = !inPatch
                            ? ""
                            : tap == SourceDelayTapState.Alive
                                ? "Source Delay on — only the Source is held back; the extra speakers play everything on time"
                                : tap == SourceDelayTapState.Stopped
                                    ? "Source Delay: the patch is not running, so the extra speakers are late with the TV"
                                    : "Source Delay: the patch needs updating, so the extra speakers are late with the TV";
                        // UseTap must be true exactly when the expected kind is Tap, so a
                        // selection whose flag and kind disagree fails the cell.
                        bool cell = s.Kind == wantKind && s.Reason == wantReason && s.UseTap == (wantKind == SourceDelayCaptureKind.Tap);
                        // Each failing cell gets its own FAIL line with its inputs; passing cells
                        // add nothing and are summarised once below.
                        cells++; table &= cell; if (!cell) Ok($"table patchOn={patchOn} ms={ms} muted={muted} tap={tap}: want {wantKind}, got {s.Kind} '{s.Reason}'", false);
                    }
        // Reports the cell count that was actually visited, which should read 60.
        Ok($"decision table: all {cells} combinations follow the rules", table);
        Ok("the table has only Endpoint and Tap (no waiting state: never silent)",
            Enum.GetNames<SourceDelayCaptureKind>().SequenceEqual(new[] { "Endpoint", "Tap" }));
        Ok("Muted Source on, patch on Source at 300 ms, tap alive -> Endpoint, no text (unchanged)",
            SourceDelayCapture.Select(true, 300, true, SourceDelayTapState.Alive) == new SourceDelaySelection(SourceDelayCaptureKind.Endpoint, ""));
        Ok("patch not installed / on another output -> Endpoint, no text (exactly 8.4.1)",
            SourceDelayCapture.Select(false, 300, false, SourceDelayTapState.Alive) == new SourceDelaySelection(SourceDelayCaptureKind.Endpoint, ""));
        Ok("patch on Source at 0 ms (off) -> Endpoint, no text",
            SourceDelayCapture.Select(true, 0, false, SourceDelayTapState.Alive) == new SourceDelaySelection(SourceDelayCaptureKind.Endpoint, ""));
        { var s = SourceDelayCapture.Select(true, 1, false, SourceDelayTapState.Alive); Ok("patch on Source at 1 ms, tap alive -> Tap", s.Kind == SourceDelayCaptureKind.Tap); }
        { var s = SourceDelayCapture.Select(true, 20, false, SourceDelayTapState.Alive, 48000, 2); Ok("patch on Source at 20 ms, tap alive -> Tap (rears play everything on time)", s.Kind == SourceDelayCaptureKind.Tap && s.TapRate == 48000 && s.TapChannels == 2); }
        { var s = SourceDelayCapture.Select(true, 20, false, SourceDelayTapState.Missing);
          // Missing and Stopped both fall back to Endpoint, but each must carry its own reason
          // text.
          Ok("patch on Source at 20 ms, old patch without a tap -> Endpoint + 'the patch needs updating'",
              s.Kind == SourceDelayCaptureKind.Endpoint && s.Reason == "Source Delay: the patch needs updating, so the extra speakers are late with the TV"); }
        { var s = SourceDelayCapture.Select(true, 20, false, SourceDelayTapState.Stopped);
          Ok("patch on Source at 20 ms, tap there but stopped -> Endpoint + 'not running'",
              s.Kind == SourceDelayCaptureKind.Endpoint && s.Reason.Contains("not running")); }
        // Guards the two non-Alive tap states together: with the delay at 20 ms, neither may
        // produce an empty reason.
        Ok("every fallback with the delay on says why (never a silent fallback)",
            new[] { SourceDelayTapState.Missing, SourceDelayTapState.Stopped }
                .All(x => SourceDelayCapture.Select(true, 20, false, x).Reason.Length > 0));
        // exact short-part texts the drawer shows ("Source Delay on — ..." etc.)
        Ok("Tap status: short part (before ' — ') says Source Delay is on",
            "Source Delay on — only the Source is held back; the extra speakers play everything on time".Split(" — ")[0] == "Source Delay on");
        { var tap = SourceDelayCapture.Select(true, 20, false, SourceDelayTapState.Alive);
          // The Tap selection must set UseTap.
          Ok("Tap -> UseTap true", tap.UseTap);
          var off = SourceDelayCapture.Select(false, 0, false, SourceDelayTapState.Alive);
          // Checks both the plain Endpoint case and the Endpoint fallback with a reason, so UseTap
          // follows the kind, not the reason.
          bool needs = !off.UseTap && SourceDelayCapture.Select(true, 20, false, SourceDelayTapState.Missing).UseTap == false;
          Ok("Endpoint (any reason) -> UseTap false", needs); }

        // 2. restart rules (8.5.1: every change of the capture restarts; 8.6.2: the capture includes the tap format).
        //    The reason TEXT may differ without a restart (Endpoint-stopped -> Endpoint-needs-updating).
        var endpointA = SourceDelayCapture.Select(false, 0, false, SourceDelayTapState.Missing);
        // These three selections are all Endpoint but differ in reason; SameCapture must treat
        // them as equal.
        var endpointBReason = SourceDelayCapture.Select(true, 20, false, SourceDelayTapState.Missing);
        var endpointStopped = SourceDelayCapture.Select(true, 20, false, SourceDelayTapState.Stopped);
        var tapA = SourceDelayCapture.Select(true, 20, false, SourceDelayTapState.Alive, 48000, 2);
        // Same tap format as tapA (48000 Hz, 2 channels) but 400 ms instead of 20, so only the
        // delay differs.
        var tapSameFormat = SourceDelayCapture.Select(true, 400, false, SourceDelayTapState.Alive, 48000, 2);
        // Differs from tapA only in rate (44100), so SameCapture must report a different capture.
        var tapOtherRate = SourceDelayCapture.Select(true, 20, false, SourceDelayTapState.Alive, 44100, 2);
        Ok("same capture ignores the reason text (Endpoint vs Endpoint-needs-updating vs Endpoint-stopped)",
            endpointA.SameCapture(endpointBReason) && endpointA.SameCapture(endpointStopped));
        Ok("delay 20 -> 400 ms on the tap is the same capture (no restart)", tapA.SameCapture(tapSameFormat));
        Ok("the tap at another rate is a different capture (restart in the new format)", !tapA.SameCapture(tapOtherRate));

        // Observe returns true only after a changed capture has stayed the same for 1500 ms; Apply
        // records the capture the stream is built with.
        var w = new SourceDelayChangeWatch(debounceMs: 1500);
        // baseline = what the stream is built with; nothing applied yet = no restart asked even far in the future
        Ok("nothing applied (Wired Stereo off): never asks for a restart", !w.Observe(tapA, 0) && !w.Observe(tapA, 5000));
        // Apply sets the baseline; before any Apply, Observe never asks for a restart at any time.
        w.Apply(endpointA);
        Ok("applied = what is still true: no restart", !w.Observe(endpointA, 10000) && !w.Observe(endpointBReason, 20000));
        // Trace: the change is first seen at 30000; at 31000 only 1000 ms have passed; at 31500
        // the full 1500 ms have passed, so Observe returns true.
        Ok("delay goes 0 -> 20 with the tap: not at once (debounce starts)", !w.Observe(tapA, 30000));
        Ok("still there after 1.0 s: still waiting", !w.Observe(tapA, 31000));
        Ok("still there after 1.5 s: restart on the tap", w.Observe(tapA, 31500));
        // Observe keeps returning true until Apply records the new capture, so a caller that skips
        // one restart does not lose it.
        Ok("if the caller does not apply yet, it keeps asking (no lost change)", w.Observe(tapA, 32500));
        w.Apply(tapA);
        Ok("after the restart: quiet (delay changes on the tap need no restart)", !w.Observe(tapA, 33000) && !w.Observe(tapSameFormat, 40000));
        // flap: the value goes back inside 1.5 s = no restart at all
        Ok("flap: tap gone 0.5 s -> no restart", !w.Observe(endpointStopped, 50000) && !w.Observe(endpointStopped, 50500));
        // Seeing the applied capture again clears the pending change.
        Ok("flap: back -> pending cleared, no restart", !w.Observe(tapA, 51000));
        // The count restarts at 51500: 52900 is 1400 ms in (false) and 53000 is 1500 ms in (true).
        Ok("flap: gone again, the 1.5 s count starts over", !w.Observe(endpointStopped, 51500) && !w.Observe(endpointStopped, 52900) && w.Observe(endpointStopped, 53000));
        w.Apply(tapA);
        // a different change while the count runs: the count restarts on the newest value
        Ok("a different change mid-count restarts the count (stopped -> new format)",
            !w.Observe(endpointStopped, 60000) && !w.Observe(tapOtherRate, 61000) && !w.Observe(tapOtherRate, 62400) && w.Observe(tapOtherRate, 62500));
        w.Apply(tapOtherRate);
        Ok("delay to 0 ms (Tap -> Endpoint) -> restart after 1.5 s", !w.Observe(endpointA, 80000) && w.Observe(endpointA, 81500));
        w.Apply(endpointA);
        // A reason-only difference is the same capture, so even 9 s later nothing fires.
        Ok("Endpoint -> Endpoint-needs-updating (reason only): no restart", !w.Observe(endpointBReason, 90000) && !w.Observe(endpointBReason, 99000));
        // storm guard: the capture keeps flipping every second; a restart never fires faster than every 1.5 s
        int restarts = 0;
        w.Apply(endpointA);
        // Sixty observations one second apart alternate endpointA (the applied value, which clears
        // the pending change) and tapA (which starts a new count). No count ever reaches 1500 ms,
        // so restarts must stay 0.
        for (long t = 100000; t < 160000; t += 1000)
        {
            var v = (t / 1000) % 2 == 0 ? endpointA : tapA;
            if (w.Observe(v, t)) { restarts++; w.Apply(v); }
        }
        Ok($"storm guard: a state flipping every second for 60 s causes no restart (restarts: {restarts})", restarts == 0);
        // Reset (stopped / Spatial / failure)
        w.Reset();
        // After Reset, even a capture that differs from every earlier Apply and persists for 10 s
        // asks for no restart.
        Ok("Reset (stopped / Spatial / failure): no restart asked afterwards", !w.Observe(tapOtherRate, 200000) && !w.Observe(tapOtherRate, 210000));

        // 3. the live capture (App) and the real snapshot (V7/V8), with the patch seams.
        //    V8.5: delay 0 writes nothing and shows the red 0 ms box.
        var oldWrite = SourceDelayPatch.WriteDelay; var oldRunning = SourceDelayPatch.ReadRunning;
        try
        {
            int writes = 0;
            // Counts every call instead of writing, so the check below can show that a 0 delay
            // writes nothing.
            SourceDelayPatch.WriteDelay = (int _) => { writes++; return true; };
            SourceDelayPatch.ReadRunning = () => true;
            SourceDelayPatch.ReadEndpoint = () => Endpoint;
            // The patch reads as on this endpoint with delay 0, which must select Endpoint with no
            // status text.
            SourceDelayPatch.ReadDelay = () => 0;
            Ok("V8.5: no --source-delay flag any more (SourceDelayPatch has no OptIn)",
                typeof(SourceDelayPatch).GetField("OptIn", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static) == null);
            Ok("V8.5 delay 0, patch on Source -> Endpoint capture, no status text (exactly 8.4.1)",
                SourceDelayCapture.Current(Dev, false) == new SourceDelaySelection(SourceDelayCaptureKind.Endpoint, "")
                && SourceDelayPatch.StatusNote(SourceDelayPatch.ActiveMs(Dev, false), "") == "");
            // The snapshot is read by key and cast, so a missing key or a different value type
            // throws instead of failing the check.
            var snap = V7Bridge.SourceDelayState(Dev, false);
            Ok("V8.5 delay 0: red box shown at 0 (snapshot on false, ms 0, needsSetup false)",
                (bool)snap["on"] == false && (int)snap["ms"] == 0 && (bool)snap["needsSetup"] == false);
            // no patch -> Endpoint, no text, box at 0
            SourceDelayPatch.ReadEndpoint = () => null; SourceDelayPatch.ReadDelay = () => null;
            Ok("V8.5 delay 0, no patch -> Endpoint, box at 0",
                SourceDelayCapture.Current(Dev, false) == new SourceDelaySelection(SourceDelayCaptureKind.Endpoint, "")
                && (int)V7Bridge.SourceDelayState(Dev, false)["ms"] == 0);
            // 8.5: entering 0 in the box is Off; nothing is written
            {
                // A request with value 0, disposed at the end of this block by using.
                using var doc = JsonDocument.Parse("{\"op\":\"sourceDelay\",\"value\":0}");
                var r = V7Bridge.HandleSourceDelay(doc.RootElement, Dev, false, owner: null);
                Ok("V8.5 delay 0, no patch: entering 0 is Off and writes nothing",
                    r == V7Bridge.SourceDelayResult.Off);
                Ok($"V8.5 delay 0: the patch's registry key is never written (writes: {writes}; no 12 ms default)", writes == 0);
            }
        }
        finally { SourceDelayPatch.ResetSeams(); SourceDelayPatch.WriteDelay = oldWrite; SourceDelayPatch.ReadRunning = oldRunning; V7Bridge.ResetSourceDelaySetup(); }

        // 4. the clock SELECTION: the App clock (captured output + shared patch state + the tap when that patch
        //    is there), with substitutable seams, so this runs without COM and without audio. ReadTap with a
        //    nonexistent name never opens the real tap, so "alive" is faked with numbers.
        try
        {
            // tapLooks counts ReadTap calls so the check can show that the tap is not read while
            // the delay is off.
            int tapLooks = 0;
            (bool patch, int ms) patch = (false, 0);
            (SourceDelayTapState tap, int rate, int channels) tapNow = (SourceDelayTapState.Alive, 48000, 2);
            // The lambdas capture the locals patch and tapNow, so each later reassignment changes
            // what Current reads without resetting the seams.
            SourceDelayCapture.ReadPatch = _ => patch;
            SourceDelayCapture.ReadTap = () => { tapLooks++; return tapNow; };
            Ok("Current: Muted Source -> Endpoint, no text", SourceDelayCapture.Current("tv", mutedSourceOn: true) == new SourceDelaySelection(SourceDelayCaptureKind.Endpoint, ""));
            Ok("Current: patch not on this Source -> Endpoint, no text", SourceDelayCapture.Current("tv", mutedSourceOn: false) == new SourceDelaySelection(SourceDelayCaptureKind.Endpoint, ""));
            patch = (true, 0);
            Ok("Current: patch on Source at 0 ms -> Endpoint, no text", SourceDelayCapture.Current("tv", mutedSourceOn: false) == new SourceDelaySelection(SourceDelayCaptureKind.Endpoint, ""));
            // Holds only while every earlier Current call in this block had mutedSourceOn true,
            // the patch off or the delay at 0.
            Ok($"Current: with the delay off the tap is not even looked at (looks: {tapLooks})", tapLooks == 0);
            patch = (true, 25);
            var live = SourceDelayCapture.Current("tv", mutedSourceOn: false);
            Ok("Current: 25 ms, tap alive -> Tap with the tap's format", live.Kind == SourceDelayCaptureKind.Tap && live.TapRate == 48000 && live.TapChannels == 2);
            tapNow = (SourceDelayTapState.Missing, 0, 0);
            Ok("Current: 25 ms, no tap -> Endpoint + needs updating",
                SourceDelayCapture.Current("tv", mutedSourceOn: false) == new SourceDelaySelection(SourceDelayCaptureKind.Endpoint, "Source Delay: the patch needs updating, so the extra speakers are late with the TV"));
            tapNow = (SourceDelayTapState.Stopped, 48000, 2);
            Ok("Current: 25 ms, tap stopped -> Endpoint + not running",
                SourceDelayCapture.Current("tv", mutedSourceOn: false) == new SourceDelaySelection(SourceDelayCaptureKind.Endpoint, "Source Delay: the patch is not running, so the extra speakers are late with the TV"));
            // the live tap read (the seam the restarting watch calls): a name that does not exist reads Missing
            SourceDelayCapture.ResetSeams(); SourceDelayTap.Name = $@"Local\CalvaToSdCaptureTest-{Environment.ProcessId}-none";
            Ok("live tap look (test name, nothing there) -> Missing", SourceDelayCapture.ReadTap().Item1 == SourceDelayTapState.Missing);
        }
        finally { SourceDelayCapture.ResetSeams(); SourceDelayTap.Name = @"Global\CalvaToSourceDelayTap"; }

        // The counts are taken before the header is inserted, so the header line itself is not
        // counted as PASS or FAIL.
        lines.Insert(0, $"CalvaTo 8.6.2 --source-delay-capture-test  {DateTime.Now:yyyy-MM-dd HH:mm:ss}  RESULT: {(pass ? "PASS" : "FAIL")} ({lines.Count(l => l.StartsWith("PASS"))} passed, {lines.Count(l => l.StartsWith("FAIL"))} failed)");
        // Fixed second line stating that the run opened no device and played nothing.
        lines.Insert(1, "Silent: pure functions and test seams only; no audio device opened, nothing played, no window.");
        File.WriteAllLines(Path.Combine(outDir, "source-delay-capture-test.txt"), lines);
        // The exit code mirrors the RESULT field in the header.
        return pass ? 0 : 1;
    }
}
