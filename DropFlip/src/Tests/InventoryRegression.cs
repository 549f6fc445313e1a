/*
 * Runs a read-only and acceptance-policy regression against a fixture folder and writes PASS
 * lines, or a final FAIL line, to inventory-regression.txt in the output folder. A filesystem
 * watcher plus before-and-after snapshots check that scanning, audition, cancelled work and
 * refused exports leave the fixture untouched. Synthetic acceptance evidence is then switched one
 * flag at a time to show which gaps CarObjectAcceptanceGate reports. Finally, audition
 * classification and four-corner geometry anchors are checked against small hand-built inputs.
 */
using System.Collections.Concurrent;
using DropFlip.Compatibility;
using DropFlip.Domain;
using DropFlip.Services;

namespace DropFlip.Tests;
internal static class InventoryRegression
{
    internal static int Run(string fixture, string output)
    {
        Directory.CreateDirectory(output);
        var results = new List<string>();
        void assert(bool ok, string message) { if (!ok) throw new Exception(message); results.Add("PASS: " + message); }
        // Only InvalidDataException counts as a refusal; any other exception escapes to the outer
        // catch and fails the whole run.
        void rejected(Action action, string message)
        {
            var refused = false;
            try { action(); }
            catch (InvalidDataException) { refused = true; }
            assert(refused, message);
        }
        try
        {
            var writes = new ConcurrentQueue<string>();
            // The watcher is started before the snapshot and scan, so any create, change, rename
            // or delete inside the fixture during the later steps is queued.
            using var watcher = new FileSystemWatcher(fixture)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName
                    | NotifyFilters.Size | NotifyFilters.LastWrite
            };
            watcher.Changed += (_, e) => writes.Enqueue(e.ChangeType + ": " + e.FullPath);
            watcher.Created += (_, e) => writes.Enqueue(e.ChangeType + ": " + e.FullPath);
            watcher.Deleted += (_, e) => writes.Enqueue(e.ChangeType + ": " + e.FullPath);
            watcher.Renamed += (_, e) => writes.Enqueue(e.ChangeType + ": " + e.FullPath);
            watcher.Error += (_, e) => writes.Enqueue("Watcher error: " + e.GetException().Message);
            watcher.EnableRaisingEvents = true;
            var before = SourceProtection.Snapshot(fixture);
            var profile = new DropFlip.Services.Scanner().Scan(fixture, null, CancellationToken.None);
            rejected(() => Profiles.Save(profile, Path.Combine(fixture, "sfx", "must-not-write.json")), "Profile export refuses source-tree destinations");
            // The path ends at the fixture root after resolving "..", so a refusal here means the
            // destination is checked after normalisation.
            rejected(() => Profiles.Save(profile, Path.Combine(fixture, "sfx", "..", "must-not-write.json")), "Parent traversal cannot bypass source protection");
            rejected(() => SpatialBridge.Prepare(profile, Path.Combine(fixture, "handoff")), "Spatial handoff refuses source-tree destinations");
            // This destination lies in the output folder, outside the fixture, so refusal depends
            // on the .bank extension alone.
            rejected(() => Profiles.Save(profile, Path.Combine(output, "not-a-profile.bank")), "Profile save cannot overwrite a bank extension outside the current source");
            foreach (var name in new[] { "source-junction", "source-hardlink.json" })
            {
                var path = Path.Combine(output, name);
                // Junction and hard-link aliases are tested only if they already exist in the
                // output folder; absent names are skipped silently.
                if (Directory.Exists(path) || File.Exists(path)) rejected(() => Profiles.Save(profile, Directory.Exists(path) ? Path.Combine(path, "must-not-write.json") : path), "Source alias blocked: " + name);
            }
            using (var preview = new PreviewPlayer(requireOutput:true))
                foreach (var e in profile.Events.Where(e => e.Resolved).Take(3))
                {
                    // Only the first three resolved events are auditioned. GAME_CONTROLLED
                    // parameters are set to their defaults, and every event's bank is passed as a
                    // dependency.
                    preview.Play(e, e.Parameters.Where(p => p.Type == "GAME_CONTROLLED").ToDictionary(p => p.Name, p => p.Default), profile.Events.Select(e => e.Bank));
                    preview.Update(); preview.Stop();
                }
            using (var cancellation = new CancellationTokenSource())
            {
                // The token is cancelled before use, so the scan and probe are expected to stop
                // early; only OperationCanceledException is tolerated.
                cancellation.Cancel();
                try { new DropFlip.Services.Scanner().Scan(fixture, null, cancellation.Token); } catch (OperationCanceledException) { }
                try { ParameterProbe.Run(profile, null, cancellation.Token); } catch (OperationCanceledException) { }
            }
            assert(SourceProtection.Changes(before, SourceProtection.Snapshot(fixture)).Length == 0, "Entire source tree unchanged after scan, audition, cancellation and rejected exports");
            // Watcher events arrive asynchronously, so this pause lets late notifications reach
            // the queue before it is checked.
            Thread.Sleep(150);
            assert(writes.IsEmpty, "Filesystem watcher observed no source writes, renames, creation or deletion during ingestion/audition/error paths");

            var required = new[]
            {
                new ObjectRequirement(Guid.NewGuid(), "electric_motor_A", "MovableSpatial"),
                new ObjectRequirement(Guid.NewGuid(), "intake_layer_2", "MovableSpatial"),
                new ObjectRequirement(Guid.NewGuid(), "warning_beep", "SharedDefault")
            };
            // Baseline evidence sets every flag, with 7200 s sustained, and the model, hash and
            // asset values match the arguments given to Evaluate, so it should pass with no gaps.
            var evidence = new CarObjectAcceptance
            {
                CarModel="generic", RuntimeHash="test", Assets = new() { ["bank"] = "hash" },
                Objects = required.Select(i => new ObjectAcceptance { Id=i.Id, Loaded=true, Activation=true, CorrectBindingsAndUnits=true,
                    LifecycleAndTransitions=true, MeasuredOutput=true,
                    ContentReviewed=true, NativeFallbackAudible=true }).ToArray(),
                RequiredObjectsSimultaneous=true, NativeExternalOwnership=true, GainArchitectureVerified=true,
                PhysicalTopologyAndCalibration=true, SourceReadOnly=true, SustainedSeconds=7200,
                QueuesDriftUnderrunsRecoveryAndLatency=true
            };
            IReadOnlyList<string> miss() => CarObjectAcceptanceGate.Evaluate(evidence, required, "generic", "test", new Dictionary<string,string>{{"bank","hash"}});
            assert(miss().Count == 0, "Acceptance requirements derive from GUID inventory with no turbo or fixed five names (synthetic policy test)");
            // Each of these lines clears one flag on a single object, expects at least one gap,
            // then restores the flag so the next check starts from a passing baseline.
            evidence.Objects[0].ContentReviewed = false; assert(miss().Count != 0, "Nonzero PCM alone cannot establish correct content"); evidence.Objects[0].ContentReviewed = true;
            evidence.Objects[1].CorrectBindingsAndUnits = false; assert(miss().Count != 0, "Discovered controls without verified meanings and units fail acceptance"); evidence.Objects[1].CorrectBindingsAndUnits = true;
            evidence.Objects[2].NativeFallbackAudible = false; assert(miss().Count != 0, "Default/native effects must remain accounted for"); evidence.Objects[2].NativeFallbackAudible = true;
            // ObjectRequirement is a record copied with a new role; the evidence has no
            // four-corner data, so a gap mentioning it is expected.
            required[1] = required[1] with { Role = "AutomaticPositional" };
            assert(miss().Any(e => e.Contains("four-corner")), "Automatic object cannot pass without physics-localised four-corner and negative-Z evidence");
            required[1] = required[1] with { Role = "MovableSpatial" };
            // Two requirements now share a display name but keep separate GUIDs, and each still
            // matches its own evidence entry.
            required[1] = required[1] with { Name = required[0].Name };
            assert(miss().Count == 0, "Distinct GUIDs with the same display name remain separate acceptance objects");
            // The third object's evidence is dropped permanently; the checks after this use fresh
            // evidence objects.
            evidence.Objects = evidence.Objects.AsSpan(0, 2).ToArray();
            assert(miss().Count != 0, "Omitting any discovered GUID fails full-inventory acceptance");
            var brief = new CarObjectAcceptance { SustainedSeconds = 60 };
            // 60 seconds falls short of the two-hour requirement that 7200 s met above.
            assert(CarObjectAcceptanceGate.Evaluate(brief, required, "generic", "test", new Dictionary<string,string>()).Any(e => e.Contains("Two-hour")), "Brief diagnostics cannot satisfy sustained timing evidence");
            var silent = new EventAuditionEvidence { Lifecycle = EventLifecycle.AuthoredOneShot, Trials = [new AuditionTrial { Frames = 48_000, Peak = 0 }] };
            // One trial of 48,000 frames with peak 0 is expected to stay unresolved.
            InventoryAudit.Classify(silent); assert(silent.Status == AuditionStatus.SilentOrNotObserved, "Silent one-shot remains unresolved, never automatically labelled playable or empty");
            // A nonzero peak promotes the status, but both verification flags are expected to stay
            // false.
            silent.Trials[0].Peak = .1; InventoryAudit.Classify(silent); assert(silent.Status == AuditionStatus.ObservedSpatialized && !silent.TriggerSequenceVerified && !silent.ContentSemanticsVerified, "One-shot signal does not establish native trigger sequence or content meaning");
            // One silent trial and one audible trial are expected to give Failed; a later
            // six-channel audible trial is expected to give Unsupported.
            var conditional = new EventAuditionEvidence { Trials = [new AuditionTrial { Frames = 48_000 }, new AuditionTrial { Frames=48_000, Peak=.2 }] };
            InventoryAudit.Classify(conditional); assert(conditional.Status == AuditionStatus.Failed, "Joint-control activation is reported as conditional");
            conditional.Trials[1].Channels=6; InventoryAudit.Classify(conditional); assert(conditional.Status == AuditionStatus.Unsupported, "Unsupported channel layout is not a playback pass");
            var anchors = new Geometry { Wheelbase=2.8, FrontTrack=1.6, RearTrack=1.7 }.Anchors();
            // Expected anchor signs: all Z below zero, FL with X below zero and Y above zero, FR
            // with X above zero, RL with Y below zero.
            assert(anchors.Select(a=>a.Id).ToHashSet().SetEquals(new[]{"FL","FR","RL","RR"}) && anchors.All(a=>a.Z<0) && anchors[0].X<0 && anchors[1].X>0 && anchors[0].Y>0 && anchors[2].Y<0,
                "Four-corner geometry and negative-Z metadata preserved (not a live renderer test)");
            File.WriteAllLines(Path.Combine(output, "inventory-regression.txt"), results);
            return 0;
        }
        catch (Exception error)
        {
            // The results file is written on failure too, keeping the PASS lines reached before
            // the error.
            results.Add("FAIL: " + error);
            File.WriteAllLines(Path.Combine(output, "inventory-regression.txt"), results);
            return 1;
        }
    }
}
