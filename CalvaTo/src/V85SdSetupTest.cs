/*
 * Runs a headless self-check of the Source Delay setup decision and request flow, then writes a
 * PASS/FAIL report. Run first checks GuidOf and the pure Decide table. It then replaces
 * SourceDelaySetup's Ask, Tell, Execute, ReadEndpoint, WriteDelay and NameOf hooks with local
 * closures that share the captured patch, delay and counter variables, so each RequestOutcome call
 * can be traced by what those closures saw. Most scenarios start with the local E. A few skip it
 * on purpose so the session remembers the previous answer. The real-executor counter difference is
 * checked after the final reset, before the report file is written and the exit code returned.
 */
using System.Text.Json;
using static CalvaTo.SourceDelaySetup;

namespace CalvaTo;

/// <summary>
/// Headless check of the in-app Source Delay setup. Every executor and
/// every dialog here is a seam: the elevated setup never runs, no file is
/// installed, no audio device is touched, no UI is shown. The real executor
/// path is awaited on by nothing in this file — SourceDelaySetup.RealExecutorCalls
/// is asserted to stay 0, so a regression that runs the real thing fails the test.
/// </summary>
internal static class V85SdSetupTest
{
    /// <summary>
    /// Tv and TvNew have different guids but get the same friendly name from the NameOf hook in E,
    /// which is how the re-created-Source case is modelled; Laptop gets a different name.
    /// </summary>
    private const string Tv = @"{0.0.0.00000000}.{11111111-1111-1111-1111-111111111111}"; // Source (HDMI)
    private const string TvNew = @"{0.0.0.00000000}.{22222222-2222-2222-2222-222222222222}"; // Source re-created by HDMI
    private const string Laptop = @"{0.0.0.00000000}.{33333333-3333-3333-3333-333333333333}"; // Speakers

    /// <summary>
    /// Shorthand used both to build expected values and to compare ids, so checks compare guids
    /// rather than full id strings.
    /// </summary>
    private static string G(string id) => SourceDelaySetup.GuidOf(id);

