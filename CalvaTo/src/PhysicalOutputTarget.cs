/*
 * Immutable record pairing a PhysicalOutputSetting with an MMDevice; equality compares both
 * members.
 */
using NAudio.CoreAudioApi;

namespace CalvaTo;

internal sealed record PhysicalOutputTarget(PhysicalOutputSetting Setting, MMDevice Device);
