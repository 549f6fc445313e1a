/*
 * Derives this PC's machine code. A registry value under LocalMachine is used if present,
 * otherwise the machine name plus an environment variable. The result is hashed with SHA-256 after
 * a salt, and the first 12 hash bytes are Base32-encoded and grouped.
 */
using System.Security.Cryptography;
using System.Text;
using CalvaTo.Licensing.Resources;
using Microsoft.Win32;

namespace CalvaTo.Licensing;

public static class MachineCode
{
    private static readonly byte[] Salt = Encoding.UTF8.GetBytes(StringTable.GetString26());

    /// <summary>Base32 code identifying this PC, grouped in fours (stable once persisted).</summary>
    public static string Current()
    {
        // A persisted registry value wins over the live identity, so later renames do not change
        // the code.
        var raw = ReadPersisted() ?? Identity();
        using var sha = SHA256.Create();
        sha.TransformBlock(Salt, 0, Salt.Length, null, 0);
        var data = Encoding.UTF8.GetBytes(raw);
        sha.TransformFinalBlock(data, 0, data.Length);
        // 12 bytes give 20 Base32 symbols, which Group splits into five blocks of four, 24
        // characters in all.
        var hex = global::Codecs.Base32Encoder.ToBase32(sha.Hash!.AsSpan(0, 12).ToArray());
        return Group(hex);
    }

    private static string? ReadPersisted()
    {
        try
        {
            using var k = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64).OpenSubKey(StringTable.GetString22());
            return k?.GetValue(StringTable.GetString23()) as string;
        }
        catch { return null; }
    }

    private static string Identity()
        => Environment.MachineName + StringTable.GetString24() + Environment.GetEnvironmentVariable(StringTable.GetString25());

    private static string Group(string s)
    {
        var o = new StringBuilder();
        // A dash goes before every fourth character after the first, so 8 characters become
        // XXXX-XXXX.
        for (var i = 0; i < s.Length; i++) { if (i > 0 && i % 4 == 0) o.Append('-'); o.Append(s[i]); }
        return o.ToString();
    }
}
