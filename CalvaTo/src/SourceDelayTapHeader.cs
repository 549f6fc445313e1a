namespace CalvaTo;

/// <summary>The header at the start of the tap's shared ring.</summary>
readonly record struct SourceDelayTapHeader(
    uint Magic,
    uint Version,
    uint HeaderBytes,
    int SampleRate,
    int Channels,
    uint SampleFormat,
    int CapacityFrames,
    uint Generation,
    long WritePos,
    long LastWriteQpc,
    long AliveQpc,
    long QpcFrequency,
    uint State,
    uint WriterPid)
{
    /// <summary>
    /// Whether this is the expected header: the right magic, version and size,
    /// and a ring whose capacity is positive and not absurdly large.
    /// </summary>
    internal bool LayoutOk =>
        Magic == 0x50545746 &&
        Version == 1 &&
        HeaderBytes == 128 &&
        CapacityFrames > 0 && CapacityFrames <= 1048576;

    /// <summary>
    /// Whether the sound in it can be played: 32-bit float samples, a sample
    /// rate, and one to eight channels.
    /// </summary>
    internal bool Tapping =>
        SampleFormat == 1 && SampleRate > 0 &&
        Channels is >= 1 and <= 8;
}
