namespace CalvaTo;

/// <summary>The bass shaker's treatment: a smooth fade-in over
/// <see cref="FadeSeconds"/>, a fixed gain of <see cref="Boost"/>, and a
/// soft-knee limiter - identity up to <see cref="Knee"/>, a tanh shoulder
/// above it, never past <see cref="Ceiling"/>. One envelope follows both
/// channels, so the stereo image is kept.</summary>
internal sealed class ShakerStage(int sampleRate)
{
	internal const float Boost = 3f;
	internal const float FadeSeconds = 2f;
	internal const float Ceiling = 0.5f;   // the limiter's asymptote
	internal const float Knee = 0.3f;      // identity below it
	internal const float ReleaseMs = 250f; // envelope release

	/// <summary>
	/// Max(1, …) keeps FadeGain from dividing by zero at tiny rates. At 48 kHz the fade lasts 96000
	/// frames.
	/// </summary>
	private readonly int fadeFrames = Math.Max(1, (int)(sampleRate * FadeSeconds));
	/// <summary>
	/// This is the per-sample decay of the envelope. At 48 kHz it is about 0.99992, so a held peak
	/// falls to 1/e in 250 ms.
	/// </summary>
	private readonly float release = MathF.Exp(-1f / (sampleRate * ReleaseMs / 1000f));
	private int fadeDone;
	private float envelope;

	internal float FadeGain
	{
		get
		{
			if (fadeDone >= fadeFrames) return 1f;
			var x = (float)fadeDone / fadeFrames;
			// Smoothstep starts and ends with zero slope. Halfway through the fade it gives 0.5.
			return x * x * (3 - 2 * x); // smoothstep
		}
	}

	internal (float Left, float Right) Process(float left, float right)
	{
		var fade = FadeGain;
		// The gain is read before the count advances, so the first frame after construction is
		// silent.
		if (fadeDone < fadeFrames) fadeDone++;
		left *= Boost * fade; right *= Boost * fade;
		// One peak-follower across the pair: a static gain must not change the
		// image, and per-channel following would.
		var level = Math.Max(MathF.Abs(left), MathF.Abs(right));
		// Attack instantly, release over ReleaseMs, never below this sample's level.
		envelope = level >= envelope ? level : Math.Max(level, envelope * release);
		if (envelope <= Knee) return (left, right);
		// Example: at an envelope of 0.6, Curve gives about 0.481, so the gain is about 0.80. The
		// envelope is never below this sample's level, so the output stays within Ceiling.
		var gain = Curve(envelope) / envelope;
		return (left * gain, right * gain);
	}

	/// <summary>Level map: identity to <see cref="Knee"/>, a
	/// tanh shoulder above it, <= <see cref="Ceiling"/> everywhere, strictly
	/// increasing.</summary>
	internal static float Curve(float level) => level <= Knee
		? level
		: Knee + (Ceiling - Knee) * MathF.Tanh((level - Knee) / (Ceiling - Knee));
}
