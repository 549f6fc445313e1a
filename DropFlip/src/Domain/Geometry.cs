namespace DropFlip.Domain;

/// <summary>
/// Car dimensions in metres from the AC suspension data. Axes: X right · Y front · Z up.
/// </summary>
public sealed class Geometry
{
    public double? Wheelbase { get; set; }

    public double? FrontTrack { get; set; }

    public double? RearTrack { get; set; }

    /// <summary>
    /// True only when all three dimensions are present and positive.
    /// </summary>
    public bool Valid => Wheelbase > 0 && FrontTrack > 0 && RearTrack > 0;

    /// <summary>
    /// The four wheel anchors in the order FL, FR, RL, RR, at ground Z = −0.35 m. Empty when the
    /// geometry is not valid.
    /// </summary>
    public List<Anchor> Anchors()
    {
        if (!Valid) return new();
        double front = FrontTrack!.Value / 2, rear = RearTrack!.Value / 2, half = Wheelbase!.Value / 2;
        return new() { new("FL", -front, half, -.35), new("FR", front, half, -.35), new("RL", -rear, -half, -.35), new("RR", rear, -half, -.35) };
    }
}

/// <summary>
/// A wheel anchor: "FL", "FR", "RL" or "RR", in metres.
/// </summary>
public sealed record Anchor(string Id, double X, double Y, double Z);
