namespace CalvaTo;

/// <summary>The Source-delay capture choice for one pass, with the reason any
/// fallback happened.</summary>
internal readonly record struct SourceDelaySelection(SourceDelayCaptureKind Kind, string Reason,
	int TapRate = 0, int TapChannels = 0)
{
	/// <summary>
	/// TapRate and TapChannels only matter when Kind is Tap. SameCapture ignores them for every
	/// other kind.
	/// </summary>
	internal bool UseTap => Kind == SourceDelayCaptureKind.Tap;

	/// <summary>Is the other selection the SAME capture? A tap's delay only
	/// applies at the sample rate and channel count it was measured at: a pass
	/// that lands on the local loopback instead must take its own measurements
	/// again rather than inherit them.</summary>
	internal bool SameCapture(SourceDelaySelection other)
		=> Kind == other.Kind && (Kind != SourceDelayCaptureKind.Tap
			|| (TapRate == other.TapRate && TapChannels == other.TapChannels));
}
