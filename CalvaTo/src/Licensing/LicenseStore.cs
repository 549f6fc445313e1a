using CalvaTo.Licensing.Resources;

namespace CalvaTo.Licensing;

public static class LicenseStore
{
    /// <summary>Where the license key is kept on this PC (per user).</summary>
    public static string Path
        => System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            StringTable.GetString03(), StringTable.GetString04());

    /// <summary>The stored license key, or null if none.</summary>
    public static string? Read()
    {
        // Any read failure is reported as no key, so CurrentStatus yields Missing instead of
        // throwing.
        try { return System.IO.File.Exists(Path) ? System.IO.File.ReadAllText(Path).Trim() : null; }
        catch { return null; }
    }

    public static void Save(string licenseKey)
    {
        var dir = System.IO.Path.GetDirectoryName(Path);
        if (dir != null) System.IO.Directory.CreateDirectory(dir);
        // Trimmed here as well as on read, so surrounding whitespace from a pasted key never
        // reaches the verifier.
        System.IO.File.WriteAllText(Path, licenseKey.Trim());
    }

    /// <summary>Convenience: verify whatever key is stored on this PC.</summary>
    public static LicenseStatus CurrentStatus() => LicenseVerifier.Verify(Read());
}
