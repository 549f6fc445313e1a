using System.Text.Json;
using System.Text.Json.Nodes;
using CalvaTo.Licensing.Resources;

namespace CalvaTo.Licensing;

/// <summary>
/// Auto-update preferences kept in their own file in the same per-user folder
/// as the license key, so the update UI does not touch the license store at all.
/// Reads preserve unknown keys and writes replace the file atomically.
/// </summary>
public sealed class UpdatePrefs
{
    /// <summary>
    /// Settable, and FilePath follows it, so Load and Save can be pointed elsewhere.
    /// </summary>
    public static string Folder { get; set; } =
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            StringTable.GetString03());

    /// <summary>The file Load/Save read and write (same folder as the license key).</summary>
    public static string FilePath => Path.Combine(Folder, StringTable.GetString51());

    /// <summary>Auto unless set to off.</summary>
    public string Mode { get; set; } = StringTable.GetString54();

    /// <summary>Always stored.</summary>
    public string Email { get; set; } = StringTable.GetString21();

    /// <summary>Email already sent to the server; drives the optional resend.</summary>
    public string SentEmail { get; set; } = StringTable.GetString21();

    /// <summary>Mode already sent to the server; drives the optional resend.</summary>
    public string SentMode { get; set; } = StringTable.GetString21();

    /// <summary>Time of the last check, empty if none.</summary>
    public string LastCheck { get; set; } = StringTable.GetString21();

    /// <summary>
    /// Every mode except the off value counts as Auto.
    /// </summary>
    public bool Auto => !Mode.Equals(StringTable.GetString52(), StringComparison.OrdinalIgnoreCase);

    /// <summary>An address exists, and it, or the mode, is not yet on the server.</summary>
    public bool NeedsSignup =>
        Email.Length > 0 &&
        (!Email.Equals(SentEmail, StringComparison.OrdinalIgnoreCase) ||
         !Mode.Equals(SentMode, StringComparison.OrdinalIgnoreCase));

    public static UpdatePrefs Load()
    {
        var p = new UpdatePrefs();
        try
        {
            if (!File.Exists(FilePath)) return p;
            // If the file is not a JSON object or reading fails, defaults and a fresh Obj are
            // kept, so the next Save writes only the known keys.
            if (JsonNode.Parse(File.ReadAllText(FilePath)) is not JsonObject o) return p;
            // The loaded object is kept so Save writes back keys this class does not know.
            p.Obj = o;
            var m = Str(o, StringTable.GetString53()).ToLowerInvariant();
            // Normalised to one of two values. Anything unrecognised becomes auto.
            p.Mode = m == StringTable.GetString52() ? StringTable.GetString52() : StringTable.GetString54();
            p.Email = Str(o, StringTable.GetString55()).Trim();
            p.SentEmail = Str(o, StringTable.GetString56());
            p.SentMode = Str(o, StringTable.GetString57());
            p.LastCheck = Str(o, StringTable.GetString58());
        }
        catch { }
        return p;
    }

    public void Save()
    {
        // Known keys are set on the loaded object, leaving other keys untouched.
        Obj[StringTable.GetString53()] = Auto ? StringTable.GetString54() : StringTable.GetString52();
        Obj[StringTable.GetString55()] = Email;
        Obj[StringTable.GetString56()] = SentEmail;
        Obj[StringTable.GetString57()] = SentMode;
        Obj[StringTable.GetString58()] = LastCheck;
        Directory.CreateDirectory(Folder);
        // The text goes to a side file and is then moved over the target, so the target is
        // replaced by a move rather than rewritten in place.
        var tmp = FilePath + StringTable.GetString59();
        File.WriteAllText(tmp, Obj.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tmp, FilePath, overwrite: true);
    }

    private JsonObject Obj = new();

    /// <summary>
    /// Non-string or null values read as the same fallback as a missing key.
    /// </summary>
    private static string Str(JsonObject o, string k) =>
        o[k] is JsonValue v && v.TryGetValue<string>(out var s) ? s ?? StringTable.GetString21() : StringTable.GetString21();
}
