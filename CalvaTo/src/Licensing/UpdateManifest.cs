/*
 * Verifies a signed update token. It uses the same payload.signature Base64Url shape and Ed25519
 * key as license keys, then expects a payload that starts with a fixed table prefix followed by
 * JSON describing one release. Each rejection returns null with a reason from the table.
 * ParseVersion and IsNewer compare version strings of one to four numeric parts.
 */
using System.Text;
using System.Text.Json;
using CalvaTo.Licensing.Resources;

namespace CalvaTo.Licensing;

/// <summary>One release, signed with the same key as licenses.</summary>
public record UpdateInfo(
    string Channel, string Version, string Url, string Sha256, long Size,
    string Published, string Notes);

public static class UpdateManifest
{
    public const string Prefix = "CalvaTo|update|v1|";

    /// <summary>Verifies a signed manifest token; on failure returns null plus a reason.</summary>
    public static UpdateInfo? Verify(string? token, out string reason)
    {
        // The reason starts as the default table string and keeps it on success.
        reason = StringTable.GetString21();
        if (string.IsNullOrWhiteSpace(token)) { reason = StringTable.GetString35(); return null; }

        var parts = token!.Trim().Split('.');
        if (parts.Length != 2) { reason = StringTable.GetString36(); return null; }

        byte[] payloadBytes, sig;
        try
        {
            payloadBytes = global::Codecs.Base64UrlCodec.FromBase64Url(parts[0]);
            sig          = global::Codecs.Base64UrlCodec.FromBase64Url(parts[1]);
        }
        catch { reason = StringTable.GetString36(); return null; }
        if (sig.Length != 64) { reason = StringTable.GetString36(); return null; }
        // The signature is checked on the raw payload bytes before any text or JSON parsing.
        if (!LicenseVerifier.VerifySignature(payloadBytes, sig)) { reason = StringTable.GetString37(); return null; }

        var json = Encoding.UTF8.GetString(payloadBytes);
        if (!json.StartsWith(StringTable.GetString38(), StringComparison.Ordinal)) { reason = StringTable.GetString39(); return null; }

        try
        {
            // Parses only the text after the prefix, and JSON errors land in the catch below.
            using var doc = JsonDocument.Parse(json[StringTable.GetString38().Length..]);
            var root = doc.RootElement;
            // A missing or non-integer size becomes 0, which the range check below rejects.
            long size = root.TryGetProperty(StringTable.GetString40(), out var s) && s.TryGetInt64(out var v) ? v : 0;
            var info = new UpdateInfo(
                Channel:   Str(root, StringTable.GetString41()),
                Version:   Str(root, StringTable.GetString42()),
                Url:       Str(root, StringTable.GetString43()),
                Sha256:    Str(root, StringTable.GetString44()).ToUpperInvariant(),
                Size:      size,
                Published: Str(root, StringTable.GetString45()),
                Notes:     Str(root, StringTable.GetString46()));

            if (ParseVersion(info.Version) is null) { reason = StringTable.GetString47(); return null; }
            if (!Uri.TryCreate(info.Url, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps) { reason = StringTable.GetString48(); return null; }
            // Sha256 was upper-cased above, so 64 hex digits in either case pass.
            if (info.Sha256.Length != 64 || !info.Sha256.All(Uri.IsHexDigit)) { reason = StringTable.GetString49(); return null; }
            if (size <= 0 || size > 1_000_000_000) { reason = StringTable.GetString50(); return null; }

            return info;
        }
        catch { reason = StringTable.GetString36(); return null; }
    }

    /// <summary>"5.0.0.2" or "v5.0.0" -> Version; null if unparseable.</summary>
    public static Version? ParseVersion(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        // Leading v or V characters are trimmed, and missing parts stay 0, so "v5.0" gives
        // 5.0.0.0.
        var parts = s!.Trim().TrimStart('v', 'V').Split('.');
        if (parts.Length is < 1 or > 4) return null;
        var n = new int[4];
        for (int i = 0; i < parts.Length; i++)
            if (!int.TryParse(parts[i], out n[i]) || n[i] < 0) return null;
        return new Version(n[0], n[1], n[2], n[3]);
    }

    public static bool IsNewer(string candidate, string current)
    {
        var c = ParseVersion(candidate); var cur = ParseVersion(current);
        return c != null && cur != null && c > cur;
    }

    /// <summary>
    /// Missing or non-string properties yield the default table string rather than throwing.
    /// </summary>
    private static string Str(JsonElement root, string name) =>
        root.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String
            ? e.GetString() ?? StringTable.GetString21() : StringTable.GetString21();
}
