/*
 * Builds a runtime contract for a car profile's sound events. It hashes the bank files and native
 * FMOD libraries the events depend on and turns each event into a runtime record that starts with
 * unresolved notes. It then overlays supplied behaviour evidence only where that evidence matches
 * the discovered dependencies, reference files and parameters. Evidence is applied after all
 * events exist, because it looks them up by id and validates the whole contract.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using DropFlip.Compatibility;
using DropFlip.Domain;
namespace DropFlip.Services;
public static class RuntimeContracts
{
    public static EventRuntimeContract Discover(CarProfile profile)
    {
        var contract = new EventRuntimeContract { CarId = SpatialBridge.CarId(profile.Source) };
        // Takes each event's bank, then every .bank file in the bank folders that exist. It adds
        // base-directory copies of the common banks only when no event folder holds that file
        // name, and always adds the two DLLs. Full paths are deduplicated case-insensitively, so
        // events sharing a folder with A.bank and B.bank yield each file once.
        string[] dependencies = profile.Events.Select(e => e.Bank).Concat(profile.Events.Select(e => Path.GetDirectoryName(e.Bank)).Where(d => d is not null && Directory.Exists(d)).Distinct(StringComparer.OrdinalIgnoreCase).SelectMany(d => Directory.GetFiles(d!, "*.bank")))
            .Concat(new[] { "common.bank", "common.strings.bank" }.Where(n => !profile.Events.Any(e => File.Exists(Path.Combine(Path.GetDirectoryName(e.Bank)!, n)))).Select(n => Path.Combine(AppContext.BaseDirectory, n)))
            .Concat(new[] { "fmod64.dll", "fmodstudio64.dll" }.Select(n => Path.Combine(AppContext.BaseDirectory, n)))
            .Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // An absent file gets the hash "MISSING". ".dll" is checked before ".strings.bank", so
        // common.strings.bank becomes Strings and common.bank becomes Bank.
        foreach (string dependency in dependencies) contract.Dependencies.Add(new() { Path = dependency, Sha256 = File.Exists(dependency) ? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(dependency))) : "MISSING", Kind = dependency.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ? "Runtime" : dependency.EndsWith(".strings.bank", StringComparison.OrdinalIgnoreCase) ? "Strings" : "Bank" });
        foreach (SoundEvent e in profile.Events)
        {
            // OneShot true, false or null maps to OneShot, Sustained or Unknown. Audition is a
            // Trigger for one-shots and a Gate otherwise, including Unknown.
            var runtime = new RuntimeEvent { Id = e.Id, Name = e.Name, Path = e.Path, Bank = e.Bank, Resolved = e.Resolved, DependencyPaths = dependencies, AuthoredLifecycle = e.OneShot == true ? "OneShot" : e.OneShot == false ? "Sustained" : "Unknown", AuthoredLengthMs = e.AuthoredLengthMs, Is3D = e.Is3D, SpatialRole = e.Role.ToString(), AutomaticStrategy = e.AutomaticStrategy, Audition = new RuntimeBehaviour { Kind = e.OneShot == true ? "OneShot" : "StateDriven", Verified = true, Evidence = "Explicit audition start/stop controls; not inferred native behaviour", Activation = e.OneShot == true ? "Trigger" : "Gate", ControlKey = "audition/active", Retrigger = "Restart", Stop = "Immediate", Restart = "Never", CooldownMs = 0 } };
            if (!e.Resolved) runtime.Unresolved.Add(e.ResolutionIssue ?? "FMOD GUID is not resolved in the available banks.");
            // Every bank load failure is copied onto every event.
            foreach (var loadIssue in profile.BankLoadIssues) runtime.Unresolved.Add($"Dependency {Path.GetFileName(loadIssue.Key)} failed to load: {loadIssue.Value}");
            if (contract.Dependencies.Any(d => d.Sha256 == "MISSING")) runtime.Unresolved.Add("A required bank dependency is unavailable.");
            // This note is added to every event, so every event stays unresolved unless accepted
            // evidence clears its list.
            runtime.Unresolved.Add("Native activation, stop and retrigger rules are not exposed by FMOD metadata.");
            if (e.OneShot != true) runtime.Unresolved.Add("Sustained FMOD metadata does not distinguish continuous from state-driven native behaviour.");
            foreach (var parameter in e.Parameters)
            {
                // Only GAME_CONTROLLED parameters are unverified. Any other type is treated as
                // evaluated by FMOD itself.
                bool verifiedAutomatic = parameter.Type != "GAME_CONTROLLED";
                runtime.Parameters.Add(new RuntimeParameter { Name = parameter.Name, Minimum = parameter.Minimum, Maximum = parameter.Maximum, Default = parameter.Default, Type = parameter.Type, Source = verifiedAutomatic ? "FmodAutomatic" : "Unresolved", Meaning = verifiedAutomatic ? parameter.Type : "UNRESOLVED", Units = "UNRESOLVED", Evidence = verifiedAutomatic ? "FMOD parameter description; FMOD owns evaluation" : "FMOD range/default only; no native binding evidence", Verified = verifiedAutomatic, AuthoredTransform = e.AudioParameterMappings.GetValueOrDefault(parameter.Name) });
                if (!verifiedAutomatic) runtime.Unresolved.Add(parameter.Name + ": control source, meaning and units unresolved.");
            }
            contract.Events.Add(runtime);
        }
        ApplyEvidence(profile, contract);
        return contract;
    }
    /// <summary>
    /// Without evidence the contract is left as discovered. Any mismatch rejects all the evidence
    /// and adds one profile warning.
    /// </summary>
    static void ApplyEvidence(CarProfile profile, EventRuntimeContract contract)
    {
        // Re-reads and rehashes the file on disk, so an edited or deleted reference fails.
        bool Matches(RuntimeDependency d) => System.IO.File.Exists(d.Path) && System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.IO.File.ReadAllBytes(d.Path))) == d.Sha256;
        RuntimeBehaviourEvidence? evidence = profile.RuntimeEvidence;
        if (evidence is null) return;
        // The dependency sets must match by count and by each path and hash. There must be at
        // least one reference, every reference must match, and event ids must be unique.
        if (evidence.Schema != "calvato.behaviour-evidence/1" || evidence.CarId != contract.CarId || evidence.Dependencies.Count != contract.Dependencies.Count || !contract.Dependencies.All(d => evidence.Dependencies.Any(x => x.Path.Equals(d.Path, StringComparison.OrdinalIgnoreCase) && x.Sha256 == d.Sha256)) || evidence.References.Count <= 0 || !evidence.References.All(Matches) || evidence.Events.Select(e => e.Id).Distinct().Count() != evidence.Events.Count)
        {
            profile.Warnings.Add("Behaviour evidence is stale, incomplete or mismatched; unresolved native fallback retained.");
            return;
        }
        foreach (RuntimeEvent supplied in evidence.Events)
        {
            RuntimeEvent? discovered = contract.Events.FirstOrDefault(e => e.Id == supplied.Id);
            // An event is skipped if it is unknown, unresolved or has different parameters, or if
            // its behaviour is unverified, not Native or carries unresolved notes. A one-shot also
            // cannot take a non-OneShot behaviour.
            if (discovered is null || !discovered.Resolved || discovered.Parameters.Count != supplied.Parameters.Count || !discovered.Parameters.All(p => supplied.Parameters.Any(q => q.Name == p.Name && q.Type == p.Type && q.Minimum == p.Minimum && q.Maximum == p.Maximum && q.Default == p.Default)) || !supplied.Behaviour.Verified || supplied.ControlScope != "Native" || supplied.Unresolved.Count > 0 || (discovered.AuthoredLifecycle == "OneShot" && supplied.Behaviour.Kind != "OneShot")) continue;
            // Kept so a change that breaks contract validation can be undone.
            var previousBehaviour = discovered.Behaviour; var previousParameters = discovered.Parameters; var previousRole = discovered.SpatialRole;
            discovered.Behaviour = supplied.Behaviour; discovered.Parameters = supplied.Parameters;
            // A user override keeps the discovered spatial role.
            if (!profile.Events.Single(e => e.Id == discovered.Id).UserOverride) discovered.SpatialRole = supplied.SpatialRole;
            // Validation runs over the whole contract after each event. On success the unresolved
            // notes are replaced by a single note only if the event still cannot operate.
            if (contract.Validate().Length != 0) { discovered.Behaviour = previousBehaviour; discovered.Parameters = previousParameters; discovered.SpatialRole = previousRole; }
            else { discovered.Unresolved.Clear(); if (!discovered.CanOperate) discovered.Unresolved.Add("Evidence does not resolve all required control bindings."); }
        }
    }
    /// <summary>
    /// Stores the fresh contract on the profile and returns it.
    /// </summary>
    public static EventRuntimeContract Refresh(CarProfile profile) => profile.RuntimeContract = Discover(profile);
}
