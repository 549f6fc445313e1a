/*
 * Serializable records of an offline audition run. An InventoryEvidence holds the run's provenance
 * (source, runtime hash, dependency and source-fingerprint maps, completeness flags) and one
 * EventAuditionEvidence per event, each with its parameter bindings and trials. The types hold
 * data only, and every string and collection starts non-null, so a freshly built object can be
 * read without null checks.
 */
namespace DropFlip.Domain;

public sealed class InventoryEvidence
{
    public string Schema { get; set; } = "dropflip.inventory-evidence/1";

    public string Source { get; set; } = "";

    public string RuntimeHash { get; set; } = "";

    public Dictionary<string, string> Dependencies { get; set; } = new();

    public Dictionary<string, string> SourceFingerprints { get; set; } = new();

    /// <summary>
    /// Set from the clock when the object is constructed; deserialization overwrites it when the
    /// data supplies a value.
    /// </summary>
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;

    public bool Complete { get; set; }

    public bool SourceUnchanged { get; set; }

    public string[] SourceChanges { get; set; } = Array.Empty<string>();

    public bool FullCompatibilityVerified { get; set; }

    /// <summary>
    /// Default statement of the limits of the evidence, carried in every serialized record unless
    /// replaced.
    /// </summary>
    public string Scope { get; set; } =
        "Offline GUID-resolved audition experiments at 0.25 instance gain, coincident listener/emitter, no per-event EQ or physical output. Signal is not semantic correctness, native ownership or sustained-load evidence. Midpoint/range trials are synthetic hypotheses, not verified telemetry bindings.";

    public List<EventAuditionEvidence> Events { get; set; } = new();

    public List<string> ContentReviewFlags { get; set; } = new();
}

public sealed class EventAuditionEvidence
{
    public Guid Id { get; set; }

    public string Name { get; set; } = "";

    public string Path { get; set; } = "";

    public string Bank { get; set; } = "";

    public AuditionStatus Status { get; set; }

    public EventLifecycle Lifecycle { get; set; }

    public string RequestedOwnership { get; set; } = "";

    public bool TriggerSequenceVerified { get; set; }

    public bool ContentSemanticsVerified { get; set; }

    public bool NativeFallbackVerified { get; set; }

    /// <summary>
    /// Stays at this default unless an audition records a reason, so an event that was never
    /// exercised still serializes with an explanation.
    /// </summary>
    public string Reason { get; set; } = "Not exercised";

    public List<ParameterBindingEvidence> Bindings { get; set; } = new();

    public List<AuditionTrial> Trials { get; set; } = new();
}

public sealed record ParameterBindingEvidence(
    string Name,
    string Type,
    float Minimum,
    float Maximum,
    string Meaning,
    string Units,
    string Source,
    string Verification);
