using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace CalvaTo;

/// <summary>
/// The bridge side of Source Delay: the extension's endpoint and delay come from its
/// settings key, and "is it on the TV" is the mapping alone.
/// </summary>
internal static class SourceDelayPatch
{
    internal const string CtlKey = @"SOFTWARE\CalvaTo\SourceDelay";
    internal const int MaxMs = 1000;                // the lib clamps to the same 0..1000

    /// <summary>The built-in bridge's toast when that patch is on.</summary>
    internal static string OnText(int ms) => $"Source Delay on: the TV is held back {ms} ms";

    /// <summary>
    /// The patch's delay as the LIVE graph has it: it only delays CalvaTo's bridge on the
    /// Source's device, i.e. only while the sound really comes out of the selected TV.
    /// Muted (Source nulled out) is off too.
    /// </summary>
    internal static int ActiveMs(string sourceDeviceId, bool mutedSourceOn) =>
        mutedSourceOn || !IsOnDevice(sourceDeviceId) ? 0 : DelayMs;

    /// <summary>
    /// One honest reason: the capture path, plus the patch's delay when the graph has it.
    /// </summary>
    internal static string StatusNote(int activeMs, string captureReason) =>
        activeMs >= 1
            ? OnText(activeMs) + (captureReason.Length > 0 && !captureReason.StartsWith("Source Delay on", StringComparison.Ordinal) ? " — " + captureReason : "")
            : captureReason;

    private static T? Read<T>(Func<RegistryKey, T> get)
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(CtlKey);
            // A missing key and any exception both give default, so callers cannot tell "not
            // installed" from "unreadable".
            return k is null ? default : get(k);
        }
        catch { return default; }
    }

    /// <summary>The seam the tests swap (the real HKLM key would pin the machine's
    /// own patch state); the live palette reads the real key.</summary>
    internal static Func<string?> ReadEndpoint = () =>
        Read(k => k.GetValue("Endpoint") as string);

    /// <summary>DelayMs hides a one-shot read failure: a seam returning null THEN an int makes
    /// "read failed" distinguishable from "delay is 0".</summary>
    internal static Func<int?> ReadDelay = () =>
    {
        var v = Read(k => k.GetValue("DelayMs"));
        // A value that is not a DWORD counts as a failed read, like a missing one.
        return v is int ms ? ms : null;
    };

    // HKLM for a user process is refused — the write must say so, or CalvaTo would
    // print "holding back" while the lib kept delaying the old amount.
    internal static Func<int, bool> WriteDelay = (ms) =>
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(CtlKey, RegistryKeyPermissionCheck.ReadWriteSubTree,
                RegistryRights.QueryValues | RegistryRights.SetValue);
            // A missing key reports failure; the key is never created here.
            if (k is null) return false;
            // Written as a DWORD so the `is int` test in ReadDelay matches it on the way back.
            k.SetValue("DelayMs", ms, RegistryValueKind.DWord);
            return true;
        }
        catch { return false; }
    };

    /// <summary>Where the patch publishes its health: the running state lives HERE, never in
    /// the settings key, which only records what the user picked.</summary>
    internal static readonly string StatusFile =
        @"C:\ProgramData\CalvaTo\SourceDelay\status.txt";

    /// <summary>The seam behind Running: the status file's pid must be a live audiodg.</summary>
    internal static Func<bool> ReadRunning = () =>
    {
        try
        {
            if (!File.Exists(StatusFile)) return false;
            var pid = File.ReadLines(StatusFile).FirstOrDefault(l => l.StartsWith("pid="));
            // Skips the "pid=" prefix. A missing pid line, a non-numeric pid or a pid with no
            // process all end in false, through the catch where needed.
            if (!int.TryParse((pid ?? "").AsSpan(4), out var p)) return false;
            using var proc = Process.GetProcessById(p);
            // The status file can outlive the patch, and its pid can then belong to another
            // process; only a live audiodg counts as running.
            return proc.ProcessName.Equals("audiodg", StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    };

    /// <summary>The seam telling whether the registered extension differs from the one
    /// shipped beside CalvaTo.</summary>
    internal static Func<bool> IsOutdated = LiveOutdated;

    /// <summary>The endpoint, or null/empty when the patch is not installed at all.</summary>
    internal static string? Endpoint => ReadEndpoint();

    /// <summary>
    /// Every access re-reads the registry; nothing here is cached.
    /// </summary>
    internal static bool Installed => !string.IsNullOrEmpty(Endpoint);

    /// <summary>True when deviceId is the endpoint the extension holds — matched by suffix,
    /// ignoring case.</summary>
    internal static bool IsOnDevice(string? deviceId) =>
        Endpoint is { Length: > 0 } ep && deviceId is { Length: > 0 }
        && deviceId.EndsWith(ep, StringComparison.OrdinalIgnoreCase);

    /// <summary>The HKLM read, clamped to 0..MaxMs; a failed read counts as 0.</summary>
    internal static int DelayMs => Math.Clamp(ReadDelay() ?? 0, 0, MaxMs);

    /// <summary>The whole Apply-step mutation: a single clamped write, only when installed.</summary>
    internal static bool SetDelay(int ms) => Installed && WriteDelay(Math.Clamp(ms, 0, MaxMs));

    internal static bool Running => ReadRunning();

    /// <summary>The game's process id, or null when it is not running.</summary>
    internal static int? GamePid()
    {
        try
        {
            // When several processes have this name, the first one listed is taken.
            using var game = Process.GetProcessesByName("acs").FirstOrDefault();
            return game?.Id;
        }
        catch { return null; }
    }

    /// <summary>Restore the live readers (tests swap the seams and always restore here).</summary>
    internal static void ResetSeams()
    {
        ReadEndpoint = () => Read(k => k.GetValue("Endpoint") as string);
        ReadDelay = () =>
        {
            var v = Read(k => k.GetValue("DelayMs"));
            return v is int ms ? ms : null;
        };
        IsOutdated = LiveOutdated;
    }

    private static bool LiveOutdated()
    {
        try
        {
            var shipped = Path.Combine(AppContext.BaseDirectory, "SourceDelay");
            var installedFrom = Read(k => k.GetValue("InstalledFrom") as string);
            // Only an extension installed from this copy's own SourceDelay folder is compared. A
            // trailing backslash and letter case are ignored; any other source never counts as
            // outdated.
            if (installedFrom is null
                || !string.Equals(installedFrom.TrimEnd('\\'), shipped.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                return false;

            using var server = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Classes\CLSID\{02F689E7-DA2A-48D9-B4A7-DC8A84CF5114}\InprocServer32");
            var registered = server?.GetValue("") as string;
            var built = Path.Combine(shipped, "build", "CalvaToSourceDelay.dll");
            // If either DLL cannot be found, the answer is "not outdated" rather than an error.
            if (registered is null || !File.Exists(registered) || !File.Exists(built)) return false;

            using var sha = SHA256.Create();
            using var registeredStream = File.OpenRead(registered);
            using var builtStream = File.OpenRead(built);
            // Outdated means the registered DLL and the shipped DLL differ byte for byte, compared
            // by their SHA-256 hashes. ComputeHash resets the instance, so one instance serves
            // both files.
            return !sha.ComputeHash(registeredStream).AsSpan().SequenceEqual(sha.ComputeHash(builtStream));
        }
        catch { return false; }
    }
}
