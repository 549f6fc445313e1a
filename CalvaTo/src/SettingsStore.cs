using System.Text.Json;

namespace CalvaTo;

/// <summary>
/// The user's settings file, settings.json in the CandidateState folder beside the executable.
/// A file that cannot be read, or that a newer version wrote, is never overwritten: the form runs
/// on defaults in read-only recovery mode instead.
/// </summary>
internal static class SettingsStore
{
    /// <summary>Tests point the settings at their own folder.</summary>
    internal static string? DirectoryOverride { get; set; }

    internal static string SettingsDirectory =>
        DirectoryOverride ?? Path.Combine(AppContext.BaseDirectory, "CandidateState");

    private static string SettingsPath => Path.Combine(SettingsDirectory, "settings.json");

    internal static bool Exists => File.Exists(SettingsPath);

    /// <summary>Set by Load: the file exists but is unreadable or newer than this version.</summary>
    internal static bool ReadOnlyRecovery { get; private set; }

    internal static UserSettings Load()
    {
        var path = SettingsPath;
        var settings = Read(path, out var unusable);
        ReadOnlyRecovery = unusable;
        return settings ?? new UserSettings();
    }

    /// <summary>Never throws: a missing, malformed or newer file gives the defaults.</summary>
    internal static UserSettings LoadFrom(string path) => Read(path, out _) ?? new UserSettings();

    private static UserSettings? Read(string path, out bool unusable)
    {
        unusable = false;
        if (!File.Exists(path)) return null;
        try
        {
            var settings = JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(path));
            if (settings is not null && settings.LayoutVersion <= SpeakerLayouts.CurrentVersion) return settings;
        }
        catch (Exception ex)
        {
            FocusWatch.Note("settings: " + path + " could not be read (" + ex.GetType().Name + ")");
        }
        unusable = true;
        return null;
    }

    internal static void Save(UserSettings settings)
    {
        // Read-only recovery must not write anywhere.
        if (ReadOnlyRecovery) return;
        SaveTo(SettingsPath, settings);
    }

    internal static void SaveTo(string path, UserSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // Written to a .tmp file first and then moved over, so a crash mid-write leaves the
        // previous settings intact.
        var pending = path + ".tmp";
        File.WriteAllText(pending, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(pending, path, overwrite: true);
    }
}
