/*
 * Runs an end-to-end acceptance pass over a car fixture folder and writes a PASS line for each
 * satisfied requirement to results.txt in the output folder. It first scans the fixture and checks
 * the event inventory and parameter contracts. It then drives a Session through scan, edit, save,
 * recovery, rescan, failure and role-override transitions, and exercises profile loading, scanner
 * failure modes and the ParameterProbe reuse gate. Later stages run the optional parameter probe,
 * the handoff export and the main window checks, followed by a memory and handle soak loop. The
 * run ends by confirming that no fixture file changed. It returns 0 when every requirement passes
 * and 1 on the first failure.
 */
using System.Text.Json;
using DropFlip.Domain;
using DropFlip.Services;

namespace DropFlip.Tests;

/// <summary>
/// Holds the acceptance runner and a JSON round-trip clone helper that lets tests mutate profile
/// copies without touching the profiles they came from.
/// </summary>
internal static class Acceptance
{
    /// <summary>
    /// Returns a process exit code; the expected arguments are "--acceptance &lt;fixture&gt;
    /// [output]", plus the optional flags "--probe-report", "--skip-probe", "--comparison-car" and
    /// "--soak-seconds", each followed by its value.
    /// </summary>
    public static int Run(string[] args)
    {
        // The fixture folder is the argument right after "--acceptance"; the output folder is the
        // one after that, or "acceptance" under the application base directory when it is absent.
        int f = Array.IndexOf(args, "--acceptance"); string fixture = Path.GetFullPath(args[f + 1]);
        string output = args.Length > f + 2 ? Path.GetFullPath(args[f + 2]) : Path.Combine(AppContext.BaseDirectory, "acceptance");
        Directory.CreateDirectory(output); List<string> results = [];
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // A false value throws at once, so the first unmet requirement stops the run. results.txt
        // is rewritten after every pass, so a run that dies partway still leaves the passes
        // recorded so far.
        void Requirement(bool value, string message) { if (!value) throw new InvalidOperationException(message); results.Add("PASS: " + message); File.WriteAllLines(Path.Combine(output, "results.txt"), results); }
        void Error(Action action, string message) => Requirement(Throws(action), message);
        // Only these four exception types count as an expected rejection. Any other type escapes
        // to the outer catch and fails the whole run, and an action that completes normally makes
        // Error fail its requirement.
        bool Throws(Action action) { try { action(); return false; } catch (Exception e) when (e is InvalidDataException or InvalidOperationException or DirectoryNotFoundException or JsonException) { return true; } }

        try
        {
            // The Requirement callback is passed in, so these regression checks add their PASS
            // lines to the same results list.
            AudioMappingRegression.Verify(Requirement);
            // Hashes every fixture file before any scan so the last requirement can prove that
            // scanning, probing and the soak never wrote to the fixture.
            var fixtureHashes = Fixture();
            var scanner = new Services.Scanner();
            var first = scanner.Scan(fixture);
            var state = new Services.Session();
            Requirement(first.Events.Count == 19 && first.Events.All(x => x.Resolved), "Exactly 19 bank-resolved events");
            // Event identities must match the keys of sfx/GUIDs.txt exactly, so no event may be
            // missing or added.
            Requirement(first.Events.Select(x => x.Id).ToHashSet().SetEquals(Services.Scanner.ReadManifest(Path.Combine(fixture, "sfx", "GUIDs.txt")).Keys), "All manifest GUID identities preserved");
            Requirement(first.Events.Count(x => x.Role == SoundRole.MovableSpatial) == 5 && first.Events.Count(x => x.Role == SoundRole.AutomaticPositional) == 3 && first.Events.Count(x => x.Role == SoundRole.SharedDefault) == 11, "5 movable / 3 automatic candidates / 11 Shared-Default");
            // Each entry is a '|'-separated set of "name:min:max" triples. For example,
            // "engine_int" expects exactly Distance 0–50, throttle 0–1 and rpms 0–15000, in any
            // order.
            var expectedParameters = new Dictionary<string, string>
            {
                ["backfire_ext"] = "throttle:0:1|Event Cone Angle:0:180", ["backfire_int"] = "throttle:0:1",
                ["bodywork"] = "susp_travel_speed:0:1", ["door"] = "state:0:1",
                ["engine_ext"] = "throttle:0:1|Distance:0:500|rpms:0:20000|Event Cone Angle:0:180", ["engine_int"] = "Distance:0:50|throttle:0:1|rpms:0:15000",
                ["gear_ext"] = "state:0:1", ["gear_int"] = "state:0:1|Distance:0:20",
                ["limiter"] = "decay:0:1|Event Cone Angle:0:180", ["tractioncontrol_ext"] = "decay:0:1", ["tractioncontrol_int"] = "decay:0:1",
                ["transmission"] = "drivetrain_speed:0:350|Distance:0:15|throttle:0:1", ["turbo"] = "bov_decay:0:10|boost:0:1|bov:0:1",
                ["wheel"] = "brake:0:1|speed:0:500|suspension_damage:0:1|inflation:0:1", ["wind"] = "speed:0:500|air_pressure:0.8:1.5"
            };
            foreach (var evt in first.Events)
            {
                // Invariant formatting keeps '.' as the decimal separator under any culture, so
                // 0.8 renders as "0.8" and matches "air_pressure:0.8:1.5".
                var actual = evt.Parameters.Select(x => FormattableString.Invariant($"{x.Name}:{x.Minimum}:{x.Maximum}"));
                // Events that have no dictionary entry, such as horn, fall back to "" and split to
                // an empty set, so they must expose no parameters at all.
                Requirement(actual.ToHashSet().SetEquals(expectedParameters.GetValueOrDefault(evt.Name, "").Split('|', StringSplitOptions.RemoveEmptyEntries)), evt.Name + " parameter contract");
            }
            Requirement(state.State == WorkflowState.NoCar && !state.CanCreate, "Empty session cannot create a profile");
            Error(() => state.BeginScan(Path.Combine(output, "absent")), "Invalid folder is rejected");
            state.BeginScan(fixture); Requirement(state.State == WorkflowState.Scanning, "Selected car enters scanning");
            state.ApplyScan(first); Requirement(state.State == WorkflowState.ProfileValid, "Successful scan becomes ready");
            var horn = first.Events.Single(x => x.Name == "horn");
            // The X value .42 set here is checked again after the reload and after the same-car
            // rescan further down.
            state.SetRole(horn, SoundRole.MovableSpatial); state.Edit(horn, .42, -.31, -.2, -3);
            state.ConfigurePreview(); Requirement(state.State == WorkflowState.PreviewConfigured, "Override enters editable preview");
            // This path is used again later for the previous-revision check and for saving the
            // probed profile.
            string path = Path.Combine(output, "roundtrip.dropflip.json"); state.Save(path);
            var loaded = Services.Profiles.Load(path);
            Requirement(loaded.Events.Single(x => x.Id == horn.Id).X == .42 && loaded.Events.Single(x => x.Id == horn.Id).Role == SoundRole.MovableSpatial, "GUID override and XYZ survive reload");
            // Loading with recovered: true must leave SavedPath unset and the session dirty, so
            // the user has to choose an export destination.
            var unsaved = new Services.Session(); unsaved.LoadProfile(path, recovered: true);
            Requirement(unsaved.SavedPath is null && unsaved.Dirty && unsaved.CanCreate, "Recovery requires an explicit export destination and retains editable content");
            // Snapshot of the recovery file, used to prove that exporting elsewhere leaves it
            // byte-for-byte unchanged.
            byte[] originalRecovery = File.ReadAllBytes(path);
            string exportPath = Path.Combine(output, "recovered-export.dropflip.json");
            unsaved.Save(exportPath);
            Requirement(unsaved.SavedPath == exportPath && !unsaved.Dirty && File.ReadAllBytes(path).SequenceEqual(originalRecovery), "Recovery export creates a separate profile without overwriting recovery data");
            var opened = new Services.Session(); opened.LoadProfile(exportPath);
            Requirement(opened.SavedPath == exportPath && !opened.Dirty, "Explicit profile open retains its save destination");
            // Rescanning the same fixture folder counts as the same car, so the destination is
            // kept while the content becomes unsaved.
            opened.BeginScan(fixture); opened.ApplyScan(scanner.Scan(fixture));
            Requirement(opened.SavedPath == exportPath && opened.Dirty && opened.State == WorkflowState.ProfileValid, "Same-car rescan retains destination and marks refreshed content unsaved");
            opened.Edit(opened.Profile!.Events.Single(x => x.Id == horn.Id), .73, -.31, -.2, -3); opened.Save(opened.SavedPath!);
            // Overwriting an existing profile must leave at least one sibling
            // "<name>.previous-*.json" copy of the earlier revision.
            Requirement(Services.Profiles.Load(exportPath).Events.Single(x => x.Id == horn.Id).X == .73 && !opened.Dirty && Directory.GetFiles(output, "recovered-export.dropflip.json.previous-*.json").Length > 0,
                "Save after rescan updates the original destination and retains its previous revision");
            // Pointing Source at a different folder is what makes this scan count as a different
            // car, which must clear SavedPath.
            var differentCar = scanner.Scan(fixture); differentCar.Source = Path.Combine(output, "different-car");
            opened.ApplyScan(differentCar);
            Requirement(opened.SavedPath is null && opened.Dirty, "Different-car scan clears the previous export destination");
            // state still targets the roundtrip path from the first save, so this second save has
            // to produce a previous-revision file.
            state.Save(path); Requirement(Directory.GetFiles(output, "roundtrip.dropflip.json.previous-*.json").Length > 0, "Explicit update retains previous profile revision");
            state.ApplyScan(scanner.Scan(fixture));
            Requirement(state.Profile!.Events.Single(x => x.Id == horn.Id).X == .42, "Rescan preserves matching GUID edits");
            // Two changes at once: an extra bank fingerprint key triggers the fingerprint warning,
            // and removing horn must move its history into RetiredEvents.
            var changed = scanner.Scan(fixture); changed.BankFingerprints["synthetic-change"] = "changed"; changed.Events.RemoveAll(x => x.Id == horn.Id);
            state.ApplyScan(changed); Requirement(state.Profile!.RetiredEvents.Any(x => x.Id == horn.Id) && state.Profile.Warnings.Any(x => x.Contains("fingerprint")), "Changed bank retains removed event history and reports change");
            // Set installs the profile directly. The ReferenceEquals checks prove that cancel and
            // failure keep the same instance rather than a copy.
            state.Set(first); state.Fail(new OperationCanceledException()); Requirement(state.State == WorkflowState.Cancelled && ReferenceEquals(state.Profile, first), "Cancelled scan retains previous profile");
            state.Fail(new InvalidDataException("Unreadable bank")); Requirement(state.State == WorkflowState.Failed && ReferenceEquals(state.Profile, first), "Failed scan retains previous profile");
            // After resetting horn to SharedDefault, a manual switch to AutomaticPositional must
            // throw one of the four rejection types.
            state.SetRole(horn, SoundRole.SharedDefault); Error(() => state.SetRole(horn, SoundRole.AutomaticPositional), "Unsupported automatic override rejected");
            var unknown = new SoundEvent { Id = Guid.NewGuid(), Name = "future_motor", Bank = "test.bank", Resolved = true };
            Services.Scanner.Classify(unknown, first.Geometry);
            Requirement(unknown.Role == SoundRole.SharedDefault, "Unknown event retains SharedDefault ownership metadata; native audibility is not tested here");
            // A continuous (non one-shot) event with a GAME_CONTROLLED parameter is expected to
            // classify as MovableSpatial from its traits alone, whatever its name.
            var otherMovable = new SoundEvent { Id = Guid.NewGuid(), Name = "electric_motor", Bank = "test.bank", Resolved = true, OneShot = false, Capability = ControlCapability.ParametersDiscovered,
                Parameters = [new("load", 0, 1, 0, "GAME_CONTROLLED")] };
            Services.Scanner.Classify(otherMovable, first.Geometry);
            Requirement(otherMovable.Role == SoundRole.MovableSpatial, "Other authored continuous source families can become movable without Hoonicorn-only names");
            var retentionCar = scanner.Scan(fixture); state.Set(retentionCar);
            var reviewedEngine = retentionCar.Events.Single(x => x.Name == "engine_ext");
            // Setting the role to its current value still counts as an explicit user choice, which
            // must outlive the changed recommendation applied below.
            state.SetRole(reviewedEngine, reviewedEngine.Role);
            var updatedRecommendationCar = scanner.Scan(fixture);
            var engine = updatedRecommendationCar.Events.Single(x => x.Id == reviewedEngine.Id);
            engine.Role = SoundRole.SharedDefault; engine.SuggestedRole = SoundRole.SharedDefault;
            state.ApplyScan(updatedRecommendationCar);
            Requirement(state.Profile!.Events.Single(x => x.Id == engine.Id).Role == SoundRole.MovableSpatial, "Explicit matching user choice survives a changed recommendation");

            // A regular file takes the place of a directory in the save path, so the save must
            // raise IOException and leave the file's "sentinel" content untouched.
            string notDirectory = Path.Combine(output, "not-a-directory"); File.WriteAllText(notDirectory, "sentinel");
            bool saveFailed = false;
            try { Services.Profiles.Save(first, Path.Combine(notDirectory, "profile.json")); }
            catch (IOException) { saveFailed = true; }
            Requirement(saveFailed && File.ReadAllText(notDirectory) == "sentinel", "Unavailable output path fails without damaging existing data");
            string invalid = Path.Combine(output, "invalid.json"); File.WriteAllText(invalid, "{\"schema\":\"future/99\"}");
            Error(() => Services.Profiles.Load(invalid), "Unsupported profile rejected");
            // Creates a car folder whose sfx directory has no banks; the scan is given the parent
            // folder.
            string empty = Path.Combine(output, "empty-car", "sfx"); Directory.CreateDirectory(empty);
            Error(() => scanner.Scan(Path.GetDirectoryName(empty)!), "No-bank car fails recoverably");
            File.WriteAllText(Path.Combine(empty, "broken.bank"), "invalid bank");
            Error(() => scanner.Scan(Path.GetDirectoryName(empty)!), "Unreadable bank fails recoverably");
            // A token that is already cancelled must stop the scan with OperationCanceledException
            // before any bank is read.
            bool canceled = false; try { scanner.Scan(fixture, cancellationToken: new System.Threading.CancellationToken(true)); } catch (OperationCanceledException) { canceled = true; }
            Requirement(canceled, "Scanner cancellation checked before reading");
            first = scanner.Scan(fixture);
            // Clones are JSON round trips, so changing cached leaves first untouched; with this
            // version string the two must pass Reuse.
            var cached = Clone(first); cached.SemanticsProbeVersion = "dropflip.parameter-probe/3";
            Requirement(Services.ParameterProbe.Reuse(Clone(first), cached), "Matching cache identity passes the shared reuse gate");
            foreach (string part in new[] { "version", "context", "bank", "event" })
            {
                // before captures current's serialized form, so the check below also proves that a
                // rejected Reuse does not change current.
                var old = Clone(cached); var current = Clone(first); string before = Services.Profiles.Serialize(current);
                // Each pass breaks exactly one identity part: probe version, an AcContext value, a
                // bank fingerprint, or the event list (losing its first event).
                if (part == "version") old.SemanticsProbeVersion = "dropflip.parameter-probe/obsolete";
                else if (part == "context") old.AcContext["engine/ENGINE_DATA/LIMITER"] = "changed";
                else if (part == "bank") old.BankFingerprints["synthetic-change"] = "changed";
                else old.Events.RemoveAt(0);
                Requirement(!Services.ParameterProbe.Reuse(current, old) && Services.Profiles.Serialize(current) == before, $"Cache {part} mismatch is rejected without relabelling or copying evidence");
            }
            // With "--probe-report", a saved probe profile is loaded and must pass the reuse gate
            // against the fresh scan, and the probe run below is skipped.
            int report = Array.IndexOf(args, "--probe-report");
            if (report >= 0)
            {
                var probed = Services.Profiles.Load(args[report + 1]);
                Requirement(Services.ParameterProbe.Reuse(first, probed), "Reused probe report matches bank fingerprints, event identities, AC context and probe version");
            }
            if (!args.Contains("--skip-probe"))
            {
                // The probe writes its progress to progress.txt in the output folder.
                if (report < 0) Services.ParameterProbe.Run(first, new Services.FileProgress(Path.Combine(output, "progress.txt")), default, false);
                Requirement(first.Events.All(x => x.Semantics.Count > 0), "Every event has empirical evidence or an explicit automatic-parameter record");
                Requirement(first.Events.SelectMany(x => x.Semantics).Where(x => x.ParameterName == "rpms").All(x => x.Observations.Any(o => o.Context == "AC operating context")), "RPM controls include AC operating-range trials in addition to legal bank boundaries");
                foreach (var evt in first.Events) foreach (var semantic in evt.Semantics.Where(x => x.GameControlled))
                {
                    var parameter = evt.Parameters.Single(x => x.Name == semantic.ParameterName);
                    // Every requested value must lie in [Min, Max], and every value from
                    // ParameterProbe.Values for the parameter must appear among the requests, so
                    // the sweep covered the full legal range.
                    Requirement(semantic.SetAttempted && semantic.Observations.All(x => x.Requested >= semantic.Min && x.Requested <= semantic.Max) &&
                        Services.ParameterProbe.Values(parameter).All(v => semantic.Observations.Any(o => o.Requested == v)), $"{evt.Name} / {semantic.ParameterName} complete legal sweep");
                }
                File.WriteAllText(Path.Combine(output, "parameter-semantics.json"), Services.Profiles.Serialize(first));
                Services.Profiles.Save(first, path);
                Requirement(Services.Profiles.Load(path).Events.Sum(x => x.Semantics.Count) == first.Events.Sum(x => x.Semantics.Count), "Semantics evidence persists through profile reload");
                var reused = scanner.Scan(fixture);
                Requirement(Services.ParameterProbe.Reuse(reused, first), "Unchanged bank and AC evidence reuse the completed probe");
                // A changed AcContext entry on an otherwise identical scan must be enough to fail
                // reuse.
                reused.AcContext["engine/ENGINE_DATA/LIMITER"] = "6500";
                Requirement(!Services.ParameterProbe.Reuse(reused, first), "Changed AC operating context invalidates probe reuse");
            }
            var handoff = Services.SpatialBridge.Prepare(first, Path.Combine(output, "handoff"));
            Requirement(Services.Profiles.Load(handoff.DropFlipProfilePath).Events.Count == 19, "Handoff preserves entire inventory");
            state.Set(first); state.MarkHandoff(); Requirement(state.State == WorkflowState.HandoffReady, "Export reaches handoff-ready state");
            // With "--comparison-car", a second car folder must resolve the same 19 events and
            // share reuse identity with the fixture.
            int comparisonCar = Array.IndexOf(args, "--comparison-car");
            if (comparisonCar >= 0)
            {
                var comparison = scanner.Scan(args[comparisonCar + 1]);
                Requirement(comparison.Events.Count == 19 && comparison.Events.All(x => x.Resolved), "Existing project specimen still resolves all 19 events");
                Requirement(Services.ParameterProbe.Reuse(comparison, first), "Existing specimen shares verified bank and AC evidence with the supplied fixture");
                Services.Profiles.Save(comparison, Path.Combine(output, "existing-project.dropflip.json"));
            }
            // The window is created without being shown in the taskbar; CreateControl builds its
            // handle so the verification methods can run. The two Requirement(true, ...) lines
            // only record passes, and any failure inside those methods throws to the outer catch.
            using (var window = new UI.MainForm())
            {
                window.ShowInTaskbar = false; window.CreateControl();
                window.VerifyFastScanAndDeepCancellation(fixture);
                Requirement(true, "Fast UI scan enables profiles without probing; optional deep analysis reports trials and cancels without losing the profile");
                window.VerifyWorkflowPainting(first, Path.Combine(output, "ui-captures"));
            }
            Requirement(true, "Home, preview, Pro Dev, configure and profile views render at three sizes");

            var private0 = new List<long>(); var handles0 = new List<int>(); var process = new List<double>();
            // The loop runs at least 30 cycles; with "--soak-seconds N" it keeps going until N
            // seconds pass, pausing 200 ms per cycle. Without the flag it runs exactly 30 cycles.
            int soak = Array.IndexOf(args, "--soak-seconds"); int soakSeconds = soak < 0 ? 0 : int.Parse(args[soak + 1]); var soakWatch = System.Diagnostics.Stopwatch.StartNew();
            for (int i = 0; i < 30 || soakWatch.Elapsed.TotalSeconds < soakSeconds; i++)
            {
                var one = System.Diagnostics.Stopwatch.StartNew();
                var cycle = scanner.Scan(fixture); state.ApplyScan(cycle); state.ConfigurePreview();
                var copy = JsonSerializer.Deserialize<CarProfile>(Services.Profiles.Serialize(cycle), Services.Profiles.Json)!;
                Requirement(copy.Validate().Count == 0 && copy.Events.Count == 19, "Soak cycle " + (i + 1));
                process.Add(one.Elapsed.TotalMilliseconds);
                // Forcing collection and finalizers before sampling makes the private-byte and
                // handle counts reflect what is actually retained.
                GC.Collect(); GC.WaitForPendingFinalizers();
                using var process0 = System.Diagnostics.Process.GetCurrentProcess();
                private0.Add(process0.PrivateMemorySize64); handles0.Add(process0.HandleCount);
                if (soakSeconds > 0) Thread.Sleep(200);
            }
            // The first four samples are skipped as warm-up. Growth is the last sample minus the
            // lowest later one, and must stay under 96 MiB (100,663,296 bytes).
            Requirement(private0[^1] - private0.Skip(4).Min() < 96L * 1024 * 1024, "Soak retained private-memory growth below 96 MiB");
            Requirement(handles0[^1] - handles0.Skip(4).Min() < 32, "Soak retained handle growth below 32");
            string soakPath = Path.Combine(output, "soak.json");
            File.WriteAllText(soakPath, JsonSerializer.Serialize(new { iterations = private0.Count, elapsedSeconds = soakWatch.Elapsed.TotalSeconds,
                privateBytes = private0, handles = handles0, scanMilliseconds = process, maximumGrowth = new { privateMiB = 96, handles = 32 }, note = "Offline scan/state/profile lifecycle. No claim about independent Spatial audio-clock or physical endpoint drift." }, Services.Profiles.Json));
            string gameStatus = "Unavailable: Assetto physics map is not present.";
            // Tries each map name in turn and stops at the first that opens. An access-denied name
            // records its status, but the loop keeps trying the remaining names.
            foreach (string name in new[] { @"Local\acpmf_physics", @"Global\acpmf_physics", "acpmf_physics" })
                try { using var _ = System.IO.MemoryMappedFiles.MemoryMappedFile.OpenExisting(name, System.IO.MemoryMappedFiles.MemoryMappedFileRights.Read); gameStatus = "Available: " + name; break; }
                catch (FileNotFoundException) { continue; }
                catch (UnauthorizedAccessException) { gameStatus = "Access denied: " + name; }
            File.WriteAllText(Path.Combine(output, "live-correlation.txt"), gameStatus + "\nOffline audio cannot establish physical parameter meaning or in-game trigger ownership.");
            // Both snapshots are keyed by full path, so ordering them by key lines up the same
            // files and the hashes must match one for one.
            Requirement(fixtureHashes.OrderBy(x => x.Key).SequenceEqual(Fixture().OrderBy(x => x.Key)), "All supplied fixture bytes unchanged after scan/probe/soak");
            results.Add($"COMPLETED in {sw.Elapsed.TotalSeconds:0.0} seconds");
            File.WriteAllLines(Path.Combine(output, "results.txt"), results);
            return 0;
        }
        catch (Exception e) { results.Add("FAIL: " + e); File.WriteAllLines(Path.Combine(output, "results.txt"), results); return 1; }

        // A local function placed after the return, which C# permits. It captures fixture and maps
        // each file's full path to the hex SHA-256 of its bytes.
        Dictionary<string, string> Fixture() => Directory.EnumerateFiles(fixture, "*", SearchOption.AllDirectories).ToDictionary(Path.GetFullPath, x => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(x))));
    }

    /// <summary>
    /// Deep-copies a profile by serializing it with Profiles settings and deserializing it back, so
    /// only serialized members carry over.
    /// </summary>
    internal static CarProfile Clone(CarProfile source)
        => System.Text.Json.JsonSerializer.Deserialize<CarProfile>(Services.Profiles.Serialize(source), Services.Profiles.Json)!;
}
