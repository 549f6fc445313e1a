namespace DropFlip.Services;

/// <summary>
/// Car banks reference a distance-filter DSP plugin that DropFlip does not ship. Registering a
/// pass-through DSP under its name lets those banks load for inspection and audition; distance
/// filtering itself is not applied.
/// </summary>
public static class DistanceFilterStub
{
    public const string PluginName = "DistanceFilter";

    /// <summary>
    /// Call after initialize and before any bank load.
    /// </summary>
    public static FMOD.RESULT Register(FMOD.System system, out uint handle)
    {
        var name = new char[32];
        PluginName.CopyTo(0, name, 0, PluginName.Length);
        var description = new FMOD.DSP_DESCRIPTION { pluginsdkversion = 104, name = name, version = 1, numinputbuffers = 1, numoutputbuffers = 1, read = DropFlip.Audio.PassThroughDsp.Read };
        return system.registerDSP(ref description, out handle);
    }
}
