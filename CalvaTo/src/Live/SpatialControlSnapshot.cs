/*
 * Holds one set of spatial control values, clamps them to their allowed ranges and converts the
 * levels into per-output gain factors.
 */
namespace CalvaTo.Live;

internal readonly record struct SpatialControlSnapshot(
    int MasterLevel,
    int RearLevel,
    int LeftRightBalance,
    int UnderseatLevel,
    int RearLeftDelayMs,
    int RearRightDelayMs,
    int UnderseatDelayMs)
{
    /// <summary>
    /// Levels go to 0..100, balance to -100..100 and delays to 0..1000 ms; both channel writes and
    /// reads apply this.
    /// </summary>
    public SpatialControlSnapshot Normalize() => new(
        Math.Clamp(MasterLevel, 0, 100),
        Math.Clamp(RearLevel, 0, 100),
        Math.Clamp(LeftRightBalance, -100, 100),
        Math.Clamp(UnderseatLevel, 0, 100),
        Math.Clamp(RearLeftDelayMs, 0, 1000),
        Math.Clamp(RearRightDelayMs, 0, 1000),
        Math.Clamp(UnderseatDelayMs, 0, 1000));

    public SpatialOutputScales Scales()
    {
        var clamped = Normalize();
        var master = clamped.MasterLevel / 100f;
        // Positive balance trims only the left side, negative only the right. Master 80, balance
        // 25 and rear 50 give fronts 0.6 and 0.8 and rears 0.3 and 0.4. Delays don't affect the
        // scales.
        var left = clamped.LeftRightBalance > 0 ? (100 - clamped.LeftRightBalance) / 100f : 1f;
        var right = clamped.LeftRightBalance < 0 ? (100 + clamped.LeftRightBalance) / 100f : 1f;
        return new SpatialOutputScales(
            master * left,
            master * right,
            master * clamped.RearLevel / 100f * left,
            master * clamped.RearLevel / 100f * right,
            master * clamped.UnderseatLevel / 100f);
    }
}

internal readonly record struct SpatialOutputScales(
    float FrontLeft,
    float FrontRight,
    float RearLeft,
    float RearRight,
    float Underseat);
