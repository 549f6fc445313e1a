namespace CalvaTo;

/// <summary>
/// A per-channel gain that moves to a new target in a straight line over RampFrames frames, so a
/// level change is never a step. SetTarget is called from control code, Next from the audio
/// thread.
/// </summary>
internal sealed class GainRamp
{
    private readonly object gate = new();
    private float from, target, current;
    private int step;

    public GainRamp(float initial, int sampleRate, int rampMs)
    {
        from = target = current = initial;
        RampFrames = Math.Max(1, sampleRate * rampMs / 1000);
        step = RampFrames;
    }

    public int RampFrames { get; }
    public float Target { get { lock (gate) return target; } }
    public float Current { get { lock (gate) return current; } }

    /// <summary>Re-aims from the current value. An equal target is not a step.</summary>
    public void SetTarget(float value)
    {
        lock (gate)
        {
            if (value == target) return;
            from = current;
            target = value;
            step = 0;
        }
    }

    /// <summary>Advances one frame; the RampFrames-th frame lands exactly on the target.</summary>
    public float Next()
    {
        lock (gate)
        {
            if (step >= RampFrames) return current = target;
            step++;
            return current = step >= RampFrames ? target : from + (target - from) * step / RampFrames;
        }
    }

    /// <summary>dest[i] moves from from[i] to to[i] over len steps and equals to[i] from step len on.</summary>
    public static void Blend(float[] dest, float[] from, float[] to, int step, int len)
    {
        for (int i = 0; i < dest.Length; i++)
            dest[i] = step >= len ? to[i] : from[i] + (to[i] - from[i]) * step / len;
    }
}
