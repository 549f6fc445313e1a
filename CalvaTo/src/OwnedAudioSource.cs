/// <summary>
/// Immutable record describing one owned audio source and its bank.
/// </summary>
sealed record OwnedAudioSource(
    string Key,
    string Name,
    Guid Id,
    int Slot,
    string Corner,
    string[] Parameters,
    string Bank);
