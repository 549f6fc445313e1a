/*
 * Maps a car source path to per-car file locations and decides which saved profile to resume.
 * Every location is named from CarKey, so one source resolves to one working JSON, profile folder
 * and default index. SaveNamed writes a profile and records its path in that index for DefaultPath
 * to read back.
 */
using DropFlip.Domain;
using DropFlip.Services;
using System.Security.Cryptography;
using System.Text;

namespace CalvaTo;

/// <summary>Keeps a stable CalvaTo working layout for every loaded car.</summary>
sealed class CarProfileLibrary(string workingDirectory, string profileDirectory)
{
    /// <summary>
    /// The key is CarId plus the first 12 hex digits of a SHA-256 over the full path, trimmed of a
    /// trailing separator and upper-cased, so letter case or a trailing slash does not change the
    /// key.
    /// </summary>
    internal string CarKey(string source) => DropFlip.Services.SpatialBridge.CarId(source) + "-" +
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(source).TrimEnd(
        Path.DirectorySeparatorChar).ToUpperInvariant()))).Substring(0, 12);
    internal string WorkingPath(string source) => Path.Combine(workingDirectory, CarKey(source) + ".json");
    internal string Folder(string source) => Path.Combine(profileDirectory, CarKey(source));
    private string Index(string source) => Path.Combine(workingDirectory, CarKey(source) + ".default.txt");
    /// <summary>
    /// Returns null when the index is missing or names a file that no longer exists.
    /// </summary>
    internal string? DefaultPath(string source) { string indexPath = Index(source);
        if (!File.Exists(indexPath)) return null; string path = File.ReadAllText(indexPath).Trim();
        return File.Exists(path) ? path : null; }
    /// <summary>
    /// Lookup order: the working copy, then the recorded default, then the per-car cache.
    /// </summary>
    internal string? ResumePath(string source)
    {
        string path = WorkingPath(source);
        if (File.Exists(path)) return path;
        string? fixedDefault = DefaultPath(source);
        if (fixedDefault != null) return fixedDefault;
        // Fall back to the older one-profile-per-car cache if it still matches this exact source.
        string old = Path.Combine(workingDirectory, DropFlip.Services.SpatialBridge.CarId(source) + ".json");
        return File.Exists(old) && string.Equals(Path.GetFullPath(Profiles.Load(old).Source),
            Path.GetFullPath(source), StringComparison.OrdinalIgnoreCase) ? old : null;
    }
    internal void SaveNamed(CarProfile profile, string path)
    {
        Profiles.Save(profile, path); Directory.CreateDirectory(workingDirectory);
        string index = Index(profile.Source), temp = index + ".next";
        // The path is written to a side file that is then moved over the index, rather than
        // truncating the index in place.
        File.WriteAllText(temp, Path.GetFullPath(path)); File.Move(temp, index, true);
    }
}
