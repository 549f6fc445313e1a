using System.Diagnostics;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using DropFlip;
using CalvaTo.Licensing;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Microsoft.Web.WebView2.WinForms;

namespace CalvaTo
{
    // The update check: every few hours, and on demand. A downloaded update is checked against
    // the size and hash of the verified update notice before it is staged.
    internal sealed class UpdateService : IDisposable
    {
        public const string ManifestUrl = "https://updates.example/calvato/api/update";
        public const string BetaUrl = "https://updates.example/calvato/api/beta";
        public const string LabUrl = "https://updates.example/lab";

        // A staged install that fails TWICE (the installer dies before it can mark success, or
        // the app will not come back up) is abandoned: the next launch clears it instead of
        // retrying forever.
        private const int MaxApplyAttempts = 2;

        private static readonly TimeSpan FirstDelay = TimeSpan.FromSeconds(20);
        private static readonly TimeSpan Every = TimeSpan.FromHours(6);

        private static readonly HttpClient Http = MakeHttp();

        public static UpdateService? Current;
        public string CurrentVersion { get; }
        public UpdateInfo? Offer { get; private set; }
        public Action? ExitApp;

        private static HttpClient MakeHttp()
        {
            var h = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            h.DefaultRequestHeaders.UserAgent.ParseAdd("CalvaTo/8.6.2");
            return h;
        }

        // The network, as injectable seams: tests swap these for in-process doubles without
        // owning any real wire.
        internal Func<string, CancellationToken, Task<string>> GetText =
            (u, ct) => Http.GetStringAsync(u, ct);
        internal Func<string, string, CancellationToken, Task> DownloadTo = DownloadFileAsync;
        internal Func<string, object, CancellationToken, Task<bool>> PostJson = async (u, body, ct) =>
            (await Http.PostAsJsonAsync(u, body, ct)).IsSuccessStatusCode;

        private System.Threading.Timer? _timer;
        public volatile bool AutoMode;
        public volatile string State = "none"; // none | available | downloading | ready | error
        private readonly CancellationTokenSource _stop = new();
        // One check/download at a time: the timer and a tray-triggered check must not race
        // each other through the manifest fetch and the staged-zip rewrite.
        private readonly SemaphoreSlim _busy = new(1, 1);

        public UpdateService(string currentVersion)
        {
            CurrentVersion = currentVersion;
            // Read once here; CheckAsync reloads prefs on every run and decides from prefs.Auto,
            // not from this field.
            AutoMode = UpdatePrefs.Load().Auto;
        }

        // Checks every 6 hours and never asks to restart: the staged install is applied the
        // next time the app starts.
        public void Start()
        {
            // The first check comes 20 s after Start, then every 6 h; the returned task is
            // discarded, so CheckAsync catches and logs its own failures.
            _timer = new System.Threading.Timer(_ => _ = CheckAsync(), null, FirstDelay, Every);
        }

        internal static string Dir => Path.Combine(UpdatePrefs.Folder, "updates");
        private static string StagedPath => Path.Combine(Dir, "staged.json");

        // A plain log of what the updater does; restarted once it grows past 256 KB.
        internal static void Log(string m)
        {
            try
            {
                Directory.CreateDirectory(Dir);
                var path = Path.Combine(Dir, "update-log.txt");
                if (File.Exists(path) && new FileInfo(path).Length > 256 * 1024)
                    File.Delete(path);
                File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {m}{Environment.NewLine}");
            }
            catch { }
        }

        public Dictionary<string, object?> PageState() => new()
        {
            ["state"] = State,
            ["version"] = Offer?.Version,
            ["notes"] = Offer?.Notes,
            ["auto"] = AutoMode,
        };

        // -------- check --------

