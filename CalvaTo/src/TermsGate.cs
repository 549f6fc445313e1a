/*
 * Decides whether the app may start, based on a per-user JSON record of accepted terms. Ensure
 * checks the record first and shows the terms dialog only when the record is absent or does not
 * match. On OK it writes a new record and continues. OpenDoc opens a file from the Legal folder
 * beside the executable with the shell's default handler.
 */
using System.IO;
using System.Text.Json;

namespace CalvaTo;

/// The first-run agreement gate.
internal static class TermsGate
{
    /// Version of the terms this build is bound to.
    internal const string TermsVersion = "1";

    /// Location of the stored agreement record.
    internal static string RecordPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CalvaTo", "terms.json");

    internal static bool AgreedForThisVersion()
    {
        try
        {
            if (!File.Exists(RecordPath)) return false;
            using var doc = JsonDocument.Parse(File.ReadAllText(RecordPath));
            var root = doc.RootElement;
            // Both the app string and the terms version must equal the values Record writes. Any
            // mismatch, a missing property, or unreadable or malformed JSON counts as not agreed.
            return root.TryGetProperty("app", out var app) && app.GetString() == "8.6.2"
                && root.TryGetProperty("terms", out var terms) && terms.GetString() == TermsVersion;
        }
        catch { return false; }
    }

    internal static void Record(string via)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(RecordPath)!);
        // The timestamp uses local time with its UTC offset.
        File.WriteAllText(RecordPath, JsonSerializer.Serialize(new
        {
            app = "8.6.2",
            terms = TermsVersion,
            acceptedUtc = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz"),
            via = via
        }, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// Shows the terms dialog if agreement is missing or stale. Returns true
    /// when the app may proceed.
    public static bool Ensure()
    {
        if (AgreedForThisVersion()) return true;
        using var dialog = new TermsForm();
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return false;
        // A failed write does not block startup, but the dialog will appear again on the next run.
        try { Record("app"); } catch { }
        return true;
    }

    internal static void OpenDoc(string file)
    {
        // Launch failures, such as a missing file or no associated handler, are ignored without
        // notice.
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                Path.Combine(AppContext.BaseDirectory, "Legal", file))
            {
                UseShellExecute = true
            });
        }
        catch { }
    }
}
