// CalvaTo V8.3 update test: exercise the self-update logic without the network, without
// downloading anything and without running an installer.
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using CalvaTo.Licensing;

namespace CalvaTo;

/// <summary>
/// Sections run in order and share a single fake network and the redirected preferences folder;
/// everything after section 2 sits inside a try, so an unexpected exception becomes one failed
/// check instead of ending the report.
/// </summary>
internal static class V83UpdateTest
{
    /// <summary>
    /// Returns 0 when every check passed and 1 otherwise, after writing v83-update-test.txt to
    /// outDir.
    /// </summary>
    public static int Run(string outDir)
    {
        Directory.CreateDirectory(outDir);
        var log = new List<string>();
        int pass = 0, fail = 0;
        void Check(string name, bool ok, string detail = "") { log.Add((ok ? "PASS " : "FAIL ") + name + (detail.Length > 0 ? " (" + detail + ")" : "")); if (ok) pass++; else fail++; }

        // Vector lookups throw if a key is missing; the file is read from beside the executable.
        using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "update-vectors.json")));
        string V(string k) => doc.RootElement.GetProperty(k).GetString()!;

        // ----- 1. the notice file itself -----
        byte[] payload = Encoding.UTF8.GetBytes(V("payloadText"));
        string? why = null, why2 = null, why3 = null, reason = null;
        // The genuine notice must decode to version 8.9 on the beta channel; later sections rely
        // on 8.9 being newer than the running 8.3.
        UpdateInfo? good = UpdateManifest.Verify(V("valid"), out reason);
        Check("genuine notice verifies",
            good != null && good.Version == "8.9" && good.Channel == "beta", good?.Version ?? "null");
        // Both the null result and the exact reason text are checked, so changing the wording of a
        // rejection reason fails this test.
        Check("tampered notice rejected", UpdateManifest.Verify(V("badSignature"), out why) == null && why == "bad signature", why!);
        Check("licence key is not an update notice",
            UpdateManifest.Verify(V("licenceAsUpdate"), out why2) == null && why2 == "not an update notice", why2!);
        // Only the rejection is checked here, not the reason text.
        Check("http download address rejected", UpdateManifest.Verify(V("httpUrl"), out why3) == null, why3!);
        Check("junk / empty rejected",
            UpdateManifest.Verify("junk", out reason) == null && UpdateManifest.Verify("", out reason) == null);

        // ----- 2. newer / older / equal -----
        Check("8.10 newer than 8.9", UpdateManifest.IsNewer("8.10", "8.9"));
        // Equal versions are not newer, so a notice for the version already running leads to no
        // update; the line above shows parts compare as numbers, since as text "8.10" sorts before
        // "8.9".
        Check("8.3 not newer than 8.3", !UpdateManifest.IsNewer("8.3", "8.3"));
        Check("8.2 not newer than 8.3", !UpdateManifest.IsNewer("8.2", "8.3"));
        // A longer version with equal leading parts counts as newer.
        Check("8.3.1 newer than 8.3", UpdateManifest.IsNewer("8.3.1", "8.3"));

        string scratch = Path.Combine(outDir, "scratch");
        // Wipes and recreates a named scratch folder, then points the preferences at it, so each
        // section starts with no preferences file.
        string NewFolder(string name)
        {
            string f = Path.Combine(scratch, name);
            if (Directory.Exists(f)) Directory.Delete(f, true);
            Directory.CreateDirectory(f);
            UpdatePrefs.Folder = f;                       // repoints the preferences file
            return f;
        }
        // Kept so that the finally block can point the preferences back at the real folder
        // whatever happens.
        string realFolder = UpdatePrefs.Folder;
        try
        {
            // The fake's post list and download count carry over between sections unless a section
            // resets them.
            var fakes = new Fakes();

            // ----- 3. preferences -----
            NewFolder("prefs");
            // With no file, the defaults must be automatic mode with an empty email and no pending
            // signup.
            var d = UpdatePrefs.Load();
            Check("no file -> automatic, no email", d.Auto && d.Email == "" && !d.NeedsSignup);

            File.WriteAllText(UpdatePrefs.FilePath,
                "{\"mode\":\"notify\",\"email\":\" tester@example.com \",\"chosen\":\"2026-11-12\",\"installer\":\"8.3\"}");
            // The surrounding spaces in the email must be trimmed; notify mode with an email not
            // yet sent means a signup is pending.
            var n = UpdatePrefs.Load();
            Check("installer file read (notify + email)", !n.Auto && n.Email == "tester@example.com" && n.NeedsSignup);
            // Fields the app itself does not use must survive a rewrite by the app.
            n.SentEmail = n.Email; n.SentMode = "notify"; n.Save();
            // The raw file is parsed again, rather than loaded through UpdatePrefs, so that keys
            // the app does not model can be seen.
            var after = JsonNode.Parse(File.ReadAllText(UpdatePrefs.FilePath))!.AsObject();
            Check("saving keeps the installer's other fields",
                after["installer"]?.GetValue<string>() == "8.3" && after["chosen"] != null);
            // Once SentEmail matches Email and has been saved, no signup is pending.
            Check("confirmed email not re-sent", !UpdatePrefs.Load().NeedsSignup);

            // A file that is not valid JSON must fall back to automatic mode instead of throwing.
            File.WriteAllText(UpdatePrefs.FilePath, "{ not json");
            Check("unreadable file -> automatic", UpdatePrefs.Load().Auto);

            // ----- 4. automatic: newer version is downloaded, verified, staged; email sent first -----
            NewFolder("auto");
            File.WriteAllText(UpdatePrefs.FilePath, "{\"mode\":\"auto\",\"email\":\"tester@example.com\"}");
            // Counters are reset so that the checks below count only this section's posts and
            // downloads.
            fakes.posts = new(); fakes.downloads = 0;
            var svc = fakes.Service(V("valid"), payload);
            // The async check is waited on synchronously; the fakes return completed tasks.
            svc.CheckAsync().GetAwaiter().GetResult();
            // Ready plus staged.json is what TryApplyStaged later looks for at start-up.
            Check("auto: newer version downloaded, verified, staged", svc.State == "ready" && File.Exists(Path.Combine(UpdateService.Dir, "staged.json")), svc.State);
            Check("auto: beta list got email + choice + version",
                fakes.posts.Count == 1 && fakes.posts[0].Contains("tester@example.com") && fakes.posts[0].Contains("\"auto\"") && fakes.posts[0].Contains("8.3"),
                fakes.posts.FirstOrDefault() ?? "");
            // The sent email is persisted, which is what stops the next check re-sending it.
            Check("auto: confirmation saved", UpdatePrefs.Load().SentEmail == "tester@example.com");

            // a second check with everything already staged: nothing re-sent, nothing re-downloaded
            var svc2 = fakes.Service(V("valid"), payload);
            svc2.CheckAsync().GetAwaiter().GetResult();
            // The counters were not reset, so any new post or download would push them past 1.
            Check("second check: no re-send, no re-download", fakes.posts.Count == 1 && fakes.downloads == 1 && svc2.State == "ready",
                $"posts {fakes.posts.Count}, downloads {fakes.downloads}");
            // Values are compared as strings, so a non-string value fails the check.
            Check("page state carries version and notes", svc2.PageState()["version"] as string == "8.9" && svc2.PageState()["notes"] as string == "Test notes");

            // ----- 5. notify-only: shown, never downloaded -----
            NewFolder("notify");
            fakes.posts.Clear(); fakes.downloads = 0;
            // Notify mode with an empty email: nothing should be downloaded or posted.
            File.WriteAllText(UpdatePrefs.FilePath, "{\"mode\":\"notify\",\"email\":\"\"}");
            var svc3 = fakes.Service(V("valid"), payload);
            svc3.CheckAsync().GetAwaiter().GetResult();
            Check("notify: shown as available, nothing downloaded", svc3.State == "available" && fakes.downloads == 0, svc3.State);
            Check("no email: nothing sent to the beta list", fakes.posts.Count == 0);

            // ----- 6. hash mismatch: nothing staged -----
            NewFolder("tamper");
            // These bytes are not the payload that the genuine notice describes, so verifying the
            // download must fail and leave nothing staged.
            var svc4 = fakes.Service(V("valid"), Encoding.UTF8.GetBytes("something else entirely"));
            svc4.CheckAsync().GetAwaiter().GetResult();
            Check("tampered download rejected, nothing staged",
                svc4.State == "error" && !File.Exists(Path.Combine(UpdateService.Dir, "staged.json")), svc4.State);

            // ----- 7. an older notice is ignored -----
            NewFolder("older");
            // The older notice must be ignored completely: no offer, and state none.
            var svc5 = fakes.Service(V("older"), payload);
            svc5.CheckAsync().GetAwaiter().GetResult();
            Check("older version ignored", svc5.State == "none" && svc5.Offer == null);

            // ----- 8. offline: no crash, emails retried later -----
            NewFolder("offline");
            File.WriteAllText(UpdatePrefs.FilePath, "{\"mode\":\"auto\",\"email\":\"tester@example.com\"}");
            // GetText and PostJson both throw; DownloadTo is not replaced.
            var dead = new UpdateService("8.3")
            {
                GetText = (_, _) => throw new HttpRequestException("offline"),
                PostJson = (_, _, _) => throw new HttpRequestException("offline"),
            };
            dead.CheckAsync().GetAwaiter().GetResult();
            // The failure must be swallowed, and the email must stay pending for a later retry.
            Check("offline: no crash, nothing shown, email kept for retry", dead.State == "none" && UpdatePrefs.Load().NeedsSignup);
            // the beta list answers but refuses: not marked as sent, so it is retried next time
            var refusing = fakes.Service(V("older"), payload, postOk: false);
            fakes.posts.Clear();
            refusing.CheckAsync().GetAwaiter().GetResult();
            // Exactly one post was made and refused; since it was not confirmed, the signup stays
            // pending.
            Check("beta list refuses: retried next time", fakes.posts.Count == 1 && UpdatePrefs.Load().NeedsSignup);

            // ----- 9. staged handling at start-up (TryApplyStaged) -----
            string s1 = NewFolder("apply");
            // With attempts at 0 and a version other than the running 8.3, the staged install
            // should be handed back.
            StageZip(s1, "8.9", attempts: 0);   // version differs from "8.3"
            Check("staged newer version: installer found in the zip",
                UpdateService.TryApplyStaged("8.3", false, out string what)
                && what.EndsWith(Path.Combine("files", "install.ps1")), what);
            // The text match assumes the attempt count is written without spaces, as
            // JsonSerializer does by default.
            Check("attempt counted", File.ReadAllText(StagedPath()).Contains("\"Attempts\":1"));

            string s2 = NewFolder("same");
            StageZip(s2, "8.3", attempts: 0);
            Check("already on that version: cleared, normal start",
                !UpdateService.TryApplyStaged("8.3", false, out _) && !File.Exists(StagedPath()));

            string s3 = NewFolder("giveup");
            // With two attempts already recorded, the staged update is dropped instead of tried a
            // third time.
            StageZip(s3, "8.9", attempts: 2);
            Check("two failed attempts: gives up, normal start",
                !UpdateService.TryApplyStaged("8.3", false, out _) && !File.Exists(StagedPath()));

            string s4 = NewFolder("changed");
            string zip4 = StageZip(s4, "8.9", attempts: 0);
            // A single appended byte changes the SHA-256, so it no longer matches the hash
            // recorded in staged.json.
            File.AppendAllText(zip4, "x");                   // file no longer matches its recorded hash
            Check("zip changed after download: refused, normal start",
                !UpdateService.TryApplyStaged("8.3", false, out _) && !File.Exists(StagedPath()));

            NewFolder("none");
            // No staged.json gives false, so the app starts normally.
            Check("no staged file: normal start", !UpdateService.TryApplyStaged("8.3", false, out _));
        }
        catch (Exception ex)
        {
            // Any unexpected exception is logged as a single failure, so the report is still
            // written.
            Check("test ran to the end", false, ex.ToString());
        }
        finally
        {
            UpdatePrefs.Folder = realFolder;
            // Clears temp folders with that exact name; cleanup errors are ignored so that they
            // cannot change the result.
            try { foreach (var d in Directory.GetDirectories(Path.GetTempPath(), "CalvaTo-update-8.9")) Directory.Delete(d, true); } catch { /* ignore */ }
        }

        File.WriteAllText(Path.Combine(outDir, "v83-update-test.txt"), string.Join(Environment.NewLine, log) + Environment.NewLine + pass + "/" + (pass + fail));
        Console.WriteLine("v83-update-test " + pass + "/" + (pass + fail));
        return fail == 0 ? 0 : 1;
    }

    /// <summary>Build a staged zip that looks like a real download, return its path.</summary>
    static string StageZip(string folder, string version, int attempts)
    {
        // The source tree lives in the scratch folder, outside UpdateService.Dir, so only the zip
        // and staged.json land there.
        string src = Path.Combine(folder, "zipsrc");
        string files = Path.Combine(src, "CalvaTo V8 Installer", "files");
        Directory.CreateDirectory(files);
        // The installer sits under "CalvaTo V8 Installer/files/", and the apply check expects the
        // path it finds to end in files/install.ps1.
        File.WriteAllText(Path.Combine(files, "install.ps1"), "# test installer (never run)");
        Directory.CreateDirectory(UpdateService.Dir);
        string zip = Path.Combine(UpdateService.Dir, "CalvaTo-" + version + ".zip");
        // ZipFile.CreateFromDirectory throws if the destination already exists, so any leftover
        // zip is removed first.
        if (File.Exists(zip)) File.Delete(zip);
        // Entry paths are relative to src, giving "CalvaTo V8 Installer/files/install.ps1" inside
        // the zip.
        ZipFile.CreateFromDirectory(src, zip);
        // The hash is taken from the finished zip, so any later change to the file makes it stale,
        // as section 9 relies on.
        File.WriteAllText(StagedPath(), JsonSerializer.Serialize(new { Version = version, File = zip, Sha256 = UpdateService.Sha256(zip), Attempts = attempts }));
        return zip;
    }

    static string StagedPath() => Path.Combine(UpdateService.Dir, "staged.json");

    /// <summary>A fake network: no sockets and no real URLs.</summary>
    sealed class Fakes
    {
        /// <summary>
        /// Each posted body is kept as serialised JSON, so checks search its text, for example for
        /// "\"auto\"".
        /// </summary>
        public List<string> posts = new();
        public int downloads;
        /// <summary>
        /// Every fake service claims to be running 8.3; its download writes the given bytes to the
        /// requested path and counts the call.
        /// </summary>
        public UpdateService Service(string notice, byte[] bytes, bool postOk = true) => new("8.3")
        {
            GetText = (_, _) => Task.FromResult(notice),
            DownloadTo = (_, path, _) => { downloads++; File.WriteAllBytes(path, bytes); return Task.CompletedTask; },
            PostJson = (_, body, _) => { posts.Add(JsonSerializer.Serialize(body)); return Task.FromResult(postOk); },
        };
    }
}
