/*
 * Temporarily rewrites the MASTER value in the [LEVELS] section of an audio ini for a live session
 * and puts it back afterwards. ChangeMasterForSession first reads the file and keeps a backup copy
 * if none exists. It then writes a JSON journal holding the original bytes, the old MASTER text
 * and a SHA-256 hash of the new bytes, and only after that replaces the config. Dispose, or
 * Recover after an undisposed lease, reads that journal to restore the file. Every write goes
 * through a staging file that is moved over the target.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

sealed class AssettoAudioLease : IDisposable
{
    private readonly string path;
    private readonly string journalPath;
    /// <summary>
    /// False for leases made by Unchanged, so their Dispose only marks itself disposed and never
    /// touches the file.
    /// </summary>
    private readonly bool changed;
    private bool disposed;

    private AssettoAudioLease(AssettoAudioState state, bool changed)
    {
        State = state;
        path = state.Path;
        journalPath = JournalPath(path);
        this.changed = changed;
    }

    public AssettoAudioState State { get; }

    internal static AssettoAudioLease Unchanged(AssettoAudioState state) => new(state, false);

    internal static AssettoAudioLease ChangeMasterForSession(AssettoAudioState before, string value)
    {
        var original = File.ReadAllBytes(before.Path);
        // A UTF-8 byte order mark is skipped before decoding and written back by Encode, so the
        // rewritten file keeps the same leading bytes.
        var (encoding, outputOffset) = EncodingFor(original);
        var (modified, oldValue) = ReplaceMaster(encoding.GetString(original, outputOffset, original.Length - outputOffset), value);
        var modifiedBytes = Encode(encoding, outputOffset > 0, modified);
        // An existing backup is never overwritten, so repeated sessions keep the first copy taken.
        if (!File.Exists(before.BackupPath))
        {
            File.Copy(before.Path, before.BackupPath, overwrite: false);
        }
        // The journal is written before the config, so a failure between the two still leaves a
        // record that Recover can use.
        var journal = new Journal(before.Path, Convert.ToBase64String(original), oldValue, Hash(modifiedBytes));
        AtomicWriteText(JournalPath(before.Path), JsonSerializer.Serialize(journal));
        AtomicWrite(before.Path, modifiedBytes);
        var current = AssettoAudioCoexistence.Inspect(before.Path);
        // If the rewritten file doesn't report the default bed as available, the original bytes go
        // back and the journal is removed before throwing, leaving nothing for Recover to act on.
        if (!current.DefaultBedAvailable)
        {
            AtomicWrite(before.Path, original);
            TryDelete(JournalPath(before.Path));
            throw new IOException("Assetto Shared/Default master could not be enabled for the live session.");
        }
        // The state comes from the fresh inspection but carries Changed and the caller's backup
        // path.
        return new AssettoAudioLease(current with
        {
            Changed = true,
            BackupPath = before.BackupPath
        }, true);
    }

    public void Dispose()
    {
        // Only the first call can restore; later calls return at once.
        if (disposed) return;
        disposed = true;
        if (!changed) return;
        RestoreFromJournal(path, journalPath);
    }

    /// <summary>
    /// Without a journal beside the file this does nothing.
    /// </summary>
    internal static void Recover(string path)
    {
        var journal = JournalPath(path);
        if (File.Exists(journal)) RestoreFromJournal(path, journal);
    }

    private static void RestoreFromJournal(string path, string journalPath)
    {
        if (!File.Exists(journalPath)) return;
        var journal = JsonSerializer.Deserialize<Journal>(File.ReadAllText(journalPath)) ?? throw new InvalidDataException("Assetto audio session journal is empty.");
        // Full paths are compared ignoring case, so a journal that names another file is refused
        // rather than applied here.
        if (!string.Equals(Path.GetFullPath(path), Path.GetFullPath(journal.Path), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Assetto audio session journal targets a different configuration.");
        }
        // Content hashes decide ownership. A modification hash means our bytes remain; a master already restored
        // by the user/game must win over this stale crash journal.
        var current = File.ReadAllBytes(path);
        if (Hash(current) == journal.ModifiedHash)
        {
            AtomicWrite(path, Convert.FromBase64String(journal.OriginalBytes));
        }
        else if (Math.Abs(AssettoAudioCoexistence.Inspect(path).Master - 1f) < .0001f)
        {
            // The file changed since our write, but MASTER still reads as 1, so only that value is
            // set back to the journaled text and any other edits stay; any other MASTER value
            // leaves the file alone.
            var (encoding, outputOffset) = EncodingFor(current);
            var restored = ReplaceMaster(encoding.GetString(current, outputOffset, current.Length - outputOffset), journal.OriginalMaster).Text;
            AtomicWrite(path, Encode(encoding, outputOffset > 0, restored));
        }
        // Reached by both restore branches and by the case where neither applies, so the journal
        // is consumed each time no exception is thrown.
        TryDelete(journalPath);
    }

    private static (string Text, string OldValue) ReplaceMaster(string text, string value)
    {
        // The body runs from the line after [LEVELS] up to the next line starting with '[' or the
        // end of text; the options make the match ignore case, anchor on lines and let '.' cross
        // newlines.
        var section = Regex.Match(text, @"(?ims)^\s*\[LEVELS\]\s*\r?\n(?<body>.*?)(?=^\s*\[|\z)");
        if (!section.Success) throw new InvalidDataException("Assetto audio.ini has no [LEVELS] section.");
        var body = section.Groups["body"];
        var master = Regex.Match(body.Value, @"(?im)^(?<prefix>\s*MASTER\s*=\s*)(?<value>[^\r\n]*)");
        if (!master.Success) throw new InvalidDataException("Assetto audio.ini has no [LEVELS] MASTER value.");
        var value_group = master.Groups["value"];
        // The value's index is relative to the body, so body.Index turns it into a position in the
        // whole text; with the body at 10 and the value at 7 within it, the replacement starts at
        // 17. Only the first MASTER line in the section is replaced, and the old value is returned
        // trimmed.
        var absolute = body.Index + value_group.Index;
        return (text.Remove(absolute, value_group.Length).Insert(absolute, value), value_group.Value.Trim());
    }

    private static (Encoding Encoding, int Offset) EncodingFor(byte[] bytes) =>
        bytes.Length >= 3 && bytes[0] == 0xef && bytes[1] == 0xbb && bytes[2] == 0xbf
            ? (new UTF8Encoding(true), 3)
            : (new UTF8Encoding(false), 0);

    private static byte[] Encode(Encoding encoding, bool includePreamble, string value)
    {
        var payload = encoding.GetBytes(value);
        if (!includePreamble) return payload;
        var preamble = encoding.GetPreamble();
        var result = new byte[preamble.Length + payload.Length];
        preamble.CopyTo(result, 0);
        payload.CopyTo(result, preamble.Length);
        return result;
    }

    /// <summary>
    /// Uppercase hex, compared as plain text with the journal's ModifiedHash.
    /// </summary>
    private static string Hash(byte[] value) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(value));

    private static string JournalPath(string path) => path + ".calvato-session.json";

    private static void AtomicWriteText(string path, string value)
        => AtomicWrite(path, new UTF8Encoding(false).GetBytes(value));

    private static void AtomicWrite(string path, byte[] value)
    {
        // A random staging name beside the target keeps concurrent writes from sharing a temp
        // file; the finally removes it if the move never happened.
        var staging = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            // When observation is enabled, each write reports the target's hash before and after.
            if (RuntimeObservation.Enabled)
            {
                RuntimeObservation.State("ConfigurationWriteIntent",
                    new
                    {
                        Path = path,
                        ProcessId = Environment.ProcessId,
                        BeforeHash = File.Exists(path) ? Hash(File.ReadAllBytes(path)) : null,
                        AfterHash = Hash(value)
                    });
            }
            File.WriteAllBytes(staging, value);
            File.Move(staging, path, overwrite: true);
            if (RuntimeObservation.Enabled)
            {
                RuntimeObservation.State("ConfigurationWriteCompleted",
                    new
                    {
                        Path = path,
                        ProcessId = Environment.ProcessId,
                        Hash = Hash(File.ReadAllBytes(path))
                    });
            }
        }
        finally
        {
            TryDelete(staging);
        }
    }

    private static void TryDelete(string path)
    {
        // Failures are swallowed so cleanup never throws.
        try { if (File.Exists(path)) File.Delete(path); }
        catch { }
    }

    /// <summary>
    /// OriginalBytes is the whole pre-session file as Base64; ModifiedHash is the hash of the bytes
    /// this lease wrote.
    /// </summary>
    private sealed record Journal(string Path, string OriginalBytes, string OriginalMaster, string ModifiedHash);
}
