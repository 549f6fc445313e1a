/*
 * Loads and saves Spatial v5 profiles. Per-car profiles live as JSON under local app data, and
 * DropFlip handoff files can come from any absolute path. Load accepts the stored per-car file
 * with light checks and fills in missing names. LoadFromPath checks the handoff schema, version,
 * car ID, bank files and stems, and clamps stem values into range. Both finish with
 * ValidateAudioMappings. Both saves check that the output lies outside the bank folders, then
 * write a temporary file and move it over the target.
 */
using System.Text.Json.Serialization;
using System.Text.Json;
using System.Text.RegularExpressions;

/// <summary>Receiver for canonical DropFlip Spatial v5 handoff files.</summary>
internal static class SpatialV5Profiles
{
    public static string DirectoryPath => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "CalvaTo", "SpatialProfiles");
    /// <summary>
    /// The pattern allows no path separators or dots, so the name stays inside DirectoryPath. The
    /// name is lowercased, so "Ks_Car" maps to ks_car.json.
    /// </summary>
    public static string PathFor(string carModel) =>
        !Regex.IsMatch(carModel, "^[A-Za-z0-9_-]{1,64}$")
            ? throw new InvalidOperationException("Car model must be its exact Assetto folder ID (letters, digits, _ or -).")
        : Path.Combine(DirectoryPath, carModel.ToLowerInvariant() + ".json");
    public static SpatialV5Profile? Load(string carModel)
    {
        string path = PathFor(carModel);
        if (!File.Exists(path)) return null;
        var profile = JsonSerializer.Deserialize<SpatialV5Profile>(File.ReadAllText(path))
            ?? throw new InvalidDataException("Spatial profile is empty: " + path);
        // The stored CarModel must match the requested ID ignoring case, because the file name was
        // lowercased.
        if (!string.Equals(profile.CarModel, carModel, StringComparison.OrdinalIgnoreCase) ||
            profile.Stems == null || string.IsNullOrWhiteSpace(profile.BankPath))
            throw new InvalidDataException(
                "Spatial profile does not match the selected car or bank: " + path);
        foreach (var stem in profile.Stems)
        {
            // A blank DisplayName or EventName falls back to the stem's key.
            if (string.IsNullOrWhiteSpace(stem.Value.DisplayName)) stem.Value.DisplayName = stem.Key;
            if (string.IsNullOrWhiteSpace(stem.Value.EventName)) stem.Value.EventName = stem.Key;
        }
        profile.ValidateAudioMappings();
        return profile;
    }
    public static SpatialV5Profile LoadFromPath(string path)
    {
        // Relative paths are rejected before any file access.
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
            throw new InvalidDataException("The handoff path must be an absolute path.");
        path = Path.GetFullPath(path);
        if (!File.Exists(path)) throw new FileNotFoundException("The DropFlip handoff does not exist.", path);
        var fileSize = new FileInfo(path).Length;
        // Accepts 3 bytes up to 16 MiB. Two bytes can hold no more than "{}".
        if (fileSize is <= 2 or > 16 * 1024 * 1024)
            throw new InvalidDataException("The DropFlip handoff is empty or too large.");
        SpatialV5Profile profile;
        // Only JSON syntax errors are wrapped here. I/O errors pass up unchanged.
        try { profile = JsonSerializer.Deserialize<SpatialV5Profile>(File.ReadAllText(path))
            ?? throw new InvalidDataException("The DropFlip handoff is empty."); }
        catch (JsonException error)
        {
            throw new InvalidDataException("The DropFlip handoff is malformed JSON.", error);
        }
        // The schema string must match exactly, with case-sensitive ordinal comparison.
        if (!string.Equals(profile.DropFlipSchema, "dropflip.spatial-handoff/1", StringComparison.Ordinal))
            throw new InvalidDataException("Unsupported DropFlip handoff schema. Spatial 0.9.7 receiver accepts dropflip.spatial-handoff/1.");
        if (profile.PresetVersion != 1)
            throw new InvalidDataException("Unsupported Spatial profile version.");
        if (!Regex.IsMatch(profile.CarModel ?? "", "^[A-Za-z0-9_-]{1,64}$"))
            throw new InvalidDataException("The handoff contains an invalid Assetto car ID.");
        if (string.IsNullOrWhiteSpace(profile.BankPath) || !Path.IsPathFullyQualified(profile.BankPath) ||
            !File.Exists(profile.BankPath))
            throw new FileNotFoundException("The handoff FMOD bank is unavailable.", profile.BankPath);
        // Every bank path from AllBankPaths must be absolute and must exist, not just BankPath.
        if (profile.AllBankPaths().Any(p => !Path.IsPathFullyQualified(p) || !File.Exists(p)))
            throw new InvalidDataException("A required sound bank dependency is unavailable.");
        if (profile.Stems == null || profile.Stems.Count == 0)
            throw new InvalidDataException("The handoff contains no Spatial sound objects.");
        if (profile.EventContracts == null || profile.EventContracts.Length == 0)
            throw new InvalidDataException("The handoff has no discovered sound inventory.");
        // Missing optional arrays become empty, so later code can enumerate them without null
        // checks.
        profile.SharedEvents ??= Array.Empty<string>();
        profile.AutomaticAnchors ??= Array.Empty<JsonElement>();
        foreach (var pair in profile.Stems)
        {
            var stem = pair.Value ?? throw new InvalidDataException("The handoff contains an empty Spatial object.");
            if (string.IsNullOrWhiteSpace(pair.Key) || string.IsNullOrWhiteSpace(stem.EventName))
                throw new InvalidDataException("Every Spatial object must identify its FMOD event.");
            // Finite checks come before the clamps because Math.Clamp passes NaN through
            // unchanged.
            if (!float.IsFinite(stem.X) || !float.IsFinite(stem.Y) || !float.IsFinite(stem.Z))
                throw new InvalidDataException("A Spatial object has an invalid position.");
            // Positions are clamped to -1..1, so an X of 1.5 becomes 1.
            stem.X = Math.Clamp(stem.X, -1f, 1f);
            stem.Y = Math.Clamp(stem.Y, -1f, 1f);
            stem.Z = Math.Clamp(stem.Z, -1f, 1f);
            stem.Level = Math.Clamp(stem.Level, 0, 100);
            if (!float.IsFinite(stem.AdditionalGainDb) || !float.IsFinite(stem.EqPreampDb) ||
                stem.EqBandsDb?.Any(v => !float.IsFinite(v)) == true)
                throw new InvalidDataException("Audio gain or EQ values must be finite.");
            // Extra gain is clamped to 0..12 dB, so -3 becomes 0 and 20 becomes 12.
            stem.AdditionalGainDb = Math.Clamp(stem.AdditionalGainDb, 0f, 12f);
            stem.Vertical = Math.Clamp(stem.Vertical, 0, 100);
            // A null EQ array, or one whose length is not 10, is replaced with ten zero bands,
            // which drops any values it held.
            if (stem.EqBandsDb is not { Length: 10 }) stem.EqBandsDb = new float[10];
        }
        // Mappings are validated only after every stem has been normalized.
        profile.ValidateAudioMappings();
        return profile;
    }
    public static void Save(SpatialV5Profile profile)
    {
        string path = PathFor(profile.CarModel);
        // The path guard runs before any directory or file is created.
        RuntimeSourceGuard.EnsureOutput(profile, path);
        if (!File.Exists(profile.BankPath)) throw new FileNotFoundException("Select an existing FMOD car bank.", profile.BankPath);
        Directory.CreateDirectory(DirectoryPath);
        // The fixed ".tmp" name is reused on every save. The move with overwrite then replaces the
        // target.
        string tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(profile, new JsonSerializerOptions{ WriteIndented = true }));
        File.Move(tmp, path, true);
    }
    public static void SaveToPath(SpatialV5Profile profile, string path)
    {
        if (!Path.IsPathFullyQualified(path)) throw new InvalidDataException("The handoff save path must be absolute.");
        if (!File.Exists(profile.BankPath)) throw new FileNotFoundException("The handoff FMOD bank is unavailable.", profile.BankPath);
        path = Path.GetFullPath(path);
        RuntimeSourceGuard.EnsureOutput(profile, path);
        // Only a .json target is accepted, and this is checked after the path guard.
        if (!Path.GetExtension(path).Equals(".json", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Spatial profiles must be saved as JSON.");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A unique temporary name lets saves to the same target avoid clashing. The finally block
        // removes the temporary file if the write or the move fails.
        string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(tmp, JsonSerializer.Serialize(profile, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, path, true);
        }
        finally { if (File.Exists(tmp)) File.Delete(tmp); }
    }
}
