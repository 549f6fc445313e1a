using CalvaTo;
using CalvaTo.Licensing;
using CalvaTo.Licensing.Resources;

namespace Tests;

// Mono's text layout (pango) crashes when two threads lay out WinForms text at once, so the dialogs run alone.
[CollectionDefinition("Licence dialogs", DisableParallelization = true)]
public class LicenceDialogs { }

// The licence check that the normal start rests on, and the signed update notice.
[Collection("Licence dialogs")]
public class LicenceTests
{
    static string Url(byte[] bytes) => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    [Fact]
    public void VerifierRefusesEmptyMalformedAndWronglySignedKeys()
    {
        Assert.Equal(LicenseState.Missing, LicenseVerifier.Verify("  ", "ABCD").State);
        Assert.Equal(LicenseState.Malformed, LicenseVerifier.Verify("no-dot-here", "ABCD").State);
        Assert.Equal(LicenseState.Malformed, LicenseVerifier.Verify(Url(new byte[10]) + "." + Url(new byte[63]), "ABCD").State);
        // Well-formed fields built from the program's own table, signed with 64 bytes that no key made.
        var payload = System.Text.Encoding.UTF8.GetBytes(string.Join("|", StringTable.GetString03(), StringTable.GetString18(), "Tester", "ABCD", "2026-01-01"));
        var status = LicenseVerifier.Verify(Url(payload) + "." + Url(new byte[64]), "ABCD");
        Assert.Equal(LicenseState.BadSignature, status.State);
        Assert.False(status.Ok);
    }

    [Fact]
    public void StoreReadsTheSavedKeyThroughTheVerifier()
    {
        var before = File.Exists(LicenseStore.Path) ? File.ReadAllText(LicenseStore.Path) : null;
        try
        {
            LicenseStore.Save("  not.a-key  ");
            Assert.Equal("not.a-key", LicenseStore.Read());
            Assert.Equal(LicenseState.Malformed, LicenseStore.CurrentStatus().State);
            File.Delete(LicenseStore.Path);
            Assert.Equal(LicenseState.Missing, LicenseStore.CurrentStatus().State);
        }
        finally
        {
            if (before != null) File.WriteAllText(LicenseStore.Path, before);
            else if (File.Exists(LicenseStore.Path)) File.Delete(LicenseStore.Path);
        }
    }

    [Fact]
    public void UpdateManifestRefusesAnUnsignedNotice()
    {
        var payload = System.Text.Encoding.UTF8.GetBytes("{\"version\":\"9.9.9\"}");
        Assert.Null(UpdateManifest.Verify(Url(payload) + "." + Url(new byte[64]), out var reason));
        Assert.False(string.IsNullOrEmpty(reason));
        Assert.Null(UpdateManifest.Verify(null, out _));
    }

    static ActivationForm Dialog() => new(new LicenseStatus(LicenseState.Missing, null, null)) { SaveKey = false, ShowInTaskbar = false };

    [Fact]
    public void ActivationDialogRefusesAPastedNonKey()
    {
        using var f = Dialog();
        f.TestActivate(f.MachineCodeText);
        Assert.Contains(f.Controls.OfType<Label>(), l => l.Text.StartsWith("That is your machine code"));
        f.TestActivate("not-a-key");
        Assert.Contains(f.Controls.OfType<Label>(), l => l.Text == LicenseVerifier.Verify("not-a-key", f.MachineCodeText).Summary);
        Assert.NotEqual(DialogResult.OK, f.DialogResult);
        Assert.False(f.IsDisposed);
    }

    // The dialog's online path (name typed, key box empty) against CALVATO_API_BASE; returns the text it ends with.
    static string Online(string apiBase)
    {
        var before = Environment.GetEnvironmentVariable("CALVATO_API_BASE");
        Environment.SetEnvironmentVariable("CALVATO_API_BASE", apiBase);
        try
        {
            string result = "(no answer)";
            using var f = Dialog();
            f.Shown += (_, _) =>
            {
                SynchronizationContext.SetSynchronizationContext(new DialogContext(f));
                f.TestOnline("Tester", "", r => { result = r; f.Close(); });
            };
            Application.Run(f);
            return result;
        }
        finally { Environment.SetEnvironmentVariable("CALVATO_API_BASE", before); }
    }

