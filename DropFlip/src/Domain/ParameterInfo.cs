namespace DropFlip.Domain;

/// <summary>
/// One FMOD parameter as the bank describes it. Type is the FMOD type name, e.g. "GAME_CONTROLLED"
/// or "AUTOMATIC_DISTANCE".
/// </summary>
public sealed record ParameterInfo(string Name, float Minimum, float Maximum, float Default, string Type);
