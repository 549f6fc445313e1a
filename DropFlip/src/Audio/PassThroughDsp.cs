namespace DropFlip.Audio;

/// <summary>
/// A DSP read callback that hands its input on unchanged.
/// </summary>
public static class PassThroughDsp
{
    /// <summary>
    /// Held in a static field so the delegate given to FMOD stays reachable.
    /// </summary>
    public static readonly FMOD.DSP_READCALLBACK Read = Copy;

    private static unsafe FMOD.RESULT Copy(ref FMOD.DSP_STATE state, IntPtr input, IntPtr output, uint length, int channels, ref int outputChannels)
    {
        outputChannels = channels;
        long bytes = (long)length * channels * sizeof(float);
        Buffer.MemoryCopy((void*)input, (void*)output, bytes, bytes);
        return FMOD.RESULT.OK;
    }
}
