/*
 * Wraps an NAudio MMDevice together with a caller-supplied label and never changes either after
 * construction.
 */
using NAudio.CoreAudioApi;

namespace CalvaTo;

internal sealed class AudioEndpoint 
{
    public AudioEndpoint(MMDevice device, string label) 
    {
        Device = device;
        Label = label;
    }

    public MMDevice Device { get; }

    public string Label { get; }

    /// <summary>
    /// String formatting shows only the label.
    /// </summary>
    public override string ToString() => Label;
}