        public async Task CheckAsync()
        {
            // One at a time: a check that finds another one already running is skipped.
            if (!await _busy.WaitAsync(0)) return;
            try
            {
                try
                {
                    var ct = _stop.Token;
                    var prefs = UpdatePrefs.Load();
                    await SendSignupAsync(prefs, ct);

                    string json;
                    try
                    {
                        json = await GetText(ManifestUrl, ct);
                    }
                    catch (Exception ex)
                    {
                        // Quiet by design: no network is the normal state for a studio PC that
                        // never connects.
                        Log($"check: no update notice ({ex.GetType().Name})");
                        // Returning here still runs the finally below, which releases the lock.
                        return;
                    }

                    var info = UpdateManifest.Verify(json, out var why);
                    if (info == null)
                    {
                        Log($"check: update notice rejected ({why})");
                        return;
                    }

                    // LastCheck is recorded only for a notice that passed verification, whether or
                    // not it is newer.
                    prefs.LastCheck = DateTime.UtcNow.ToString("o");
                    try { prefs.Save(); } catch { }

                    if (!UpdateManifest.IsNewer(info.Version, CurrentVersion))
                    {
                        Log($"check: up to date ({CurrentVersion}; offered {info.Version})");
                        return;
                    }

                    // Offer is set before staging is known, so "Update now" can act on an offer
                    // that is only available.
                    Offer = info;
                    // Matches only when version, hash and the zip on disk all agree; anything less
                    // downloads again.
                    if (StagedMatches(info))
                    {
                        // Already downloaded on a previous run; the installer runs on next start.
                        State = "ready";
                        Log($"check: {info.Version} already downloaded");
                        return;
                    }

                    if (prefs.Auto)
                    {
                        await DownloadAsync(info, ct);
                    }
                    else
                    {
                        State = "available";
                        Log($"check: {info.Version} available (notify mode)");
                    }
                }
                catch (Exception ex)
                {
                    Log($"check failed: {ex.Message}");
                }
            }
            finally { _busy.Release(); }
        }

        internal async Task SendSignupAsync(UpdatePrefs prefs, CancellationToken ct)
        {
            if (!prefs.NeedsSignup) return;
            try
            {
                // The mode sent is derived from prefs.Auto at the time of sending: "auto" or
                // "notify".
                var ok = await PostJson(BetaUrl, new { e = prefs.Email, m = prefs.Auto ? "auto" : "notify", v = CurrentVersion }, ct);
                if (!ok) { Log("beta list: not confirmed, will retry"); return; }
                // The sent email and mode are recorded only after a success status; a failure or
                // exception leaves them as they were.
                prefs.SentEmail = prefs.Email;
                prefs.SentMode = prefs.Auto ? "auto" : "notify";
                prefs.Save();
                Log("beta list: confirmed");
            }
            catch (Exception ex)
            {
                Log($"beta list: offline ({ex.GetType().Name}), will retry");
            }
        }

        // -------- download --------

