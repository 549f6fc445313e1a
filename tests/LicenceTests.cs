using CalvaTo.Licensing;
using CalvaTo.Licensing.Resources;

namespace Tests;

// The licence check that the normal start rests on, and the signed update notice.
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
}
