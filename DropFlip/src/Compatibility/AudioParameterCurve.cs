/*
 * Parses and evaluates a piecewise-linear curve written as "(|in=out|in=out|)". TryParse is the
 * only way to build one, so every curve has at least two finite, non-negative points with strictly
 * increasing inputs. Evaluate relies on this for its first-point lookup and for segment widths
 * that are never zero.
 */
using System.Globalization;

namespace DropFlip.Compatibility;

/// <summary>
/// Authored piecewise curve, restricted to finite non-negative points.
/// </summary>
public sealed class AudioParameterCurve {
	private readonly (float Input, float Output)[] points;

	private AudioParameterCurve((float Input, float Output)[] values) => points = values;

	public static bool TryParse(string? text, out AudioParameterCurve? curve) {
		curve = null;
		text = text?.Trim();
		if (text is null ||
		    !text.StartsWith("(|", StringComparison.Ordinal) ||
		    !text.EndsWith("|)", StringComparison.Ordinal)) {
			return false;
		}
		var parsed = new List<(float Input, float Output)>();
		// Strips the two-character delimiters and splits on '|', so "(|0=0|10=100|)" yields the
		// tokens "0=0" and "10=100". Each token must be exactly one "in=out" pair, parsed with
		// invariant culture.
		foreach (var token in text[2..^2].Split('|')) {
			var pair = token.Trim().Split('=');
			if (pair.Length != 2 ||
			    !float.TryParse(pair[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var input) ||
			    !float.TryParse(pair[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var output) ||
			    !float.IsFinite(input) ||
			    !float.IsFinite(output) ||
			    input < 0 ||
			    output < 0 ||
			    parsed.Count > 0 && input <= parsed[^1].Input) {
				return false;
			}
			parsed.Add((input, output));
		}
		if (parsed.Count < 2) {
			return false;
		}
		curve = new AudioParameterCurve(parsed.ToArray());
		return true;
	}

	public float Evaluate(float input) {
		if (!float.IsFinite(input)) {
			throw new ArgumentOutOfRangeException(nameof(input));
		}
		if (input <= points[0].Input) {
			return points[0].Output;
		}
		for (var i = 1; i < points.Length; i++) {
			if (input <= points[i].Input) {
				// Linear interpolation in double: for points (0,0) and (10,100), input 5 gives 0 +
				// 5/10 × 100 = 50. Inputs beyond the last point fall through to that point's
				// output.
				return (float)(points[i - 1].Output +
				               ((double)input - points[i - 1].Input) /
				               (points[i].Input - points[i - 1].Input) *
				               (points[i].Output - points[i - 1].Output));
			}
		}
		return points[^1].Output;
	}
}
