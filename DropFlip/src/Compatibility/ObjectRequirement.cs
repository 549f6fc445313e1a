namespace DropFlip.Compatibility;

/// <summary>
/// Immutable identity/role for one runtime object.
/// </summary>
public sealed record ObjectRequirement(Guid Id, string Name, string Role);