    /// <summary>
    /// Returns 0 when every check passed and 1 otherwise; outDir receives sd-setup-test.txt.
    /// </summary>
    internal static int Run(string outDir)
    {
        Directory.CreateDirectory(outDir);
        var lines = new List<string>();
        var pass = true;
        // Check records a result and never throws, so one failed assertion does not stop later
        // cases; because of the &= pass stays false once any check fails.
        void Check(string name, bool ok) { pass &= ok; lines.Add((ok ? "PASS" : "FAIL") + "  " + name); }

        // Snapshot taken before any case so the final check counts only calls made during this
        // run.
        var realBefore = SourceDelaySetup.RealExecutorCalls;
        try
        {
            // GuidOf: full MMDevice id and bare guid come out the same
            Check("GuidOf full MMDevice id", G(Tv) == "{11111111-1111-1111-1111-111111111111}");
            // The expected value shows a bare braced guid is accepted too and comes back
            // lower-cased: the trailing A returns as a.
            Check("GuidOf bare guid (registry Endpoint value), upper case",
                SourceDelaySetup.GuidOf("{11111111-1111-1111-1111-11111111111A}")
                == "{11111111-1111-1111-1111-11111111111a}");
            Check("GuidOf rejects junk / null", SourceDelaySetup.GuidOf("not a device") == null
                && SourceDelaySetup.GuidOf(null) == null);

            // Decide: every offer rule, with the table as the spec
            var cases = new (string name, string? patch, string? device, bool muted, int requested, Kind kind, PatchStep step)[]
            {
                ("patch missing, 12 ms -> Offer install", null, Tv, false, 12, Kind.Offer, PatchStep.Install),
                ("patch on Source, 12 ms -> AlreadyOk", G(Tv), Tv, false, 12, Kind.AlreadyOk, PatchStep.Install),
                ("patch on another output, 12 ms -> Offer move", G(Laptop), Tv, false, 12, Kind.Offer, PatchStep.Move),
                ("Source re-created (same name, new id), patch on old id -> Offer move", G(Tv), TvNew, false, 12, Kind.Offer, PatchStep.Move),
                ("Muted Source, patch missing -> Nothing", null, Tv, true, 12, Kind.Nothing, PatchStep.Install),
                ("Muted Source, patch elsewhere -> Nothing", G(Laptop), Tv, true, 12, Kind.Nothing, PatchStep.Install),
                ("delay 0, patch missing -> Nothing", null, Tv, false, 0, Kind.Nothing, PatchStep.Install),
                ("delay 0, patch elsewhere -> Nothing", G(Laptop), Tv, false, 0, Kind.Nothing, PatchStep.Install),
                ("negative delay -> Nothing", null, Tv, false, -5, Kind.Nothing, PatchStep.Install),
                ("no Source device -> Nothing", null, null, false, 12, Kind.Nothing, PatchStep.Install),
                ("1 ms is on (boundary) -> Offer", null, Tv, false, 1, Kind.Offer, PatchStep.Install),
                ("patch value is a stale junk string -> Offer install", "garbage", Tv, false, 12, Kind.Offer, PatchStep.Install),
            };
            foreach (var c in cases)
            {
                var d = Decide(c.patch, c.device, c.muted, c.requested);
                // Step and DeviceGuid are compared only when the kind is Offer, so the step column
                // is not checked for other kinds; for an Offer the guid must be that of the device
                // passed in, e.g. TvNew's guid in the re-created row, not the old patch's.
                var ok = d.Kind == c.kind && (d.Kind != Kind.Offer || (d.Step == c.step && d.DeviceGuid == G(c.device)));
                Check("Decide: " + c.name, ok);
            }

            // RequestOutcome with the four yes/no cases
            Outcome o;
            // patch is what ReadEndpoint returns and delay is what WriteDelay stores; the closures
            // in E read and write these captured locals, so assigning patch right after E() sets
            // the starting state for the next call.
            string? patch = null;
            int? delay = null;
            int asks = 0, tells = 0, execs = 0;
            bool answer = true;
            RunResult execResult = new RunResult(true);
            string lastAsk = "", lastTell = "";
            (string, int) lastExec = default;

            // E reinstalls every hook and resets the counters, delay, answer, execResult and the
            // last texts, but not patch or lastExec; each scenario sets patch itself after calling
            // E.
            void E()
            {
                SourceDelaySetup.ResetForTest();
                SourceDelaySetup.Ask = (_, t) => { asks++; lastAsk = t; return answer; };
                SourceDelaySetup.Tell = (_, t) => { tells++; lastTell = t; };
                // A successful fake run sets patch to the guid it was given, so later ReadEndpoint
                // calls see the patch there; a failed RunResult leaves patch unchanged.
                SourceDelaySetup.Execute = (g, ms) =>
                {
                    execs++;
                    lastExec = (g, ms);
                    if (execResult.Ok) patch = g;
                    return execResult;
                };
                SourceDelaySetup.ReadEndpoint = () => patch;
                // Writing fails while no patch is present, which lets the failure cases check that
                // delay stays null.
                SourceDelaySetup.WriteDelay = ms =>
                {
                    if (patch == null) return false;
                    delay = ms;
                    return true;
                };
                // Tv and TvNew resolve to the same name, which the offer-text check after the
                // first install expects to see.
                SourceDelaySetup.NameOf = id => G(id) == G(TvNew) ? "LG TV" : G(id) == G(Tv) ? "LG TV" : "Speakers";
                asks = tells = execs = 0;
                delay = null;
                answer = true;
                execResult = new RunResult(true);
                lastAsk = lastTell = "";
            }

            E(); patch = null;
            o = RequestOutcome(null, Tv, false, 12);
            Check("first install: Yes -> Done, one offer, executor once with (Tv guid, 12)",
                o == Outcome.Done && asks == 1 && execs == 1 && lastExec.Item1 == G(Tv) && lastExec.Item2 == 12);
            Check("first install: offer text names the device and the permission + 2 s drop",
                lastAsk == "Set up Source Delay on LG TV? Windows will ask for permission; sound drops for about 2 seconds.");
            Check("first install: delay 12 written via the seam, no message", delay == 12 && tells == 0);
            // Runs without E, so the patch is already on Tv from the install above: asks and execs
            // stay at 1 and only delay changes, to 20.
            Check("Request() bool = true on success",
                Request(null, Tv, false, 20) == true && delay == 20 && asks == 1 && execs == 1);

            E(); patch = G(Tv);
            o = RequestOutcome(null, Tv, false, 30);
            Check("patch on Source: AlreadyOk, no offer, no executor, delay 30 written",
                o == Outcome.AlreadyOk && asks == 0 && execs == 0 && delay == 30);

            // An outdated patch on the current Source offers the setup again instead of
            // writing the box.
            {
                // The previous IsOutdated hook is saved and restored in finally, since later
                // sections expect the default behaviour.
                Func<bool> was = SourceDelayPatch.IsOutdated;
                try
                {
                    E(); patch = G(Tv);
                    SourceDelayPatch.IsOutdated = () => true;
                    o = RequestOutcome(null, Tv, false, 30);
                    Check("patch on Source but outdated: offer once, executor (Tv guid, 30), Done",
                        o == Outcome.Done && asks == 1 && execs == 1 && lastExec.Item1 == G(Tv) && lastExec.Item2 == 30 && delay == 30);

                    // The SourceDelayPatch endpoint hook is pointed at Tv's guid as well. The
                    // bridge's setup hook is replaced with one that only records the call and
                    // reports success, so the check sees which path the bridge took.
                    SourceDelayPatch.ReadEndpoint = () => G(Tv);
                    bool viaHook = false;
                    var prevHook = V7Bridge.SourceDelaySetupRequested;
                    V7Bridge.SourceDelaySetupRequested = (_, __, ___, ____) => { viaHook = true; return true; };
                    // Builds the request the bridge handles: op sourceDelay with value 30.
                    var api = JsonDocument.Parse("{\"op\":\"sourceDelay\",\"value\":30}").RootElement;
                    V7Bridge.SourceDelayResult br = V7Bridge.HandleSourceDelay(api, Tv, false, null);
                    Check("bridge: outdated patch on the Source -> goes through the setup offer, not a plain write",
                        viaHook && br == V7Bridge.SourceDelayResult.SetupDone);
                    V7Bridge.SourceDelaySetupRequested = prevHook;

                    // the same patch but the current APO: no offer, no executor, delay written
                    SourceDelayPatch.IsOutdated = () => false;
                    E(); patch = G(Tv);
                    Check("not outdated -> plain AlreadyOk again",
                        RequestOutcome(null, Tv, false, 31) == Outcome.AlreadyOk && execs == 0);
                }
                finally { SourceDelayPatch.IsOutdated = was; SourceDelayPatch.ResetSeams(); V7Bridge.ResetSourceDelaySetup(); }
            }

            // this Source is being re-created (HDMI on the TV re-inserts the device): the patch is
            // pinned to the old endpoint id and moves to the new one after a single offer
            E(); patch = G(Tv);
            // The patch is on Tv while the request names TvNew, so the single offer must move it
            // to TvNew's guid.
            o = RequestOutcome(null, TvNew, false, 12);
            Check("re-created Source: offer once, move to the NEW id, delay written",
                o == Outcome.Done && asks == 1 && lastExec.Item1 == G(TvNew) && patch == G(TvNew) && delay == 12);

            // Declining with the patch on Laptop and delay preset to 5 checks that a No changes
            // neither value.
            E(); patch = G(Laptop); answer = false; delay = 5;
            o = RequestOutcome(null, Tv, false, 12);
            Check("No: Declined, executor not run, plain message, Request() would say false",
                o == Outcome.Declined && execs == 0 && tells == 1 && lastTell.Contains("back to 0"));
            Check("No: the other output's patch is left alone (patch, delay unchanged)",
                patch == G(Laptop) && delay == 5);
            // No E here: the session remembers the No for Tv, so a second request must return
            // AskedBefore without asking or telling again.
            o = RequestOutcome(null, Tv, false, 15);
            Check("No, then again same device: no second offer, no message, AskedBefore",
                o == Outcome.AskedBefore && asks == 1 && tells == 1 && execs == 0);
            Check("Request() bool = false after No (box back to 0)",
                Request(null, Tv, false, 15) == false && asks == 1);
            answer = true;
            // TvNew has its own guid, so it gets its own offer: asks goes from 1 to 2, and execs
            // goes from 0 to 1 because the earlier No never ran the executor.
            o = RequestOutcome(null, TvNew, false, 15);
            Check("a different device in the same session gets its own single offer",
                o == Outcome.Done && asks == 2 && execs == 1);

            // A failed RunResult leaves patch null, so WriteDelay returns false and delay stays
            // null.
            E(); patch = null; execResult = new RunResult(false, "permission was not given");
            o = RequestOutcome(null, Tv, false, 12);
            Check("executor failure: Failed, plain message with the reason and 'back to 0'",
                o == Outcome.Failed && tells == 1 && lastTell.Contains("permission was not given") && lastTell.Contains("back to 0"));
            Check("executor failure: no delay written (patch missing)", delay == null);
            // Without E the failure is remembered, so asks and execs both stay at 1.
            o = RequestOutcome(null, Tv, false, 12);
            Check("executor failure: not offered again this session", o == Outcome.AskedBefore && asks == 1 && execs == 1);

            // A move failure with delay preset to 40 must end at 0; writing 0 succeeds because
            // patch is still on Laptop.
            E(); patch = G(Laptop); delay = 40; execResult = new RunResult(false, "the setup stopped with code 1");
            o = RequestOutcome(null, Tv, false, 12);
            Check("move failure: Failed, delay forced to 0, message", o == Outcome.Failed && delay == 0 && tells == 1);

            // The throwing executor counts the call before throwing, so execs == 1 shows it ran
            // and the exception did not escape RequestOutcome.
            var throwing = new Func<string, int, RunResult>((d, m) => { execs++; throw new InvalidOperationException("boom"); });
            E(); patch = null; Execute = throwing;
            o = RequestOutcome(null, Tv, false, 12);
            Check("executor throws: Failed + message, no crash", o == Outcome.Failed && tells == 1 && execs == 1);
            // Reports success without moving the patch, so ReadEndpoint still returns Laptop's
            // guid after the run and the outcome must be Failed with delay 0.
            var okNoPatch = new Func<string, int, RunResult>((d, m) => { execs++; return new RunResult(true); });
            E(); patch = G(Laptop); Execute = okNoPatch;
            o = RequestOutcome(null, Tv, false, 12);
            Check("executor ok but patch not on Source: Failed, message, delay 0",
                o == Outcome.Failed && tells == 1 && delay == 0);

            // not needed / busy / clamp
            E(); patch = null;
            Check("delay 0: NotNeeded, no offer", RequestOutcome(null, Tv, false, 0) == Outcome.NotNeeded && asks == 0);
            Check("Muted Source: NotNeeded, no offer", RequestOutcome(null, Tv, true, 12) == Outcome.NotNeeded && asks == 0);
            // This reuses the state after the two NotNeeded calls (patch null). The clamp shows in
            // both hooks: Execute receives 1000 and WriteDelay stores 1000 for a request of 1200.
            Check("1200 ms clamped to 1000 before the executor",
                RequestOutcome(null, Tv, false, 1200) == Outcome.Done && lastExec.Item2 == 1000 && delay == 1000);
            E(); patch = null;
            RunResult? inner = null; Outcome innerOut = Outcome.NotNeeded;
            // The inner call runs while the outer RequestOutcome is still inside Execute, so it
            // must come back Busy; the outer run then sets patch to its own guid d and returns
            // success.
            var nested = new Func<string, int, RunResult>((d, m) =>
            {
                execs++;
                // re-entrancy (a message pump running inside the dialog): a second request while one is in
                // flight is refused, not queued, and must not ask a second time
                innerOut = RequestOutcome(null, TvNew, false, 9);
                patch = d;                                        // then the outer run lands on its own device
                inner = new RunResult(true);
                return inner.Value;
            });
            Execute = nested;
            o = RequestOutcome(null, Tv, false, 12);
            Check("second request while one is running: Busy, no second offer",
                o == Outcome.Done && innerOut == Outcome.Busy && asks == 1);
            // Only substrings are checked: the offer text must not contain APO, and the failure
            // text with a null reason must not contain HKLM.
            Check("offer/failure texts plain (no codes, no 'APO', no 'HKLM')",
                !OfferText("X").Contains("APO") && !FailedText("X", null).Contains("HKLM"));
        }
        finally
        {
            // Called however the cases end, including when one throws.
            SourceDelaySetup.ResetForTest();
        }

        // Measured after the reset, so a real executor call made anywhere in the cases above is
        // counted.
        var realCalls = SourceDelaySetup.RealExecutorCalls - realBefore;
        Check($"nothing elevated: real executor calls = {realCalls}", realCalls == 0);

        var total = lines.Count;
        var failed = lines.Count(l => l.StartsWith("FAIL"));
        // The header is inserted at index 0 after counting, so total and failed include the
        // real-executor check but not the header.
        lines.Insert(0, $"CalvaTo 8.6.2 --sd-setup-test  {DateTime.Now:yyyy-MM-dd HH:mm:ss}  RESULT: {(pass ? "PASS" : "FAIL")}  ({total - failed}/{total})");
        File.WriteAllLines(Path.Combine(outDir, "sd-setup-test.txt"), lines);
        return pass ? 0 : 1;
    }
}
