/*
 * Passes SourcePathGuard.EnsureOutside the folders that hold a profile's sound banks, together
 * with an output path.
 */
using DropFlip.Compatibility;

/// <summary>Keeps spatial audio output disjoint from CalvaTo/DropFlip source files.</summary>
internal static class RuntimeSourceGuard
{
    /// <summary>
    /// A bank inside an "sfx" folder adds that folder's parent instead. For example,
    /// C:\x\car\sfx\a.bank adds C:\x\car.
    /// </summary>
    internal static void EnsureOutput(SpatialV5Profile profile, string output) =>
        SourcePathGuard.EnsureOutside(profile.AllBankPaths().Select(p =>
            Path.GetDirectoryName(Path.GetFullPath(p))!)
            .Select(p => Path.GetFileName(p).Equals(
                "sfx", StringComparison.OrdinalIgnoreCase) ? Path.GetDirectoryName(p)! : p), output);
}