        private async Task<bool> DownloadAsync(UpdateInfo info, CancellationToken ct)
        {
            State = "downloading";
            try
            {
                Directory.CreateDirectory(Dir);
                var zip = Path.Combine(Dir, $"CalvaTo-{info.Version}.zip");
                // The download goes to a .part file and is renamed only after it passes the checks
                // below, so a CalvaTo-*.zip in Dir has always matched its notice.
                var part = zip + ".part";
                await DownloadTo(info.Url, part, ct);

                var len = new FileInfo(part).Length;
                var hash = Sha256(part);
                if (len != info.Size || !hash.Equals(info.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    // The rejected bytes are removed, so the next check downloads again from
                    // scratch.
                    File.Delete(part);
                    State = "error";
                    // A tampered notice or a mirror serving stale bytes reads the same way to
                    // the user; the log keeps the difference for debugging.
                    Log($"download {info.Version}: REJECTED (size {len}/{info.Size}, sha {hash[..12]}…/{info.Sha256[..12]}…)");
                    return false;
                }

                File.Move(part, zip, overwrite: true);
                // Zips of other versions are removed once the new one is in place, leaving one
                // staged zip.
                foreach (var old in Directory.GetFiles(Dir, "CalvaTo-*.zip"))
                    if (!old.Equals(zip, StringComparison.OrdinalIgnoreCase)) TryDelete(old);

                // A newly staged update starts with zero apply attempts.
                File.WriteAllText(StagedPath, JsonSerializer.Serialize(new Staged(info.Version, zip, info.Sha256, 0)));
                State = "ready";
                Log($"download {info.Version}: verified and staged; installs on next start");
                return true;
            }
            catch (Exception ex)
            {
                State = "error";
                Log($"download {info.Version} failed: {ex.Message}");
                return false;
            }
        }

        // "Update now" (tray): stages right away only if it is not already staged, then
        // applies it and ENDS this session so the new version is running.
        public async Task UpdateNowAsync()
        {
            var info = Offer;
            if (info == null) return;
            if (!StagedMatches(info))
            {
                // Under the same lock CheckAsync holds: the timer can be downloading the
                // very same zip right now, and two writers on CalvaTo-*.zip is how an update
                // ends up corrupted.
                await _busy.WaitAsync();
                try
                {
                    // Checked again after taking the lock: the timer may have staged this same
                    // version while this call waited.
                    if (!StagedMatches(info) && !await DownloadAsync(info, _stop.Token)) return;
                }
                finally { _busy.Release(); }
            }
            // ExitApp runs only when the installer was actually started; every other outcome keeps
            // this session alive.
            if (TryApplyStaged(CurrentVersion)) ExitApp?.Invoke();
        }

        public static void SetMode(bool auto)
        {
            var prefs = UpdatePrefs.Load();
            prefs.Mode = auto ? "auto" : "notify";
            try { prefs.Save(); } catch { }
            Log($"update choice: {prefs.Mode}");
            if (Current is { } svc)
            {
                svc.AutoMode = auto;
                // If a check is already running this one is skipped, and the new choice takes
                // effect on the next check.
                _ = svc.CheckAsync(); // pick up the new choice right away
            }
        }

        private static async Task DownloadFileAsync(string url, string path, CancellationToken ct)
        {
            // ResponseHeadersRead streams the body straight to disk instead of buffering the whole
            // zip in memory.
            using var r = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
            r.EnsureSuccessStatusCode();
            using var src = await r.Content.ReadAsStreamAsync(ct);
            // File.Create truncates a .part left by an earlier interrupted download.
            using var dst = File.Create(path);
            await src.CopyToAsync(dst, ct);
        }

        internal static string Sha256(string path)
        {
            using var s = File.OpenRead(path);
            // Produces upper-case hex; every comparison against notice or staged hashes ignores
            // case.
            return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(s));
        }

        // -------- apply --------

        // In staged.json the zip path is stored as "File".
        private sealed record Staged(string Version, [property: System.Text.Json.Serialization.JsonPropertyName("File")] string Zip, string Sha256, int Attempts);

        private static Staged? ReadStaged()
        {
            // A missing, unreadable or malformed staged.json reads as nothing staged.
            try { return File.Exists(StagedPath) ? JsonSerializer.Deserialize<Staged>(File.ReadAllText(StagedPath)) : null; }
            catch { return null; }
        }

        private static bool StagedMatches(UpdateInfo info)
        {
            var s = ReadStaged();
            return s != null && s.Version == info.Version
                && s.Sha256.Equals(info.Sha256, StringComparison.OrdinalIgnoreCase)
                && File.Exists(s.Zip);
        }

        // The update landing side, called once at startup before anything else: launches the
        // installer hidden (it waits for this process to exit) or clears a staged update that
        // must not run. Returns true if it started the installer: the caller must then exit
        // right away, before it takes a single-instance lock the restarted CalvaTo needs.
        public static bool TryApplyStaged(string currentVersion) =>
            TryApplyStaged(currentVersion, launch: true, out _);

