/*
 * Turns per-output speaker assignments into spatial routes, where each route sends a device's left
 * and right channel to a bus and picks a delay source. FromRows is the main entry point. If every
 * row is "Original", it returns the fixed four-route Legacy layout. Otherwise it resolves each
 * row's location through Feeds and throws on unsupported locations, rear duplicates, shared
 * devices or an empty result. Bus, Scale and DelayMs then read a route's level, scale and delay
 * from ChannelMix, SpatialOutputScales and SpatialControlSnapshot.
 */
using CalvaTo.Live;

namespace CalvaTo.Spatial;

internal enum SpatialBus { FrontLeft, FrontRight, RearLeft, RearRight, Lower }
internal enum SpatialDelaySource { Fixed, RearLeft, RearRight, Underseat }

internal sealed record SpatialRoute(
    string Label,
    string DeviceId,
    SpatialBus LeftBus,
    bool LeftFromSourceRight,
    SpatialBus RightBus,
    bool RightFromSourceRight,
    SpatialDelaySource Delay,
    int FixedDelayMs = 0,
    float Trim = 1f);

internal readonly record struct SpatialRowAssignment(
    int Row,
    string Location,
    string DeviceId,
    int FixedDelayMs = 0,
    float Trim = 1f);

internal static class SpatialRoutes
{
    /// <summary>
    /// Indexed by row number 0 to 4. Row 4 maps to null, so an "Original" row 4 is skipped in
    /// FromRows.
    /// </summary>
    private static readonly string?[] OriginalRole =
        { "FrontStereoPair", "RearLeft", "RearRight", "Lower", null };

    /// <summary>
    /// Also indexed by row. Rows 0 and 4 use Fixed, which is the only case where a row's own
    /// FixedDelayMs is kept.
    /// </summary>
    private static readonly SpatialDelaySource[] RowDelay =
    {
        SpatialDelaySource.Fixed,
        SpatialDelaySource.RearLeft,
        SpatialDelaySource.RearRight,
        SpatialDelaySource.Underseat,
        SpatialDelaySource.Fixed
    };

    /// <summary>
    /// Always returns all four routes in this order, even when a device id is empty.
    /// </summary>
    public static SpatialRoute[] Legacy(
        string front = "", string rearLeft = "", string rearRight = "", string underseat = "") =>
    [
        new("Front", front, SpatialBus.FrontLeft, false, SpatialBus.FrontRight, true,
            SpatialDelaySource.Fixed),
        new("RearLeft", rearLeft, SpatialBus.RearLeft, false, SpatialBus.RearLeft, false,
            SpatialDelaySource.RearLeft),
        new("RearRight", rearRight, SpatialBus.RearRight, true, SpatialBus.RearRight, true,
            SpatialDelaySource.RearRight),
        new("Underseat", underseat, SpatialBus.Lower, false, SpatialBus.Lower, true,
            SpatialDelaySource.Underseat)
    ];

    public static bool Supports(string location) =>
        location is "Original" or "RearLeft" or "FrontStereoPair"
            or "FrontLeft" or "RearRight" or "FrontRight" or "Lower"
            or "RearStereoPair";

    /// <summary>
    /// Returns null for any name it doesn't know, and FromRows turns that null into an exception.
    /// Stereo pairs feed two different buses, while a single location feeds the same bus on both
    /// sides.
    /// </summary>
    private static (SpatialBus Left, bool LeftFrame, SpatialBus Right, bool RightFrame)?
        Feeds(string location) => location switch
    {
        "FrontStereoPair" => (SpatialBus.FrontLeft, false, SpatialBus.FrontRight, true),
        "RearStereoPair" => (SpatialBus.RearLeft, false, SpatialBus.RearRight, true),
        "FrontLeft" => (SpatialBus.FrontLeft, false, SpatialBus.FrontLeft, false),
        "FrontRight" => (SpatialBus.FrontRight, true, SpatialBus.FrontRight, true),
        "RearLeft" => (SpatialBus.RearLeft, false, SpatialBus.RearLeft, false),
        "RearRight" => (SpatialBus.RearRight, true, SpatialBus.RearRight, true),
        "Lower" => (SpatialBus.Lower, false, SpatialBus.Lower, true),
        _ => null
    };

