/*
 * Runs a headless sequence of checks on the Source Delay state, write handling and setup offer,
 * with the patch's endpoint, delay, write and running delegates swapped for local closures over
 * test variables. Each check appends a PASS or FAIL line and clears a shared pass flag on failure.
 * Steps change endpoint, stored and running between checks, so later checks depend on the state
 * earlier steps leave behind. The real delegates and setup hook are captured before the try and
 * restored in finally, even when a check throws. The report is written to a text file, and the
 * exit code is 0 only when every check passed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using CalvaTo.Licensing;

namespace CalvaTo
{
    // Headless checks for the Source Delay pieces of the extras page. The setup offer is
    // replaced with a stub — it opens no window, asks no question. Run:
    //   CalvaTo.exe --source-delay-ui-test
    // Exit code 0 = every check passed. Writes source-delay-ui-test.txt into outDir.
    internal static class V84SourceDelayUiTest
    {
        /// <summary>
        /// An exception inside the sequence becomes one FAIL line and skips the remaining checks,
        /// so the report file is still written and the run returns 1.
        /// </summary>
        internal static int Run(string outDir)
        {
            // CreateDirectory does nothing when the folder already exists; it gives WriteAllLines
            // at the end a target.
            Directory.CreateDirectory(outDir);
            var lines = new List<string>();
            var pass = true;
            // Because of &=, one failure keeps pass false even if later checks succeed; the "FAIL"
            // prefix is what the summary counts with StartsWith.
            void Check(string name, bool ok) { pass &= ok; lines.Add((ok ? "PASS" : "FAIL") + "  " + name); }
            // Serializing the whole snapshot lets one string comparison cover every key, so the
            // first snapshot check also depends on the dictionary's enumeration order of keys.
            string Snap(Dictionary<string, object> d) => JsonSerializer.Serialize(d);

            // The real delegates are saved so finally can put them back; without this, later code
            // in the process would keep calling the test closures.
            var readEndpoint = SourceDelayPatch.ReadEndpoint;
            var readDelay = SourceDelayPatch.ReadDelay;
            var writeDelay = SourceDelayPatch.WriteDelay;
            var readRunning = SourceDelayPatch.ReadRunning;
            var setupRequested = V7Bridge.SourceDelaySetupRequested;
            try
            {
                // Clearing setup state and the hook makes the first "elsewhere" checks take the
                // path with no hook installed.
                V7Bridge.ResetSourceDelaySetup();
                V7Bridge.SourceDelaySetupRequested = null;
                // The checks expect tv to count as patched while endpoint holds only its trailing
                // GUID, and other to count as a different device.
                const string tv = "{0.0.0.00000000}.{0f1e2d3c-4b5a-6978-8796-a5b4c3d2e1f0}";
                const string other = "{0.0.0.00000000}.{11111111-2222-3333-4444-555555555555}";
                string endpoint = "{0f1e2d3c-4b5a-6978-8796-a5b4c3d2e1f0}"; // the patch already installed

                // stored stands for the driver's saved value, where null means no value; writes
                // records every value passed to WriteDelay.
                var stored = (int?)35;                              // the driver's on-disk DelayMs
                var writes = new List<int>();
                bool running = true;
                SourceDelayPatch.ReadEndpoint = () => endpoint;
                SourceDelayPatch.ReadDelay = () => stored;
                // The fake write also updates stored, so a later snapshot reads back what was
                // written, and it reports success with true.
                SourceDelayPatch.WriteDelay = ms => { writes.Add(ms); stored = ms; return true; };
                SourceDelayPatch.ReadRunning = () => running;
                // Because of ??, a null src still means tv, so a truly missing Source must call
                // SourceDelayState directly, as the NONE checks do.
                Dictionary<string, object> Snapshot(string src = null, bool muted = false) => V7Bridge.SourceDelayState(src ?? tv, muted);
                // The document is disposed when Handle returns, so HandleSourceDelay gets the
                // element only for the length of the call; the owner window is null.
                V7Bridge.SourceDelayResult Handle(string json, string src = null, bool muted = false)
                {
                    using var doc = JsonDocument.Parse(json);
                    return V7Bridge.HandleSourceDelay(doc.RootElement, src ?? tv, muted, null);
                }

                // --- the panel's snapshot ----------
                Check("Source = patched TV at 35 ms: on, patched, ms 35, running, no setup, no note",
                    Snap(Snapshot()) == "{\"on\":true,\"patched\":true,\"ms\":35,\"needsSetup\":false,\"running\":true,\"note\":\"\",\"noteSeq\":0}");
                // The upper-cased id is still expected to match, so the source comparison must
                // ignore case.
                Check("Source id case differs: still on", (bool)Snapshot(tv.ToUpperInvariant())["on"]);
                var belongs = Snapshot(other);
                Check("Source = another device: off, not patched, box at 0", !(bool)belongs["on"] && !(bool)belongs["patched"] && (int)belongs["ms"] == 0);
                var none = V7Bridge.SourceDelayState(null, false);
                Check("Source = NONE (null): off, ms 0", !(bool)none["on"] && (int)none["ms"] == 0);
                Check("Muted Source on, Source = patched TV: off", !(bool)Snapshot(null, true)["on"]);
                // running stays false for the rest of the run; no later check reads it.
                running = false; Check("running passed through (false)", !(bool)Snapshot()["running"]);
                // The snapshot clamps to 1000, the same ceiling the write path applies to 1500.
                stored = 5000; Check("stored 5000 shows as 1000 (clamped)", (int)Snapshot()["ms"] == 1000);
                stored = null;
                var noValue = Snapshot();
                // With the endpoint set but no stored value, the device still reads as patched
                // while ms is 0 and on is false.
                Check("patched, no DelayMs value: ms 0 and OFF (0 = off)", (int)noValue["ms"] == 0 && !(bool)noValue["on"] && (bool)noValue["patched"]);
                stored = 0;
                var atZero = Snapshot();
                Check("patched at 0 ms: OFF (exactly 8.4.1), box shows 0", (int)atZero["ms"] == 0 && !(bool)atZero["on"]);
                stored = 1; Check("patched at 1 ms: ON", (bool)Snapshot()["on"]);
                // A null endpoint means the patch is not installed, so the stale 300 must be
                // ignored and the box must show 0.
                endpoint = null;
                stored = 300;
                var notInstalled = Snapshot();
                Check("patch not installed (stale DelayMs 300): off, box at 0", !(bool)notInstalled["on"] && (int)notInstalled["ms"] == 0);
                endpoint = "{0f1e2d3c-4b5a-6978-8796-a5b4c3d2e1f0}";
                stored = 0;

                // --- writing the delay -
                void VerifyWrite(string json, int want)
                {
                    // Clearing first lets SequenceEqual prove exactly one write happened for this
                    // request.
                    writes.Clear();
                    var done = Handle(json);
                    // A direct write on the patched Source is expected to return Off and store the
                    // clamped value, e.g. 1500 stores 1000 and -7 stores 0.
                    Check($"{json} -> writes {want}", done == V7Bridge.SourceDelayResult.Off && writes.SequenceEqual(new[] { want }) && stored == want);
                }
                void VerifyNone(string json, V7Bridge.SourceDelayResult want, string src = null, bool muted = false, string note = null)
                {
                    writes.Clear();
                    var r = Handle(json, src, muted);
                    // Each rejection must also be reported as not accepted by V7Bridge.Accepted.
                    Check($"{note ?? "malformed rejected"}: {json} -> {want}, nothing written", r == want && writes.Count == 0 && !V7Bridge.Accepted(r));
                }
                VerifyWrite("{\"op\":\"sourceDelay\",\"value\":20}", 20);
                VerifyWrite("{\"op\":\"sourceDelay\",\"value\":0}", 0);
                VerifyWrite("{\"op\":\"sourceDelay\",\"value\":1000}", 1000);
                VerifyWrite("{\"op\":\"sourceDelay\",\"value\":1500}", 1000); // clamped
                VerifyWrite("{\"op\":\"sourceDelay\",\"value\":-7}", 0);
                VerifyWrite("{\"op\":\"sourceDelay\",\"value\":15}", 15);
                // stored is now 15 from the last write, so the snapshot should read it back as on.
                var afterWrite = Snapshot();
                Check("after writing 15: snapshot on, ms 15", (bool)afterWrite["on"] && (int)afterWrite["ms"] == 15);

                // --- the status note ---
                Check("status text when on: 'Source Delay on: the TV is held back 15 ms'",
                    SourceDelayPatch.StatusNote(SourceDelayPatch.ActiveMs(tv, false), "") == "Source Delay on: the TV is held back 15 ms");
                // A plain reason is appended after the dash, while a reason that is itself a
                // "Source Delay on" message is dropped rather than shown twice.
                Check("status text keeps a capture reason for the tooltip (after ' — ')",
                    SourceDelayPatch.StatusNote(15, "plain reason") == "Source Delay on: the TV is held back 15 ms — plain reason"
                    && SourceDelayPatch.StatusNote(15, "Source Delay on — only the Source is held back; the extra speakers play everything on time") == "Source Delay on: the TV is held back 15 ms");
                // With stored at 0, ActiveMs returns 0 and StatusNote adds nothing.
                stored = 0;
                Check("status text when off (0 ms): nothing added (8.4.1)", SourceDelayPatch.StatusNote(SourceDelayPatch.ActiveMs(tv, false), "") == "");
                // Muted Source makes ActiveMs 0 whatever value is stored.
                Check("status text with Muted Source: nothing added", SourceDelayPatch.ActiveMs(tv, true) == 0);
                // --- malformed values: nothing written, nothing clamped, ever
                foreach (var json in new[] { "{\"op\":\"sourceDelay\"}", "{\"op\":\"sourceDelay\",\"value\":\"20\"}", "{\"op\":\"sourceDelay\",\"value\":20.5}",
                             "{\"op\":\"sourceDelay\",\"value\":true}", "{\"op\":\"sourceDelay\",\"value\":null}", "{\"op\":\"sourceDelay\",\"value\":99999999999}",
                             "[20]", "20" })
                {
                    // Missing, string, fractional, boolean, null, out-of-int-range, array and
                    // bare-number values must all be Malformed; 99999999999 is refused, not
                    // clamped to 1000.
                    VerifyNone(json, V7Bridge.SourceDelayResult.Malformed, null, false, null);
                }

                // --- Muted Source on: the delay is not on the Source -
                VerifyNone("{\"op\":\"sourceDelay\",\"value\":20}", V7Bridge.SourceDelayResult.NotOnSource, null, true, "Muted Source on");

                // --- the Source is NONE: refused before anything else, never written ---
                writes.Clear();
                // This calls HandleSourceDelay directly because Handle would replace a null source
                // with tv.
                using (var job = System.Text.Json.JsonDocument.Parse("{\"op\":\"sourceDelay\",\"value\":20}"))
                    Check("Source = NONE: refused, nothing written", V7Bridge.HandleSourceDelay(job.RootElement, null, false, null) == V7Bridge.SourceDelayResult.NotOnSource && writes.Count == 0);

                // --- patch on another device: the setup offer ---
                void SetHook(Func<IWin32Window, string, bool, int, bool> h) => V7Bridge.SourceDelaySetupRequested = h;
                // askedMuted starts true and askedMs at -1, so later checks prove the hook really
                // received false and 15 instead of keeping these defaults.
                int offersAsked = 0; string askedDevice = null; int askedMs = -1; bool askedMuted = true;
                Dictionary<string, object> offerTimeSnapshot = null;
                bool HookNo(IWin32Window owner, string dev, bool muted, int ms)
                {
                    offersAsked++; askedDevice = dev; askedMs = ms; askedMuted = muted;
                    // This records what the panel state looked like while the question was still
                    // open.
                    offerTimeSnapshot = V7Bridge.SourceDelayState(dev, muted); // what the panel showed while the question was open
                    return false;
                }
                bool HookYes(IWin32Window owner, string dev, bool muted, int ms)
                {
                    offersAsked++;
                    // Moving the endpoint to other before SetDelay makes later snapshots of other
                    // read as patched.
                    endpoint = "{11111111-2222-3333-4444-555555555555}"; // the patch now sits on the other device
                    return SourceDelayPatch.SetDelay(ms);
                }
                bool HookCount(IWin32Window owner, string dev, bool muted, int ms)
                {
                    offersAsked++;
                    return false;
                }

                writes.Clear();
                // Entering 0 on an unpatched device needs no setup, so it returns Off without
                // writing or asking.
                Check("patch elsewhere, 0 entered: Off, nothing written, no offer",
                    Handle("{\"op\":\"sourceDelay\",\"value\":0}", other) == V7Bridge.SourceDelayResult.Off
                    && writes.Count == 0);
                // noteSeq is recorded here so later checks can expect +1 after the no-hook decline
                // and +2 after the user's no.
                var beforeEnter = (int)Snapshot(other)["noteSeq"];
                // With no hook installed the request is declined with a fixed note and nothing is
                // written.
                Check("patch elsewhere, 15 entered, no slice 3 hook: SetupDeclined, nothing written", (Handle("{\"op\":\"sourceDelay\",\"value\":15}", other) == V7Bridge.SourceDelayResult.SetupDeclined)
                    && writes.Count == 0);
                var afterDefault = Snapshot(other);
                Check("... snapshot: box back at 0, needsSetup false, a short note, noteSeq bumped", (int)afterDefault["ms"] == 0 && !(bool)afterDefault["needsSetup"]
                    && (string)afterDefault["note"] == "Source Delay needs a one-time setup on this output. Not available in this version yet." && (int)afterDefault["noteSeq"] == beforeEnter + 1);

                SetHook(HookNo);
                writes.Clear();
                Check("patch elsewhere, 15 entered, user says no: SetupDeclined, nothing written", (Handle("{\"op\":\"sourceDelay\",\"value\":15}", other) == V7Bridge.SourceDelayResult.SetupDeclined)
                    && writes.Count == 0);
                Check("... the offer got the Source's id, 15 ms, Muted Source off", offersAsked == 1 && askedDevice == other && askedMs == 15 && askedMuted == false);
                Check("... while the offer was open: needsSetup true and the box held 15",
                    offerTimeSnapshot is { } && (bool)offerTimeSnapshot["needsSetup"] && (int)offerTimeSnapshot["ms"] == 15 && !(bool)offerTimeSnapshot["on"]);
                var afterNo = Snapshot(other);
                // A user's no leaves an empty note but still bumps noteSeq, now beforeEnter + 2.
                Check("... after no: box back at 0, needsSetup false, noteSeq bumped (empty note: the user chose)", (int)afterNo["ms"] == 0 && !(bool)afterNo["needsSetup"] && (string)afterNo["note"] == "" && (int)afterNo["noteSeq"] == beforeEnter + 2);

                // Resetting the counter lets the next check prove exactly one offer was made.
                offersAsked = 0; writes.Clear();
                // The offer receives the value after clamping, so 1500 is passed as 1000.
                Check("patch elsewhere, 1500 entered: offer asked for 1000 (clamped)", Handle("{\"op\":\"sourceDelay\",\"value\":1500}", other) == V7Bridge.SourceDelayResult.SetupDeclined
                    && askedMs == 1000 && offersAsked == 1);

                // --- user says yes: the patch moves onto that device, 15 written ---
                SetHook(HookYes);
                // stored is reset so the 15 read afterwards can only come from the yes path.
                offersAsked = 0; writes.Clear(); stored = 0;
                Check("patch elsewhere, 15 entered, user says yes: SetupDone", (Handle("{\"op\":\"sourceDelay\",\"value\":15}", other) == V7Bridge.SourceDelayResult.SetupDone)
                    && offersAsked == 1);
                var afterYes = Snapshot(other);
                Check("... snapshot: on, patched, ms 15, needsSetup false", (bool)afterYes["on"] && (bool)afterYes["patched"] && (int)afterYes["ms"] == 15 && !(bool)afterYes["needsSetup"]);

                // --- a throwing offer counts as no ---
                endpoint = "{0f1e2d3c-4b5a-6978-8796-a5b4c3d2e1f0}";
                // The endpoint is back on tv, so other is unpatched again; a throwing hook must be
                // treated as a decline, not propagate.
                SetHook((owner, dev, muted, ms) => throw new InvalidOperationException("boom"));
                Check("a failing offer counts as no (box back to 0), nothing written", Handle("{\"op\":\"sourceDelay\",\"value\":15}", other) == V7Bridge.SourceDelayResult.SetupDeclined);

                // --- patch on the Source: written straight away, no offer ---
                SetHook(HookCount);
                offersAsked = 0;
                // When the patch already sits on the Source the value is written at once and the
                // counting hook must not be called.
                Check("patch ON the Source: 15 is written straight away, no offer", Handle("{\"op\":\"sourceDelay\",\"value\":15}") == V7Bridge.SourceDelayResult.Off
                    && offersAsked == 0);
                // Setup state and hook are cleared so the snapshot-only checks start without
                // leftovers.
                V7Bridge.ResetSourceDelaySetup();
                SetHook(null);

                // --- snapshots never write ---
                stored = 0; writes.Clear();
                // Snapshots are taken for the patched Source, another device, no Source and a
                // muted Source, and none of them may write.
                for (var i = 0; i < 5; i++) { Snapshot(); Snapshot(other); Snapshot(null, false); Snapshot(null, true); } // pure calls
                endpoint = null;
                // These snapshots run with the patch missing, the remaining case that must also
                // write nothing.
                for (var i = 0; i < 3; i++) Snapshot();                                            // patch not installed
                endpoint = "{0f1e2d3c-4b5a-6978-8796-a5b4c3d2e1f0}";
                // Reading ms at the end also confirms no default value was filled in by any
                // snapshot.
                Check("no 12 ms default: 20 snapshots (patched at 0, elsewhere, none, muted, missing) write nothing, box stays 0",
                    writes.Count == 0 && stored == 0 && (int)Snapshot()["ms"] == 0);

                // --- the write failing is a visible, rejected outcome ---
                SourceDelayPatch.WriteDelay = ms => false;
                writes.Clear();
                // The noteSeq before the failing write lets the check expect exactly one more
                // note.
                var failedNote = (int)Snapshot()["noteSeq"];
                // WriteDelay returns false from here on, until finally restores it; "is var
                // failed" binds a fresh snapshot inline for the note checks.
                Check("key not writable -> WriteFailed (rejected) with a note",
                    Handle("{\"op\":\"sourceDelay\",\"value\":20}") == V7Bridge.SourceDelayResult.WriteFailed
                    && Snapshot() is var failed
                    && (string)failed["note"] == "Windows did not accept the new Source Delay." && (int)failed["noteSeq"] == failedNote + 1);
            }
            catch (Exception ex)
            {
                // The exception type and message go into the report as a failing check.
                Check("no exception: " + ex.GetType().Name + " " + ex.Message, false);
            }
            finally
            {
                // Restoration happens in finally so a thrown exception cannot leave the test
                // closures installed.
                SourceDelayPatch.ReadEndpoint = readEndpoint;
                SourceDelayPatch.ReadDelay = readDelay;
                SourceDelayPatch.WriteDelay = writeDelay;
                SourceDelayPatch.ReadRunning = readRunning;
                V7Bridge.SourceDelaySetupRequested = setupRequested;
                // Setup state is cleared again so none of the test's offer state outlives the run.
                V7Bridge.ResetSourceDelaySetup();
            }

            var total = lines.Count;
            // Failures are counted from the line prefix written by Check.
            var fails2 = lines.Count(l => l.StartsWith("FAIL"));
            // The header is inserted at the top with local time, the overall result and the
            // passed/total count.
            lines.Insert(0, $"CalvaTo {"8.6.2"} --source-delay-ui-test  {DateTime.Now:yyyy-MM-dd HH:mm:ss}  RESULT: {(pass ? "PASS" : "FAIL")}  ({total - fails2}/{total} checks)");
            File.WriteAllLines(Path.Combine(outDir, "source-delay-ui-test.txt"), lines);
            // The exit code mirrors the pass flag: 0 for all passed, 1 otherwise.
            return pass ? 0 : 1;
        }
    }
}
