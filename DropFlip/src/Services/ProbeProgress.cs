/*
 * Carries one probe progress update: refining flag, counts and detail.
 */
namespace DropFlip.Services;

public sealed record ProbeProgress(bool Refining, int Completed, int Total, string Detail);
