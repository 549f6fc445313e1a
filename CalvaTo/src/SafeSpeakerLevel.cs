/*
 * Lowers a speaker endpoint's volume to Cap the first time each device ID is seen. Handled IDs are
 * recorded one per line in a text file under the settings directory, so later calls skip them. The
 * MMDevice overload wraps the device in a WindowsEndpointVolume and hands off to the ID-based
 * overload. LoadDone and SaveDone are replaceable delegates that read and write the recorded set.
 */
using NAudio.CoreAudioApi;

namespace CalvaTo;

/// <summary>Applies the selected-group speaker safety cap (Cap) once.</summary>
internal static class SafeSpeakerLevel
{
    internal const float Cap = 0.5f;
    internal static string DonePath =>
        Path.Combine(SettingsStore.SettingsDirectory, "safe-speakers.txt");

    internal static bool Apply(string deviceId, IEndpointVolume volume)
    {
        // In read-only recovery nothing is changed or recorded, so the device is checked again on
        // a later run.
        if (string.IsNullOrEmpty(deviceId) || SettingsStore.ReadOnlyRecovery)
            return false;
        var done = LoadDone();
        if (done.Contains(deviceId))
            return false;
        var lowered = false;
        try
        {
            // The 0.005 margin leaves a level already within rounding of Cap alone, so 0.503 stays
            // while 0.51 drops to 0.5.
            if (volume.Scalar > Cap + 0.005f)
            {
                volume.Scalar = Cap;
                lowered = true;
            }
        }
        catch
        {
            // A failed volume read or write returns before the ID is recorded, so the device is
            // tried again next time.
            return false;
        }
        done.Add(deviceId);
        SaveDone(done);
        return lowered;
    }

    internal static bool Apply(MMDevice device)
    {
        try
        {
            using var vol = new WindowsEndpointVolume(device);
            return Apply(device.ID, vol);
        }
        catch
        {
            return false;
        }
    }

    internal static Func<HashSet<string>> LoadDone = () =>
    {
        try
        {
            // IDs are compared case-insensitively, and blank lines in the file are dropped.
            return File.Exists(DonePath)
                ? File.ReadAllLines(DonePath).Where(l => l.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase)
                : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
    };

    internal static Action<HashSet<string>> SaveDone = done =>
    {
        try
        {
            Directory.CreateDirectory(SettingsStore.SettingsDirectory);
            File.WriteAllLines(DonePath, done.OrderBy(x => x));
        }
        catch
        {
            // Ignore write failure; missing entry only causes one extra safety check.
        }
    };
}
