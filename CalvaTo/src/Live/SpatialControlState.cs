namespace CalvaTo.Live;

/// <summary>
/// A notice from Core to the Spatial session that owns the control channel. Closed tells it that
/// Core's window has gone, so no further calibration will be published.
/// </summary>
internal sealed record SpatialControlState
{
    public bool Closed { get; init; }
}
