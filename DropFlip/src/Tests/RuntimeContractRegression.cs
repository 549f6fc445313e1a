/*
 * Scans a car and asserts properties of its discovered behaviour contract. It then exports the car
 * with every event given the same name, and feeds hand-built evidence through
 * RuntimeContracts.Refresh before and after tampering with it. Each passing assertion appends a
 * PASS line. The first failure throws, is recorded as a FAIL line, and ends the run with exit code
 * 1. Results go to discovery-contract-tests.txt in the output folder.
 */
using DropFlip.Compatibility;
using DropFlip.Services;
using System.Text.Json;
using DropFlip.Domain;
namespace DropFlip.Tests;
internal static class RuntimeContractRegression
{
    internal static int Run(string source, string output)
    {
        var checks = new List<string>();
        Directory.CreateDirectory(output);
        try
        {
            var profile = new Scanner().Scan(source, null, default);
            var initial = profile.RuntimeContract;
            // Sorting the profile's GUIDs by their position in the contract makes the comparison
            // ignore order, so with equal counts it checks that both hold the same GUIDs.
            Require(initial.Events.Count == profile.Events.Count && initial.Events.Select(e => e.Id).SequenceEqual(profile.Events.Select(e => e.Id).OrderBy(id => initial.Events.FindIndex(e => e.Id == id))), "Discovery produces a behaviour contract for every GUID", checks);
            Require(initial.Events.All(e => !e.CanOperate && e.Unresolved.Count > 0 && e.Fallback == "PreserveNative"), "Metadata alone leaves native behaviour unresolved and fallback explicit", checks);
            Require(initial.Events.All(e => e.Audition.Verified && e.Audition.ControlKey == "audition/active"), "Explicit audition commands are separately described for every event", checks);
            // Giving every event one shared name makes the export check below pass only if each
            // event is kept under its own GUID.
            foreach (var existing in profile.Events) existing.Name = "unseen-identical-label";
            using (var duplicateLabels = JsonDocument.Parse(File.ReadAllText(SpatialBridge.Prepare(profile, Path.Combine(output, "duplicate-labels")).SpatialProfilePath)))
            {
                var root = duplicateLabels.RootElement;
                var spatialSettings = root.GetProperty("Stems");
                // Format "D" is the 36-character hyphenated GUID text.
                Require(spatialSettings.EnumerateObject().Count() == profile.Events.Count && profile.Events.All(e => spatialSettings.TryGetProperty(e.Id.ToString("D"), out _)), "Duplicate unknown names survive export as independent GUID objects", checks);
            }

            var contract = profile.RuntimeContract;
            var evidenceFile = Path.Combine(output, "synthetic-evidence-reference.txt");
            File.WriteAllText(evidenceFile, "Synthetic importer validation only; not native or physical acceptance.");
            // The JSON round trip yields a detached copy, so editing it leaves the contract
            // untouched; First throws, and the run fails, if no resolved sustained event exists.
            var target = JsonSerializer.Deserialize<RuntimeEvent>(JsonSerializer.Serialize(contract.Events.First(e => e.Resolved && e.AuthoredLifecycle == "Sustained")))!;
            target.Unresolved.Clear(); target.SpatialRole = "MovableSpatial";
            target.Behaviour = new() { Kind = "StateDriven", Activation = "Gate", ControlKey = "ac.physics.throttle", Stop = "Immediate", Retrigger = "IgnoreWhilePlaying", Restart = "Never", Verified = true, Evidence = "Synthetic evidence-import test" };
            foreach (var parameter in target.Parameters.Where(p => p.Type == "GAME_CONTROLLED")) { parameter.Source = "AuthoredDefault"; parameter.Verified = true; parameter.Evidence = "Synthetic default binding"; parameter.Meaning = "Synthetic constant"; parameter.Units = "FMOD authored units"; }
            // The reference hash is taken from the file just written, so it matches until it is
            // overwritten below.
            profile.RuntimeEvidence = new() { CarId = contract.CarId, Dependencies = contract.Dependencies, References = [new() { Path = evidenceFile, Sha256 = SourceProtection.Hash(evidenceFile) }], Events = [target] };
            var verified = RuntimeContracts.Refresh(profile);
            Require(verified.Events.Single(e => e.Id == target.Id).CanOperate, "Matching GUID, metadata, dependency hashes and referenced evidence can resolve behaviour without player changes", checks);
            Require(verified.Events.Where(e => e.Id != target.Id).All(e => !e.CanOperate), "Evidence for one event cannot promote unrelated events", checks);
            Require(verified.Events.Single(e => e.Id == target.Id).SpatialRole == "MovableSpatial", "Evidence supplies classification independently of event names", checks);
            // A hash that no longer matches the referenced file must withdraw the evidence from
            // every event.
            profile.RuntimeEvidence.References[0].Sha256 = "changed";
            Require(RuntimeContracts.Refresh(profile).Events.All(e => !e.CanOperate), "Stale reference evidence returns the event to unresolved fallback", checks);
            // Restoring the hash leaves the invented parameter as the only reason the next check
            // could pass or fail.
            profile.RuntimeEvidence.References[0].Sha256 = SourceProtection.Hash(evidenceFile);
            // target is the same object held in RuntimeEvidence.Events, so this edits the evidence
            // under test.
            target.Parameters.Add(new() { Name = "invented", Type = "GAME_CONTROLLED", Minimum = 0, Maximum = 1, Source = "AuthoredDefault", Verified = true });
            Require(RuntimeContracts.Refresh(profile).Events.All(e => !e.CanOperate), "Evidence cannot add invented FMOD parameters", checks);
            File.WriteAllLines(Path.Combine(output, "discovery-contract-tests.txt"), checks);
            return 0;
        }
        catch (Exception exception) { checks.Add("FAIL: " + exception); File.WriteAllLines(Path.Combine(output, "discovery-contract-tests.txt"), checks); return 1; }
    }
    /// <summary>
    /// Throws on failure, so no later check runs once one fails.
    /// </summary>
    static void Require(bool ok, string text, List<string> checks) { if (!ok) throw new Exception(text); checks.Add("PASS: " + text); }
}
