namespace CalvaTo;

/// <summary>
/// Defines audition targets for spatial routing: all outputs, or one speaker position.
/// </summary>
internal enum SpatialAuditionRoute { All, FrontLeft, FrontRight, RearLeft, RearRight, Underseat }