        // launch:false stops after extraction and reports the installer path.
        internal static bool TryApplyStaged(string currentVersion, bool launch, out string installer)
        {
            installer = "";
            var s = ReadStaged();
            if (s == null) return false;

            if (!UpdateManifest.IsNewer(s.Version, currentVersion))
            {
                Log($"staged {s.Version} is not newer than {currentVersion}: cleared");
                Clear();                           // we already are this version (or past it)
                return false;
            }
            // With MaxApplyAttempts at 2, a staged file read back with Attempts 2 is the third
            // launch to see it, and it is cleared instead of run.
            if (s.Attempts >= MaxApplyAttempts)
            {
                Log($"staged {s.Version}: gave up after {s.Attempts} attempts");
                Clear();                           // retried and still here: stop retrying
                return false;
            }
            // The hash is recomputed at every launch, so a zip changed on disk after staging is
            // never extracted.
            if (!File.Exists(s.Zip) || !Sha256(s.Zip).Equals(s.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                Log($"staged {s.Version}: zip missing or changed: cleared");
                Clear();                           // missing or tampered: never run it
                return false;
            }

            try
            {
                // The attempt counter is written before extraction and launch, so a crash or kill
                // anywhere after this point still counts toward MaxApplyAttempts.
                File.WriteAllText(StagedPath, JsonSerializer.Serialize(s with { Attempts = s.Attempts + 1 }));
                var dest = Path.Combine(Path.GetTempPath(), "CalvaTo-update-" + s.Version);
                // A folder left by an earlier attempt at the same version is removed first, so its
                // files never mix with the new extraction.
                if (Directory.Exists(dest)) Directory.Delete(dest, recursive: true);
                System.IO.Compression.ZipFile.ExtractToDirectory(s.Zip, dest);
                // Only an install.ps1 whose parent folder is named "files" counts, and the first
                // such match is used.
                installer = Directory.GetFiles(dest, "install.ps1", SearchOption.AllDirectories)
                                     .FirstOrDefault(p => Path.GetFileName(Path.GetDirectoryName(p)) == "files") ?? "";
                if (installer.Length == 0)
                {
                    Log($"staged {s.Version}: no installer in the zip: cleared");
                    Clear();   // a zip we can stage but never unpack: the next launch must not
                    return false;             // retry the same broken download forever
                }
                // Returns true without starting anything, but the attempt counter has already been
                // raised above.
                if (!launch) return true;

                var psi = new ProcessStartInfo("powershell.exe")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
                // Each ArgumentList entry is passed as one argument, so an installer path with
                // spaces needs no manual quoting.
                foreach (var a in new[] { "-NoProfile", "-ExecutionPolicy", "Bypass", "-WindowStyle", "Hidden",
                                          "-File", installer, "-AutoUpdate", "-WaitPid",
                                          Environment.ProcessId.ToString(), "-ToVersion", s.Version })
                    psi.ArgumentList.Add(a);
                Process.Start(psi);
                Log($"staged {s.Version}: installer started (attempt {s.Attempts + 1}); CalvaTo {currentVersion} closing");
                return true;
            }
            catch (Exception ex)
            {
                // The guard written above counts this attempt: a failure here retries exactly
                // like the installer dying does, and "updates failed twice" then gives up.
                Log($"staged {s.Version}: could not start the installer: {ex.Message}");
                return false;
            }
        }

        private static void Clear()
        {
            TryDelete(StagedPath);
            // The pattern also matches .part files, so a half-finished download is removed as
            // well.
            try { foreach (var f in Directory.GetFiles(Dir, "CalvaTo-*.zip*")) TryDelete(f); } catch { }
        }

        private static void TryDelete(string p) { try { if (File.Exists(p)) File.Delete(p); } catch { } }

        /// <summary>
        /// Cancelling stops any download in progress and any later check that uses the token.
        /// </summary>
        public void Dispose() { _stop.Cancel(); _timer?.Dispose(); }
    }

