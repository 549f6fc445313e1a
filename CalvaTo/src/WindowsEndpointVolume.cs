using NAudio.CoreAudioApi;

namespace CalvaTo;

/// <summary>
/// IEndpointVolume on a source's real audio endpoint (V7.5). The
/// scalar is Windows' single master volume as the user sees it in the
/// taskbar flyout and Sound settings — the knob on the source card
/// and Windows share ONE volume.
///
/// HardwareVolume is true when the endpoint reports a hardware volume
/// control; the router then applies the dB to the copies itself.
/// </summary>
sealed class WindowsEndpointVolume : IEndpointVolume, IDisposable, ISoloMutable
{
    readonly AudioEndpointVolume volume;
    readonly MMDevice device;

    /// <summary>
    /// This writes the same mute that Mute reads, so the master sees its own solo mute as a muted
    /// endpoint and has to tell the two apart by ownership.
    /// </summary>
    public void SetMuteForSolo(bool on)
    {
        // The endpoint's own mute, the same one Windows shows.
        volume.Mute = on;
    }

    public WindowsEndpointVolume(MMDevice device)
    {
        this.device = device;
        volume = device.AudioEndpointVolume;
        // HardwareSupport is a flag set. Only the Volume bit counts, so an endpoint that reports
        // only mute or meter support is treated as software volume.
        HardwareVolume = (volume.HardwareSupport & EEndpointHardwareSupport.Volume) != 0;
    }

    /// <summary>Windows' volume as 0..1, clamped on write.</summary>
    public float Scalar { get => volume.MasterVolumeLevelScalar; set => volume.MasterVolumeLevelScalar = Math.Clamp(value, 0f, 1f); }

    /// <summary>Master volume level in dB.</summary>
    public float Db => volume.MasterVolumeLevel;

    public bool Mute => volume.Mute;
    public bool HardwareVolume { get; }

    // Nothing to release: the MMDevice is not closed here.
    public void Dispose()
    {
    }
}
