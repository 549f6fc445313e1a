namespace DropFlip.Domain;

/// <summary>
/// How an event is owned in the Spatial mix. The names are written as they stand into profiles,
/// runtime contracts and the Spatial handoff.
/// </summary>
public enum SoundRole
{
    SharedDefault = 0,
    MovableSpatial,
    AutomaticPositional,
    /// <summary>
    /// The car's own audio conversion is not supported, so Assetto keeps playing the event.
    /// </summary>
    KeepAssetto
}

/// <summary>
/// What the bank exposes for runtime control. Manifest-only events keep Unresolved.
/// </summary>
public enum ControlCapability
{
    Unresolved = 0,
    NoGameParameters,
    ParametersDiscovered
}

/// <summary>
/// How the event is played at runtime. Every event stays on SharedDefault until activation is
/// verified.
/// </summary>
public enum PlaybackStrategy
{
    SharedDefault = 0
}
