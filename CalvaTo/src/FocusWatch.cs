using System.Diagnostics;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;

namespace CalvaTo;

/// <summary>
/// The focus recorder: notes in a log file every time the foreground window changes, and flags a
/// focus loss of the program that had it, above all when CalvaTo itself takes the foreground.
/// Only process names are recorded, never window titles.
/// </summary>
internal sealed class FocusWatch : IDisposable
{
    internal static FocusWatch? Current { get; set; }

    private readonly string path;
    private readonly object gate = new();
    private nint hook;
    // Kept in a field so the collector cannot free the callback while Windows still holds it.
    private WinEventProc? callback;
    private string? previous;

    private FocusWatch(string path) => this.path = path;

    /// <summary>A recorder with no hook, for the classifier alone.</summary>
    internal static FocusWatch ForTest(string path) => new(path);

    /// <summary>
    /// Installs the foreground hook and writes the start header. Null means the default log in the
    /// settings folder. Returns null when the hook cannot be installed.
    /// </summary>
    internal static FocusWatch? Start(string? path)
    {
        var watch = new FocusWatch(path ?? Path.Combine(SettingsStore.SettingsDirectory, "focus.log"));
        try
        {
            watch.callback = watch.OnForeground;
            watch.hook = SetWinEventHook(EventSystemForeground, EventSystemForeground, 0, watch.callback, 0, 0, 0);
            if (watch.hook == 0) return null;
        }
        catch (Exception)
        {
            // No window hook on this system (user32 missing): there is nothing to record.
            return null;
        }
        watch.Write($"CalvaTo {V7Shell.AppVersion} focus recorder started (hook on)");
        watch.Write("Playback devices on: " + PlaybackDevices());
        return watch;
    }

    private static string PlaybackDevices()
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            var names = enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active).Select(d => d.FriendlyName).ToList();
            return names.Count == 0 ? "(none)" : string.Join(", ", names);
        }
        catch (Exception ex)
        {
            return "(not listed: " + ex.GetType().Name + ")";
        }
    }

    internal static void Note(string text) => Current?.Write("CalvaTo: " + text);

    /// <summary>
    /// One foreground change as a log line. The process that had the foreground before is flagged
    /// when a different process takes it; CalvaTo's own windows and its page renderer say so.
    /// </summary>
    internal string Line(string process, int pid, bool cloaked, bool fullScreen)
    {
        var line = $"foreground: {process} (pid {pid}{(cloaked ? ", cloaked" : "")}{(fullScreen ? ", full screen" : "")})";
        var before = previous;
        previous = process;
        if (before is null || Own(before) || string.Equals(before, process, StringComparison.OrdinalIgnoreCase))
            return line;
        return line + (Own(process) ? $"  <<< {before} LOST FOCUS TO CALVATO" : $"  <<< {before} lost focus");
    }

    private static bool Own(string process) =>
        process.Equals("CalvaTo", StringComparison.OrdinalIgnoreCase)
        || process.Equals("msedgewebview2", StringComparison.OrdinalIgnoreCase);

    private void OnForeground(nint hWinEventHook, uint eventType, nint hwnd, int idObject, int idChild, uint thread, uint time)
    {
        try
        {
            GetWindowThreadProcessId(hwnd, out var pid);
            string name;
            try { using var p = Process.GetProcessById((int)pid); name = p.ProcessName; }
            catch { name = "(gone)"; }
            var cloaked = DwmGetWindowAttribute(hwnd, DwmwaCloaked, out var c, sizeof(int)) == 0 && c != 0;
            var fullScreen = GetWindowRect(hwnd, out var r)
                && Screen.FromHandle(hwnd).Bounds == Rectangle.FromLTRB(r.L, r.T, r.R, r.B);
            Write(Line(name, (int)pid, cloaked, fullScreen));
        }
        catch (Exception ex)
        {
            Write("foreground: not read (" + ex.GetType().Name + ")");
        }
    }

    private void Write(string text)
    {
        lock (gate)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
                File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}  {text}{Environment.NewLine}");
            }
            catch { }
        }
    }

    public void Dispose()
    {
        Write("CalvaTo closed");
        if (hook != 0)
        {
            try { UnhookWinEvent(hook); } catch { }
            hook = 0;
        }
    }

    private const uint EventSystemForeground = 0x0003;
    private const int DwmwaCloaked = 14;

    private delegate void WinEventProc(nint hWinEventHook, uint eventType, nint hwnd, int idObject, int idChild, uint thread, uint time);

    private struct RECT { public int L, T, R, B; }

    [DllImport("user32.dll")]
    private static extern nint SetWinEventHook(uint eventMin, uint eventMax, nint module, WinEventProc callback, uint process, uint thread, uint flags);

    [DllImport("user32.dll")]
    private static extern bool UnhookWinEvent(nint hook);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint hwnd, out RECT rect);

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out int value, int size);
}
