/*
 * Reads, validates and writes car profiles as camel-case JSON with enums as strings, and tracks
 * the editing workflow of one profile. Profiles.Load and Save both refuse a profile whose Validate
 * returns errors. Save writes through a temporary file and keeps a timestamped copy of any file it
 * replaces. Session holds the current profile, records each workflow state in a capped history and
 * raises Changed on every move. It judges dirtiness by comparing the profile's serialized JSON
 * with the snapshot taken at the last load or save, and ApplyScan merges a rescan of the same
 * source folder into the current profile.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using DropFlip.Domain;

namespace DropFlip.Services;

public static class Profiles
{
    /// <summary>
    /// MaxDepth 48 bounds nesting depth for both reading and writing.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() },
        MaxDepth = 48
    };

    public static string Serialize(CarProfile profile) => JsonSerializer.Serialize(profile, Json);
    public static CarProfile Load(string path)
    {
        // Files over 16,000,000 bytes are rejected before any text is read.
        if (new FileInfo(path).Length > 16_000_000) throw new InvalidDataException("This profile exceeds the supported size.");
        var p = JsonSerializer.Deserialize<CarProfile>(File.ReadAllText(path), Json) ?? throw new InvalidDataException("The profile is empty.");
        var errors = p.Validate();
        if (errors.Count > 0) throw new InvalidDataException(string.Join(" ", errors));
        // Load overwrites the stored RuntimeCompatibility and each event's Playback, so these are
        // never taken from disk.
        p.RuntimeCompatibility = "Spatial V5 handoff package supported; full editor/runtime contract pending verification";
        foreach (var e in p.Events) e.Playback = PlaybackStrategy.SharedDefault;
        return p;
    }

    public static void Save(CarProfile p, string path)
    {
        SourceProtection.EnsureOutput(p, path);
        if (!Path.GetExtension(path).Equals(".json", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Profiles must be saved as JSON, never over audio or car configuration assets.");
        var errors = p.Validate();
        if (errors.Count > 0) throw new InvalidDataException(string.Join(" ", errors));
        var destination = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // A unique temp name in the same folder lets the final Move replace the destination in one
        // step. The finally block removes the temp file if writing or moving failed.
        var temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // Stamped before serializing so the written file carries the save time.
        p.UpdatedUtc = DateTime.UtcNow;
        try
        {
            File.WriteAllText(temporary, Serialize(p));
            // The old file is copied, not moved, to a name with a millisecond UTC stamp and a
            // GUID, so repeated saves keep every earlier version.
            if (File.Exists(destination)) File.Copy(destination, destination + ".previous-" + DateTime.UtcNow.ToString("yyyyMMddTHHmmssfff") + "-" + Guid.NewGuid().ToString("N") + ".json");
            File.Move(temporary, destination, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
        Log.Write("profile.saved", destination);
    }
}

public sealed class Session
{
    /// <summary>
    /// JSON of the profile at the last load or save from a path. It is empty for a never-saved
    /// profile, which makes Dirty true because serialized JSON is never empty.
    /// </summary>
    private string snapshot = "";
    public WorkflowState State { get; private set; } = WorkflowState.NoCar;
    public CarProfile? Profile { get; private set; }
    public string? SavedPath { get; private set; }
    public string? Error { get; private set; }
    public bool Dirty => Profile != null && Profiles.Serialize(Profile) != snapshot;
    /// <summary>
    /// Requires no validation errors, every event resolved and no scan in progress.
    /// </summary>
    public bool CanCreate => Profile is { } p && p.Validate().Count == 0 && p.Events.All(e => e.Resolved) && State != WorkflowState.Scanning;
    public List<WorkflowState> Transitions { get; } = [WorkflowState.NoCar];
    public event Action? Changed;
    /// <summary>
    /// Keeps only the 128 most recent states by dropping the oldest, and raises Changed after every
    /// move.
    /// </summary>
    private void Move(WorkflowState state) { State = state; Transitions.Add(state); if (Transitions.Count > 128) Transitions.RemoveAt(0); Changed?.Invoke(); }
    /// <summary>
    /// Scanning always follows CarSelected, so the history shows both states.
    /// </summary>
    public void BeginScan(string path) { if (!Directory.Exists(path)) throw new InvalidDataException("That folder is unavailable. Choose a car folder."); Error = null; Move(WorkflowState.CarSelected); Move(WorkflowState.Scanning); }
    /// <summary>
    /// Cancellation is recorded as Cancelled and any other exception as Failed, with its message
    /// kept in Error.
    /// </summary>
    public void Fail(Exception error) { Error = error.Message; Move(error is OperationCanceledException ? WorkflowState.Cancelled : WorkflowState.Failed); }
    public void ConfigurePreview()
    {
        if (Profile is null || State == WorkflowState.Scanning) throw new InvalidOperationException("Scan a car before previewing.");
        Move(WorkflowState.PreviewConfigured);
    }
    public void MarkHandoff()
    {
        if (!CanCreate) throw new InvalidOperationException("Resolve profile validation before export.");
        Move(WorkflowState.HandoffReady);
    }

    /// <summary>
    /// A recovered profile gets no path, so it is treated as unsaved and dirty.
    /// </summary>
    public void LoadProfile(string path, bool recovered = false) => Set(Profiles.Load(path), recovered ? null : path);
    public void Set(CarProfile p, string? path = null)
    {
        Profile = p; SavedPath = path; snapshot = path == null ? "" : Profiles.Serialize(p); Error = null;
        // Without a path, the profile counts as a fresh scan. The state goes to ScanComplete, then
        // to LowConfidence if any event is unresolved or low-confidence and not overridden, else
        // to ProfileValid.
        Move(path == null ? WorkflowState.ScanComplete : WorkflowState.ProfileCreated);
        if (path == null) Move(p.Events.Any(e => !e.Resolved || e is { Confidence: "Low", IsOverride: false }) ? WorkflowState.LowConfidence : WorkflowState.ProfileValid);
    }
    public void ApplyScan(CarProfile fresh)
    {
        string? path = null;
        string previousSnapshot = "";
        var old = Profile;
        if (old != null && string.Equals(Path.GetFullPath(old.Source).TrimEnd('\\'), Path.GetFullPath(fresh.Source).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
        {
            path = SavedPath;
            previousSnapshot = snapshot;
            // Fingerprints are compared as key-ordered sequences, so their order in the
            // collections does not matter; runtime evidence survives only when they match.
            bool fingerprintChanged = !old.BankFingerprints.OrderBy(x => x.Key).SequenceEqual(fresh.BankFingerprints.OrderBy(x => x.Key));
            if (!fingerprintChanged) fresh.RuntimeEvidence = old.RuntimeEvidence;
            foreach (var e in fresh.Events)
            {
                var previous = old.Events.FirstOrDefault(x => x.Id == e.Id);
                if (previous != null)
                {
                    if (previous.IsOverride)
                    {
                        // An Automatic override is dropped with a warning when geometry is invalid
                        // or the event has no automatic strategy, the same rule SetRole enforces.
                        if (previous.Role == SoundRole.AutomaticPositional && (!fresh.Geometry.Valid || e.AutomaticStrategy == "None"))
                        {
                            fresh.Warnings.Add($"Previous Automatic override for {e.Name} needs review because its geometry or strategy is unavailable; Shared fallback retained.");
                        }
                        else { e.Role = previous.Role; e.UserOverride = previous.UserOverride; }
                    }
                    // Preserve edited 3D fit under the previous owner/profile GUIDs.
                    e.X = previous.X; e.Y = previous.Y; e.Z = previous.Z; e.LevelDb = previous.LevelDb;
                    // The band array is cloned so the fresh and old events do not share one array.
                    e.EqPreset = previous.EqPreset; e.EqEnabled = previous.EqEnabled; e.EqPreampDb = previous.EqPreampDb; e.EqBandsDb = (float[])previous.EqBandsDb.Clone();
                }
            }
            // Combines old retired events with old events missing from the fresh scan, one per Id.
            // GroupBy keeps the last, so a just-removed event replaces an older archived record
            // with the same Id.
            fresh.RetiredEvents = old.RetiredEvents
                .Concat(old.Events.Where(x => fresh.Events.All(e => e.Id != x.Id)))
                .GroupBy(x => x.Id).Select(x => x.Last()).ToList();
            if (fingerprintChanged) fresh.Warnings.Add("Bank fingerprint changed. Matching GUID edits retained; previous probe evidence invalidated; removed events archived in the profile.");
                if (fresh.RetiredEvents.Count > 0) fresh.Warnings.Add($"{fresh.RetiredEvents.Count} previous events are absent and retained as historical records.");
        }
        // The previous snapshot is kept, so a merged rescan shows as dirty whenever its JSON
        // differs from the last save.
        Profile = fresh; SavedPath = path; snapshot = previousSnapshot; Error = null;
        Move(WorkflowState.ScanComplete);
        Move(fresh.Events.Any(e => !e.Resolved || e is { Confidence: "Low", IsOverride: false }) ? WorkflowState.LowConfidence : WorkflowState.ProfileValid);
    }
    public void SetRole(SoundEvent e, SoundRole role)
    {
        if (Profile == null || !Profile.Events.Contains(e)) throw new InvalidOperationException("No current event.");
        if (role == SoundRole.AutomaticPositional && (!Profile.Geometry.Valid || e.AutomaticStrategy == "None")) throw new InvalidOperationException("No supported wheel strategy or geometry. Keep this event in the normal mix.");
        if (role == SoundRole.MovableSpatial && !e.Resolved) throw new InvalidOperationException("Resolve the FMOD event before promoting it to a movable object.");
        e.Role = role; e.UserOverride = true;
        // Each role change re-evaluates confidence over all events.
        Move(Profile.Events.Any(x => !x.Resolved || x is { Confidence: "Low", IsOverride: false }) ? WorkflowState.LowConfidence : WorkflowState.ProfileValid);
    }
    public void Edit(SoundEvent e, double x, double y, double z, double level)
    {
        if (Profile == null || !Profile.Events.Contains(e) || new[] { x, y, z, level }.Any(v => !double.IsFinite(v))) throw new InvalidOperationException("Select a current sound and finite position/level values.");
        // Out-of-range values are clamped, not rejected: x or y 12 becomes 10, z 7 becomes 5, and
        // level -80 becomes -60.
        e.X = Math.Clamp(x, -10, 10); e.Y = Math.Clamp(y, -10, 10); e.Z = Math.Clamp(z, -3, 5); e.LevelDb = Math.Clamp(level, -60, 12);
        Changed?.Invoke();
    }
    public void Notify() => Changed?.Invoke();
    public void Save(string path)
    {
        if (Profile == null) throw new InvalidOperationException("No profile to save.");
        if (Profile.Validate().Count > 0) throw new InvalidDataException(string.Join(" ", Profile.Validate()));
        // The state moves to ProfileValid before writing. If Profiles.Save throws, it stays there,
        // and SavedPath and the snapshot keep their old values.
        Move(WorkflowState.ProfileValid);
        Profiles.Save(Profile, path);
        SavedPath = path; snapshot = Profiles.Serialize(Profile); Move(WorkflowState.ProfileCreated);
    }
}