    // Mono's WindowsFormsSynchronizationContext posts every continuation to the first thread in the process that
    // used WinForms (maybe another test's); this one posts to the dialog's own thread, as the program's one UI thread.
    sealed class DialogContext(Control dialog) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) => dialog.BeginInvoke(d, state);
    }

    static int FreePort()
    {
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    [Fact]
    public void OnlineActivationShowsTheServersRefusal()
    {
        using var server = new ActivationServer.Server(FreePort());
        Assert.Equal("Activation refused for machine " + MachineCode.Current() + ": this server issues no licence keys.", Online(server.BaseUrl + "/"));
    }

    [Fact]
    public void OnlineActivationWithNothingListeningSaysUnreachable()
    {
        Assert.Equal("Could not reach vendor.example. Check your internet and press Activate again.", Online($"http://127.0.0.1:{FreePort()}"));
    }

    [Fact]
    public void AgreeingToTheTermsOnceSkipsTheDialogUntilTheVersionChanges()
    {
        var before = File.Exists(TermsGate.RecordPath) ? File.ReadAllText(TermsGate.RecordPath) : null;
        try
        {
            if (before != null) File.Delete(TermsGate.RecordPath);
            int shown = 0;
            using var agree = new System.Windows.Forms.Timer { Interval = 200 };
            agree.Tick += (_, _) =>
            {
                foreach (var f in Application.OpenForms.OfType<TermsForm>().ToList())
                {
                    shown++;
                    f.TestTick();
                    Program.Descendants(f).OfType<Button>().Single(b => b.Text == "Agree and continue").PerformClick();
                }
            };
            agree.Start();
            Assert.True(TermsGate.Ensure());   // first start: the dialog, ticked and agreed
            Assert.Equal(1, shown);
            Assert.True(TermsGate.AgreedForThisVersion());
            Assert.True(TermsGate.Ensure());   // second start: no dialog
            Assert.Equal(1, shown);
            File.WriteAllText(TermsGate.RecordPath, File.ReadAllText(TermsGate.RecordPath).Replace("8.6.2", "8.6.1"));
            Assert.False(TermsGate.AgreedForThisVersion());
        }
        finally
        {
            if (before != null) File.WriteAllText(TermsGate.RecordPath, before);
            else if (File.Exists(TermsGate.RecordPath)) File.Delete(TermsGate.RecordPath);
        }
    }

    [Fact]
    public void LicenceGateWithNoKeyShowsTheDialogAndQuitRefuses()
    {
        var before = File.Exists(LicenseStore.Path) ? File.ReadAllText(LicenseStore.Path) : null;
        using var quit = new System.Windows.Forms.Timer { Interval = 200 };
        bool shown = false;
        quit.Tick += (_, _) =>
        {
            foreach (var f in Application.OpenForms.OfType<ActivationForm>().ToList()) { shown = true; f.DialogResult = DialogResult.Cancel; f.Close(); }
        };
        try
        {
            if (before != null) File.Delete(LicenseStore.Path);
            quit.Start();
            Assert.False(LicenseGate.Ensure());
            Assert.True(shown);
            Assert.False(LicenseGate.JustActivated);
        }
        finally { if (before != null) File.WriteAllText(LicenseStore.Path, before); }
    }

    [Fact]
    public void StagedUpdateIsRunOnlyWhileItsZipMatchesTheStagedHash()
    {
        var real = UpdatePrefs.Folder;
        UpdatePrefs.Folder = Path.Combine(Path.GetTempPath(), "calvato-staged-" + Guid.NewGuid().ToString("N"));
        try
        {
            var src = Path.Combine(UpdatePrefs.Folder, "src", "files");
            Directory.CreateDirectory(src);
            File.WriteAllText(Path.Combine(src, "install.ps1"), "# never run");
            Directory.CreateDirectory(UpdateService.Dir);
            var zip = Path.Combine(UpdateService.Dir, "CalvaTo-99.0.zip");
            System.IO.Compression.ZipFile.CreateFromDirectory(Path.GetDirectoryName(src)!, zip);
            var staged = Path.Combine(UpdateService.Dir, "staged.json");
            void Stage(string sha) => File.WriteAllText(staged, System.Text.Json.JsonSerializer.Serialize(new { Version = "99.0", File = zip, Sha256 = sha, Attempts = 0 }));

            Stage(UpdateService.Sha256(zip));
            Assert.True(UpdateService.TryApplyStaged("8.6.2", false, out var installer));
            Assert.EndsWith("install.ps1", installer);

            var sha = UpdateService.Sha256(zip);
            File.AppendAllText(zip, " ");   // changed on disk after staging
            Stage(sha);
            Assert.False(UpdateService.TryApplyStaged("8.6.2", false, out installer));
            Assert.Equal("", installer);
            Assert.False(File.Exists(staged));
            Assert.False(File.Exists(zip));
        }
        finally
        {
            try { Directory.Delete(UpdatePrefs.Folder, true); } catch { }
            UpdatePrefs.Folder = real;
        }
    }

    [Fact]
    public async Task UpdateCheckWithNoNetworkEndsQuietlyInItsLog()
    {
        var real = UpdatePrefs.Folder;
        UpdatePrefs.Folder = Path.Combine(Path.GetTempPath(), "calvato-check-" + Guid.NewGuid().ToString("N"));
        try
        {
            var service = new UpdateService("8.6.2") { GetText = (_, _) => throw new HttpRequestException("no network") };
            await service.CheckAsync();
            Assert.Equal("none", service.State);
            Assert.Null(service.Offer);
            Assert.Contains("check: no update notice (HttpRequestException)", File.ReadAllText(Path.Combine(UpdateService.Dir, "update-log.txt")));
        }
        finally
        {
            try { Directory.Delete(UpdatePrefs.Folder, true); } catch { }
            UpdatePrefs.Folder = real;
        }
    }
}
