using DropFlip.Compatibility;

namespace DropFlip.Domain;

/// <summary>
/// Everything DropFlip knows about one car folder: its banks, AC data, geometry and events.
/// </summary>
public sealed class CarProfile
{
    public const string CurrentSchema = "dropflip.profile/1";

    public string Schema { get; set; } = CurrentSchema;

    /// <summary>
    /// Full path of the car folder.
    /// </summary>
    public string Source { get; set; } = "";

    public string Name { get; set; } = "";

    public string Author { get; set; } = "";

    public string? ImagePath { get; set; }

    public long BankBytes { get; set; }

    /// <summary>
    /// Bank path relative to the car folder → SHA-256 hex.
    /// </summary>
    public Dictionary<string, string> BankFingerprints { get; set; } = new();

    /// <summary>
    /// Full bank path → FMOD result of the failed load.
    /// </summary>
    public Dictionary<string, string> BankLoadIssues { get; set; } = new();

    /// <summary>
    /// AC data keyed "file/SECTION/KEY", e.g. "engine/ENGINE_DATA/LIMITER".
    /// </summary>
    public Dictionary<string, string> AcContext { get; set; } = new();

    public Geometry Geometry { get; set; } = new();

    public List<string> Warnings { get; set; } = new();

    public List<SoundEvent> Events { get; set; } = new();

    public List<SoundEvent> RetiredEvents { get; set; } = new();

    public EventRuntimeContract RuntimeContract { get; set; } = new();

    public RuntimeBehaviourEvidence? RuntimeEvidence { get; set; }

    public string RuntimeCompatibility { get; set; } = "";

    public DateTime UpdatedUtc { get; set; }

    public string? SemanticsProbeVersion { get; set; }

    /// <summary>
    /// Every problem that makes the profile unusable; empty when it is valid. Unresolved events
    /// are allowed here.
    /// </summary>
    public List<string> Validate()
    {
        var errors = new List<string>();
        if (Schema != CurrentSchema) errors.Add("Unsupported profile schema.");
        if (string.IsNullOrWhiteSpace(Source)) errors.Add("The profile has no source car folder.");
        if (Events is not { Count: > 0 }) { errors.Add("The profile contains no sound events."); return errors; }
        if (Events.Any(e => e.Id == Guid.Empty) || Events.Select(e => e.Id).Distinct().Count() != Events.Count) errors.Add("Event GUIDs must be present and unique.");
        foreach (var e in Events)
            if (!new[] { e.X, e.Y, e.Z, e.LevelDb }.All(double.IsFinite) || !float.IsFinite(e.EqPreampDb) || e.EqBandsDb is not { Length: 10 } || !e.EqBandsDb.All(float.IsFinite))
                errors.Add(e.Name + ": position, level and EQ must be finite, with ten EQ bands.");
        return errors;
    }
}
