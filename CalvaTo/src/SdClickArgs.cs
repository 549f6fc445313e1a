/*
 * Parses the command-line arguments for the SD click acceptance run. args[0] is not examined, and
 * args[1] must be an absolute output folder. Later tokens set the delay, the lanes, the settings
 * path and the run length. Invalid input throws ArgumentException with a message meant for the
 * user.
 */
namespace CalvaTo;

/// <param name="Only">Output lanes (rear-left, rear-right, under) from `--only`; null when not given.</param>
/// <param name="SettingsPath">Custom `settings.json` path from `--settings`; null when not given.</param>
/// <param name="Seconds">Seconds from `--seconds` (clamped to 5-60).</param>
internal sealed record SdClickArgs(string OutDir, int DelayMs, ISet<string>? Only, string? SettingsPath, int Seconds)
{
    internal static readonly string[] KnownOutputs = ["rear-left", "rear-right", "under"];

    internal static SdClickArgs Parse(string[] args)
    {
        if (args.Length < 2 || args[1].StartsWith("--"))
            throw new ArgumentException(
                "Give an absolute output folder: --sd-click-acceptance <folder> [delayMs] [--only rear-left,rear-right]");
        if (!Path.IsPathFullyQualified(args[1]))
            throw new ArgumentException("The output folder must be an absolute path.");

        var ms = 50;
        var seconds = 10;
        HashSet<string>? only = null;
        string? settingsPath = null;
        for (var i = 2; i < args.Length; i++)
        {
            var token = args[i];
            if (token.Equals("--only", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
            {
                // Lane names are trimmed, lowercased and de-duplicated, and empty pieces are
                // dropped, so " Rear-Left,,under" becomes {rear-left, under}.
                only = args[++i].Split(',').Select(x => x.Trim()).Where(x => x.Length > 0)
                    .Select(x => x.ToLowerInvariant()).ToHashSet();
                var unknown = only.Where(x => !KnownOutputs.Contains(x)).ToArray();
                if (unknown.Length > 0)
                    throw new ArgumentException(
                        $"Unknown output in --only: {string.Join(", ", unknown)} (use {string.Join(", ", KnownOutputs)}).");
            }
            else if (token.Equals("--settings", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
            {
                settingsPath = args[++i];
            }
            else if (token.Equals("--seconds", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length
                     && int.TryParse(args[++i], out var secs))
            {
                // Out-of-range values are clamped rather than rejected, so 90 gives 60 and 2 gives
                // 5.
                seconds = Math.Clamp(secs, 5, 60);
            }
            else if (int.TryParse(token, out var parsed))
            {
                ms = parsed;
            }
            else if (!token.StartsWith("--"))
            {
                throw new ArgumentException("Not understood: " + token);
            }
        }
        var minMs = 2;
        // The delay is checked after the loop, so the default 50 passes and 1 throws.
        if (ms < minMs || ms > 1000)
            throw new ArgumentException($"The delay must be {minMs}-1000 ms.");
        return new SdClickArgs(args[1], ms, only, settingsPath, seconds);
    }
}
