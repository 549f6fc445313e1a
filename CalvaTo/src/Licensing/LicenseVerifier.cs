/*
 * Checks a license key of the form payload.signature, with both parts in Base64Url, against an
 * embedded Ed25519 public key and a machine code. The checks run in a fixed order, so the first
 * failure sets the state: missing, malformed shape or encoding, bad signature, then wrong machine.
 * VerifySignature is also used to check update manifests.
 */
using CalvaTo.Licensing.Resources;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace CalvaTo.Licensing;

public static class LicenseVerifier
{
    public const string Product = "CalvaTo";
    public const string Version = "v1";

    /// <summary>
    /// Defaults to the code MachineCode.Current computes for this PC.
    /// </summary>
    public static LicenseStatus Verify(string? licenseKey) => Verify(licenseKey, MachineCode.Current());

    public static LicenseStatus Verify(string? licenseKey, string machineCode)
    {
        if (string.IsNullOrWhiteSpace(licenseKey))
            return new LicenseStatus(LicenseState.Missing, null, null);

        var parts = licenseKey!.Trim().Split('.');
        if (parts.Length != 2)
            return new LicenseStatus(LicenseState.Malformed, null, null);

        byte[] payloadBytes, sig;
        string payload;
        try
        {
            payloadBytes = global::Codecs.Base64UrlCodec.FromBase64Url(parts[0]);
            sig          = global::Codecs.Base64UrlCodec.FromBase64Url(parts[1]);
            payload      = System.Text.Encoding.UTF8.GetString(payloadBytes);
        }
        catch
        {
            return new LicenseStatus(LicenseState.Malformed, null, null);
        }
        // Ed25519 signatures are exactly 64 bytes, so any other length is Malformed rather than
        // BadSignature.
        if (sig.Length != 64)
            return new LicenseStatus(LicenseState.Malformed, null, null);

        // Needs exactly five fields: two fixed table values, then licensee, machine code and issue
        // date. A licensee containing '|' therefore makes the key Malformed.
        var f = payload.Split('|');
        if (f.Length != 5 || f[0] != StringTable.GetString03() || f[1] != StringTable.GetString18())
            return new LicenseStatus(LicenseState.Malformed, null, null);

        var licensedTo = f[2];
        var licMachine = f[3];
        var issued     = f[4];

        // The signature covers the decoded payload bytes, not the Base64Url text, and failed keys
        // still report the unverified name and date.
        if (!VerifySignature(payloadBytes, sig))
            return new LicenseStatus(LicenseState.BadSignature, licensedTo, issued);

        // Both codes go through Canonical and are compared case-insensitively, so letter case,
        // surrounding whitespace and that substitution do not matter.
        if (!Canonical(licMachine).Equals(Canonical(machineCode), StringComparison.OrdinalIgnoreCase))
            return new LicenseStatus(LicenseState.WrongMachine, licensedTo, issued);

        return new LicenseStatus(LicenseState.Valid, licensedTo, issued);
    }

    internal static bool VerifySignature(byte[] message, byte[] sig)
    {
        try
        {
            // Any exception here, including from the embedded key, yields false instead of
            // escaping.
            var pub = new Ed25519PublicKeyParameters(Convert.FromBase64String(StringTable.GetString19()), 0);
            var signer = new Ed25519Signer();
            signer.Init(false, pub);
            signer.BlockUpdate(message, 0, message.Length);
            return signer.VerifySignature(sig);
        }
        catch { return false; }
    }

    private static string Canonical(string s) => s.Replace(StringTable.GetString20(), StringTable.GetString21()).Trim();
}
