namespace DropFlip.Domain;

/// <summary>
/// One offline audition of an event under fixed controls, with the measured PCM.
/// </summary>
public sealed class AuditionTrial
{
    public string Sequence { get; set; } = "";

    public Dictionary<string, float> Controls { get; set; } = new();

    public Dictionary<string, float> InitialControls { get; set; } = new();

    public Dictionary<string, float> MappedInitialControls { get; set; } = new();

    public Dictionary<string, float> MappedFinalControls { get; set; } = new();

    public int? TransitionAtMs { get; set; }

    public List<ParameterApplication> ParameterApplications { get; set; } = new();

    public string State { get; set; } = "";

    public string? Error { get; set; }

    public long Frames { get; set; }

    public int Channels { get; set; }

    public int SampleRate { get; set; }

    public double Peak { get; set; }

    public double Rms { get; set; }

    public double StereoCorrelation { get; set; }

    public double ZeroCrossingRate { get; set; }

    public string PcmSha256 { get; set; } = "";

    public long NonFiniteSamples { get; set; }

    /// <summary>
    /// Audio was captured and rose above the 1e-5 silence floor.
    /// </summary>
    public bool HasSignal => Frames > 0 && Peak > 1e-5;
}

/// <summary>
/// A parameter set during a trial ("Before start" or "Live transition") and what FMOD read back.
/// </summary>
public sealed record ParameterApplication(string Phase, string Name, float Requested, float? Readback, bool Applied);

public enum AuditionStatus
{
    SilentOrNotObserved = 0,
    ObservedCore,
    ObservedSpatialized,
    Failed,
    Unsupported
}

public enum EventLifecycle
{
    Unknown = 0,
    AuthoredOneShot,
    AuthoredSustained
}
