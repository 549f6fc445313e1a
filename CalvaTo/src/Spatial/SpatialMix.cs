/*
 * Computes output levels on a 0..100 scale for a stem placed at x, y and z. It spreads the stem
 * over four planar outputs and a vertical send so their combined power follows the stem level.
 */
namespace CalvaTo.Spatial;

/// <summary>
/// Equal-power positional mix for the four planar outputs and the vertical send.
/// </summary>
internal readonly record struct ChannelMix(
    float FrontLeft, float FrontRight, float RearLeft, float RearRight, float VerticalCenter);

internal static class SpatialMix
{
    public static ChannelMix Calculate(
        float x, float y, float z, int stemLevel, int rearLevel, int rearBalance, int verticalSend)
    {
        var lateral = Math.Clamp(x * 1f, -1f, 1f);
        var depth = Math.Clamp(y * 1f, -1f, 1f);
        var height = Math.Clamp(z * 1f, -1f, 1f);
        // Positions map from -1..1 to 0..1, and square roots make each pan pair's squares sum to
        // 1. At x=y=0 every weight is 0.707, so each planar output is 50 at full level.
        var right = (lateral + 1f) / 2f;
        var rear = (depth + 1f) / 2f;
        var level = Math.Clamp(stemLevel, 0, 100) / 100f;
        var leftWeight = MathF.Sqrt(1f - right);
        var rightWeight = MathF.Sqrt(right);
        var frontWeight = MathF.Sqrt(1f - rear);
        var rearWeight = MathF.Sqrt(rear);
        var rearLeftLevel = Math.Clamp(rearLevel, 0, 100) / 100f;
        var rearRightLevel = rearLeftLevel;
        // Negative rear balance trims only rear right, and positive trims only rear left.
        if (rearBalance < 0)
            rearRightLevel *= (100 + Math.Clamp(rearBalance, -100, 0)) / 100f;
        else if (rearBalance > 0)
            rearLeftLevel *= (100 - Math.Clamp(rearBalance, 0, 100)) / 100f;
        // The send fraction is 1 at z=-1 and 0 at z=1, scaled by verticalSend. The bed and up
        // factors split it so that bed² + up² = 1.
        var send = Math.Clamp((1f - height) / 2f, 0f, 1f) * Math.Clamp(verticalSend, 0, 100) / 100f;
        var bed = MathF.Sqrt(1f - send); var up = MathF.Sqrt(send);
        return new ChannelMix(
            leftWeight * frontWeight * bed * level * 100f,
            rightWeight * frontWeight * bed * level * 100f,
            leftWeight * rearWeight * bed * level * rearLeftLevel * 100f,
            rightWeight * rearWeight * bed * level * rearRightLevel * 100f,
            up * level * 100f);
    }
    /// <summary>
    /// With rear level 100 and zero rear balance, this plus VerticalCenter squared equals the
    /// clamped stemLevel squared, e.g. 10000 at full level.
    /// </summary>
    internal static float PlanarPower(ChannelMix mix) =>
        mix.FrontLeft * mix.FrontLeft + mix.FrontRight * mix.FrontRight +
        mix.RearLeft * mix.RearLeft + mix.RearRight * mix.RearRight;
}
