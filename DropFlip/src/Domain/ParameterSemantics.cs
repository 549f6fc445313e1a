namespace DropFlip.Domain;

/// <summary>
/// What the parameter probe measured for one parameter of an event. An event without parameters
/// gets one record named after the event itself.
/// </summary>
public sealed class ParameterSemantics
{
    public string ParameterName { get; set; } = "";

    public bool GameControlled { get; set; }

    public bool AutomaticOrReadOnly { get; set; }

    public float Min { get; set; }

    public float Max { get; set; }

    public float Default { get; set; }

    /// <summary>
    /// "Low", "Medium" or "High".
    /// </summary>
    public string Confidence { get; set; } = "Low";

    public string InferredSemantics { get; set; } = "";

    public bool SetAttempted { get; set; }

    public List<ProbeObservation> Observations { get; set; } = new();
}

/// <summary>
/// One measured window: the requested value, the other controls held meanwhile, the FMOD result
/// codes keyed by call, and the output level.
/// </summary>
public sealed class ProbeObservation
{
    public string Context { get; set; } = "";

    public float Requested { get; set; }

    public float? Readback { get; set; }

    /// <summary>
    /// Null when no audio was captured.
    /// </summary>
    public double? Rms { get; set; }

    public double? Peak { get; set; }

    public Dictionary<string, string> Results { get; set; } = new();

    public Dictionary<string, float> CompanionValues { get; set; } = new();
}
