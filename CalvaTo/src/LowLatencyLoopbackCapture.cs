/*
 * Records what a playback device is outputting, through WASAPI capture with a caller-chosen buffer
 * length in milliseconds.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace CalvaTo;

internal sealed class LowLatencyLoopbackCapture : WasapiCapture
{
    public LowLatencyLoopbackCapture(MMDevice device, int bufferMilliseconds) : base(device, false, bufferMilliseconds)
    {
    }

    /// <summary>
    /// Keeps the base stream flags and adds Loopback, so the render device's output is captured
    /// instead of an input.
    /// </summary>
    protected override AudioClientStreamFlags GetAudioClientStreamFlags() =>
        base.GetAudioClientStreamFlags() | AudioClientStreamFlags.Loopback;
}
