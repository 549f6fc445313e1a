namespace DropFlip.Compatibility;

/// <summary>
/// Immutable telemetry snapshot.
/// </summary>
public sealed record RuntimeInputFrame(long TimestampMs,
                                      bool SessionActive,
                                      IReadOnlyDictionary<string, float> Values);
