/*
 * Reads the Assetto Corsa audio.ini into a state record and opens an audio session lease for it.
 * Inspect scans the file line by line and keeps the LEVELS/MASTER value and the
 * SETTINGS/DRIVER_NAME value. BeginAudibleSession calls AssettoAudioLease.Recover first, then
 * Inspect, and refuses to start when the file is missing. Every state built here has Changed set
 * to false.
 */
using System.IO;

/// <summary>Reads Assetto audio.ini levels without changing them.</summary>
internal readonly record struct AssettoAudioState(string Path, bool Exists, float Master,
    string OutputName, bool Changed, string BackupPath)
{
    /// <summary>
    /// Master is -1 when no MASTER key was seen and 0 when its value failed to parse, so both cases
    /// report no default bed.
    /// </summary>
    public bool DefaultBedAvailable => Exists && Master > .0001F;
}

internal static class AssettoAudioCoexistence
{
    public static string DefaultPath => System.IO.Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.MyDocuments), "Assetto Corsa", "cfg", "audio.ini");
    public static AssettoAudioState Inspect(string? path = null)
    {
        path = System.IO.Path.GetFullPath(path ?? DefaultPath);
        // A missing file still gets a full path and a backup path, with Master 0.
        if (!File.Exists(path)) return new AssettoAudioState(path, false, 0, "", false, BackupPath(path));
        string section = ""; float master = -1; string outputName = "";
        foreach (var raw in File.ReadAllLines(path))
        {
            var line = raw.Trim();
            // A header such as "[LEVELS]" sets the section to "LEVELS" for every key that follows
            // it.
            if (line.StartsWith('[') && line.EndsWith(']')) { section = line[1..^1]; continue; }
            int at = line.IndexOf('=');
            // Skips lines with no '=' and lines that start with '=', because they have no key.
            if (at <= 0) continue;
            var key = line[..at].Trim(); var value = line[(at + 1)..].Trim();
            // A later MASTER line overrides an earlier one. A value that fails to parse sets
            // master to 0, because TryParse writes 0 on failure.
            if (section.Equals("LEVELS", StringComparison.OrdinalIgnoreCase) &&
                key.Equals("MASTER", StringComparison.OrdinalIgnoreCase))
                float.TryParse(value, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out master);
            if (section.Equals("SETTINGS", StringComparison.OrdinalIgnoreCase) &&
                key.Equals("DRIVER_NAME", StringComparison.OrdinalIgnoreCase)) outputName = value;
        }
        return new AssettoAudioState(path, true, master, outputName, false, BackupPath(path));
    }
    public static AssettoAudioLease BeginAudibleSession(string? path = null)
    {
        path = System.IO.Path.GetFullPath(path ?? DefaultPath);
        // Recover runs before Inspect, so the state handed to the lease is read after recovery.
        AssettoAudioLease.Recover(path);
        var before = Inspect(path);
        if (!before.Exists)
            throw new InvalidOperationException(
                "Assetto audio.ini was not found; the original Shared/Default path cannot be verified.");
        return AssettoAudioLease.Unchanged(before);
    }
    public static void RecoverInterruptedSession(string? path = null) =>
        AssettoAudioLease.Recover(System.IO.Path.GetFullPath(path ?? DefaultPath));
    /// <summary>
    /// The backup sits next to audio.ini under the same name with a fixed suffix added.
    /// </summary>
    internal static string BackupPath(string path) => path + ".calvato-shared-default-backup";
}
