namespace CalvaTo;

/// <summary>
/// Lists eleven speaker location values, starting with Original and including stereo pairs.
/// </summary>
internal enum SpeakerLocation
{
    Original,
    FrontStereoPair,
    FrontLeft,
    Left,
    RearLeft,
    Centre,
    Right,
    FrontRight,
    RearRight,
    Lower,
    RearStereoPair
}