    public static SpatialRoute[] FromRows(IReadOnlyList<SpatialRowAssignment> rows)
    {
        // If rows is empty, All is true. A row number with no entry gives the default struct,
        // whose DeviceId is null.
        if (rows.All(x => x.Location == "Original"))
        {
            string RowDevice(int row) =>
                rows.FirstOrDefault(x => x.Row == row).DeviceId;
            return Legacy(RowDevice(0), RowDevice(1), RowDevice(2), RowDevice(3));
        }

        var routes = new List<SpatialRoute>();
        var roleByOutput = new List<(int Row, string Role)>();
        // Rows are sorted by row number, so labels and duplicate reports follow the output order.
        foreach (var row in rows.OrderBy(x => x.Row))
        {
            // Rows outside 0 to 4 are dropped here, which keeps the OriginalRole and RowDelay
            // lookups in range.
            if (row.Row is < 0 or > 4) continue;
            // In mixed mode an "Original" row takes its row's legacy role; for example, row 1
            // becomes RearLeft.
            string? role = row.Location == "Original" ? OriginalRole[row.Row] : row.Location;
            if (role is null || string.IsNullOrEmpty(row.DeviceId)) continue;
            var feed = Feeds(role) ?? throw new InvalidOperationException(
                $"Output {row.Row + 1} is set to {role}, which Spatial can't reproduce yet. " +
                "Use Front Left, Front Right, Rear Left, Rear Right, Lower, " +
                "Front Stereo Pair or Rear Stereo Pair.");
            roleByOutput.Add((row.Row, role));
            // Example: row 2 set to "RearStereoPair" gives the label "Output3-RearStereoPair",
            // delay source RearRight, and FixedDelayMs forced to 0.
            routes.Add(new SpatialRoute(
                $"Output{row.Row + 1}-{role}", row.DeviceId,
                feed.Left, feed.LeftFrame, feed.Right, feed.RightFrame,
                RowDelay[row.Row],
                FixedDelayMs: RowDelay[row.Row] == SpatialDelaySource.Fixed ? row.FixedDelayMs : 0,
                Trim: row.Trim));
        }
        // When no RearLeft or RearRight row exists, FirstOrDefault returns a default tuple whose
        // Role is null. The property pattern uses that null to tell "not found" apart from a real
        // conflict.
        if (roleByOutput.Any(p => p.Role == "RearStereoPair") &&
            roleByOutput.FirstOrDefault(p => p.Role is "RearLeft" or "RearRight")
                is { Role: not null } dup)
            throw new InvalidOperationException(
                $"Rear Stereo Pair already plays rear left and right, so Output " +
                $"{dup.Row + 1} " +
                $"would play its rear speaker twice. Set Output " +
                $"{dup.Row + 1}'s " +
                $"device to NONE, or choose a different Location for it.");
        // Checked only after filtering, so rows skipped for having no device never count as
        // sharing one.
        if (routes.GroupBy(r => r.DeviceId).FirstOrDefault(g => g.Count() > 1) is not null)
            throw new InvalidOperationException(
                "Two Spatial outputs use the same Windows device. " +
                "Choose a different device for each output.");
        if (routes.Count == 0)
            throw new InvalidOperationException("No Spatial output has a device assigned.");
        return routes.ToArray();
    }

    /// <summary>
    /// Any bus not listed, which here means Lower, reads VerticalCenter.
    /// </summary>
    public static float Bus(ChannelMix mix, SpatialBus bus) => bus switch
    {
        SpatialBus.FrontLeft => mix.FrontLeft,
        SpatialBus.FrontRight => mix.FrontRight,
        SpatialBus.RearLeft => mix.RearLeft,
        SpatialBus.RearRight => mix.RearRight,
        _ => mix.VerticalCenter
    };

    /// <summary>
    /// The Lower bus falls through to the Underseat scale.
    /// </summary>
    public static float Scale(SpatialOutputScales scales, SpatialBus bus) => bus switch
    {
        SpatialBus.FrontLeft => scales.FrontLeft,
        SpatialBus.FrontRight => scales.FrontRight,
        SpatialBus.RearLeft => scales.RearLeft,
        SpatialBus.RearRight => scales.RearRight,
        _ => scales.Underseat
    };

    /// <summary>
    /// Fixed routes use their own FixedDelayMs, while the other delay sources read the calibration
    /// snapshot.
    /// </summary>
    public static int DelayMs(
        SpatialRoute route, SpatialControlSnapshot calibration) => route.Delay switch
    {
        SpatialDelaySource.RearLeft => calibration.RearLeftDelayMs,
        SpatialDelaySource.RearRight => calibration.RearRightDelayMs,
        SpatialDelaySource.Underseat => calibration.UnderseatDelayMs,
        _ => route.FixedDelayMs
    };
}