    internal sealed class UserSettings
    {
        public int LayoutVersion { get; init; }
        public List<PhysicalOutputSetting> Outputs { get; init; }
        public bool CalibrationSaved { get; init; }
        /// <summary>
        /// Properties absent from the settings file keep these initializer values, because
        /// deserialization sets only what the file contains.
        /// </summary>
        public int RearLevel { get; init; } = 50;
        public int RearBalance { get; init; }
        public string? CaptureSourceDeviceId { get; init; }
        public bool KeepSpeakersAwake { get; init; }
        public int MasterLevel { get; init; } = 50;
        public int VerticalLevel { get; init; } = 75;
        public int OutputBuffer { get; init; } = 20;
        public bool ThemePreferenceSet { get; init; }
        public string? SourceDeviceId { get; init; }
        public string? LeftDeviceId { get; init; }
        public string? RightDeviceId { get; init; }
        public string? UnderseatDeviceId { get; init; }
        public int LeftDelay { get; init; } = 50;
        public int RightDelay { get; init; } = 50;
        public int VerticalDelay { get; init; } = 100;
        // WhenWritingDefault leaves it out of the file while it is 0 (absent reads as 0).
        [System.Text.Json.Serialization.JsonIgnore(Condition =
            System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
        public int FrontDelay { get; init; }
        public bool YellowTheme { get; init; } = true;
    }

    // Remembers the last calibration the user opened, so a later launch can fall back to it
    // instead of the bundled default.
    internal static class CalibrationMemory
    {
        private static string MemoryPath => Path.Combine(SettingsStore.SettingsDirectory, "last-calibration.json");
        internal static string LogPath => Path.Combine(SettingsStore.SettingsDirectory, "calibration-restore.log");

        internal static void Remember(string calibrationPath)
        {
            // Read-only recovery must not write anywhere.
            if (CalvaTo.SettingsStore.ReadOnlyRecovery) { Log("not remembered (settings in read-only recovery): " + calibrationPath); return; }
            try
            {
                Directory.CreateDirectory(CalvaTo.SettingsStore.SettingsDirectory);
                // Written to a .tmp file first and then moved over, so a crash mid-write leaves
                // the previous memory intact.
                var pending = MemoryPath + ".tmp";
                // The full path is stored, so a later launch resolves it regardless of its working
                // directory.
                Retry(() => File.WriteAllText(pending, JsonSerializer.Serialize(
                    new Memory(Path.GetFullPath(calibrationPath), DateTime.Now), new JsonSerializerOptions { WriteIndented = true })));
                Retry(() => File.Move(pending, MemoryPath, overwrite: true));
                Log("remembered " + calibrationPath);
            }
            catch (Exception ex) { Log($"could not remember {calibrationPath}: {ex.GetType().Name}: {ex.Message}"); }
        }

        internal static string? Recall()
        {
            try
            {
                if (!File.Exists(MemoryPath)) return null;
                var text = "";
                Retry(() => text = File.ReadAllText(MemoryPath));
                var memory = JsonSerializer.Deserialize<Memory>(text);
                // A blank stored path is treated the same as no memory.
                return string.IsNullOrWhiteSpace(memory?.Path) ? null : memory.Path;
            }
            catch (Exception ex)
            {
                Log($"the remembered calibration could not be read ({ex.GetType().Name}: {ex.Message})");
                return null;
            }
        }

        // Another writer can hold the file for a moment: retry a sharing or access failure up
        // to 20 times, 50 ms apart.
        private static void Retry(Action io)
        {
            // Attempts 0 to 19 sleep and retry, so there are at most 21 calls and about 1 s of
            // waiting; the 21st failure and any other exception type propagate.
            for (var attempt = 0; ; attempt++)
            {
                try { io(); return; }
                catch (IOException) when (attempt < 20) { Thread.Sleep(50); }
                catch (UnauthorizedAccessException) when (attempt < 20) { Thread.Sleep(50); }
            }
        }

        internal static void Log(string line)
        {
            try
            {
                Directory.CreateDirectory(CalvaTo.SettingsStore.SettingsDirectory);
                var info = new FileInfo(LogPath);
                // Past 64 KB the log is cut to its last 200 lines instead of being deleted.
                if (info.Exists && info.Length > 64 * 1024)
                    File.WriteAllLines(LogPath, File.ReadAllLines(LogPath).TakeLast(200));
                File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {line}{Environment.NewLine}");
            }
            catch { }
            // Outside the try, so this note is made even when writing the log file failed.
            FocusWatch.Note("calibration: " + line);
        }

        private sealed record Memory(string Path, DateTime Saved);
    }
}
