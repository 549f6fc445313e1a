/*
 * Splits a profile's named event contracts into names allowed on an external runtime and names
 * left to Assetto, and records whether Assetto's default path is active. Create builds the plan
 * and CoexistenceInvariant checks it.
 */
using System.Text.Json;

sealed record AudioOwnershipPlan(
    string[] CalvaToOwned,
    string[] AssettoOwned,
    string[] ReplacementCandidates,
    bool AssettoDefaultPathActive)
{
    /// <summary>
    /// Holds only when the default path is active, Assetto owns at least one name, every candidate
    /// is CalvaTo-owned and no name sits in both lists, ignoring case.
    /// </summary>
    public bool CoexistenceInvariant => AssettoDefaultPathActive
        && AssettoOwned.Length > 0
        && ReplacementCandidates.All(x => CalvaToOwned.Contains(x, StringComparer.OrdinalIgnoreCase))
        && !CalvaToOwned.Intersect(AssettoOwned, StringComparer.OrdinalIgnoreCase).Any();

    public static AudioOwnershipPlan Create(SpatialV5Profile profile, AssettoAudioState state)
    {
        var replacements = new List<string>();
        var native = new List<string>();
        foreach (var element in profile.EventContracts)
        {
            // Contracts without a non-blank Name are skipped.
            if (!element.TryGetProperty("Name", out var nameElement)) continue;
            var name = nameElement.GetString();
            if (string.IsNullOrWhiteSpace(name)) continue;
            if (profile.AllowsExternalRuntime(name)) replacements.Add(name);
            else native.Add(name);
        }
        // CalvaToOwned and ReplacementCandidates are built from the same list, so every candidate
        // is CalvaTo-owned.
        return new AudioOwnershipPlan(
            replacements.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
            native.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
            replacements.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
            state.DefaultBedAvailable);
    }
}
