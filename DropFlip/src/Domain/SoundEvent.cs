namespace DropFlip.Domain;

/// <summary>
/// One FMOD event of the car, keyed by its GUID, with its recommended and chosen role and the
/// user's placement, level and EQ.
/// </summary>
public sealed class SoundEvent
{
    public Guid Id { get; set; }

    public string Name { get; set; } = "";

    /// <summary>
    /// "event:/…", or empty when neither the bank nor the manifest names it.
    /// </summary>
    public string Path { get; set; } = "";

    /// <summary>
    /// Full path of the bank that holds the event.
    /// </summary>
    public string Bank { get; set; } = "";

    public bool Resolved { get; set; }

    public string PathResult { get; set; } = "";

    public string? ResolutionIssue { get; set; }

    public bool? OneShot { get; set; }

    public bool? Is3D { get; set; }

    public int? AuthoredLengthMs { get; set; }

    public List<ParameterInfo> Parameters { get; set; } = new();

    public ControlCapability Capability { get; set; }

    public SoundRole SuggestedRole { get; set; }

    public SoundRole Role { get; set; }

    public bool UserOverride { get; set; }

    /// <summary>
    /// An explicit user choice, even when it equals the recommendation.
    /// </summary>
    public bool IsOverride => UserOverride;

    /// <summary>
    /// "Low", "Medium" or "High".
    /// </summary>
    public string Confidence { get; set; } = "Low";

    public string Evidence { get; set; } = "";

    public string Category { get; set; } = "";

    public string AutomaticStrategy { get; set; } = "None";

    public PlaybackStrategy Playback { get; set; }

    public Dictionary<string, string> ParameterMappings { get; set; } = new();

    /// <summary>
    /// Car-authored conversions (AUDIO_PARAMETER_TRANSFORM) keyed by parameter name.
    /// </summary>
    public Dictionary<string, string> AudioParameterMappings { get; set; } = new();

    public double X { get; set; }

    public double Y { get; set; }

    public double Z { get; set; }

    public double LevelDb { get; set; }

    public string? EqPreset { get; set; }

    public bool EqEnabled { get; set; }

    public float EqPreampDb { get; set; }

    public float[] EqBandsDb { get; set; } = new float[10];

    public List<ParameterSemantics> Semantics { get; set; } = new();
}
