// CalvaTo V8.2 licence test: feed known licence texts from license-vectors.json through the verifier and
// check each comes back the way it should. No UI, no network.
using System.Text.Json;
using CalvaTo.Licensing;

namespace CalvaTo;

/// <summary>
/// Runs every licence check in one pass with no early exit, so the report lists every result even
/// after a failure.
/// </summary>
internal static class V82LicenseTest
{
    public static int Run(string outDir)
    {
        Directory.CreateDirectory(outDir);
        var log = new List<string>();
        int pass = 0, fail = 0;
        // Records one line per check, with the detail in brackets when there is one, and counts it
        // as a pass or a fail; the two counters drive both the report total and the exit code.
        void Check(string name, bool ok, string detail = "") { log.Add((ok ? "PASS " : "FAIL ") + name + (detail.Length > 0 ? " (" + detail + ")" : "")); if (ok) pass++; else fail++; }

        // The vectors are read from beside the executable, not from outDir; a missing file or bad
        // JSON throws straight out of Run, since nothing here catches it.
        using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "license-vectors.json")));
        var v = doc.RootElement;
        string machine = v.GetProperty("machine").GetString()!;
        string Key(string k) => v.GetProperty(k).GetString()!;

        Check("genuine key -> Valid", LicenseVerifier.Verify(Key("valid"), machine).State == LicenseState.Valid);
        Check("genuine key names licensee", LicenseVerifier.Verify(Key("valid"), machine).LicensedTo == "Dev Tester");
        Check("grouped machine code accepted", LicenseVerifier.Verify(Key("valid"), "ABCD-1234-EFGH-5678-JKMN").State == LicenseState.Valid);
        Check("key for another PC -> WrongMachine", LicenseVerifier.Verify(Key("wrongMachine"), machine).State == LicenseState.WrongMachine);
        Check("tampered signature -> BadSignature", LicenseVerifier.Verify(Key("badSignature"), machine).State == LicenseState.BadSignature);
        // The genuine key checked against an unrelated machine code must still fail, so a good
        // signature alone is not enough.
        Check("valid key on a different machine -> WrongMachine", LicenseVerifier.Verify(Key("valid"), "QQQQ0000QQQQ0000QQQQ").State == LicenseState.WrongMachine);
        Check("junk -> Malformed", LicenseVerifier.Verify(Key("malformed"), machine).State == LicenseState.Malformed);
        Check("empty -> Missing", LicenseVerifier.Verify(Key("empty"), machine).State == LicenseState.Missing);
        // A null licence text goes in directly and must read as Missing, the same as the empty
        // string from the vectors.
        Check("null -> Missing", LicenseVerifier.Verify(null, machine).State == LicenseState.Missing);
        // Two reads of the machine code must agree; the first read is logged as the detail.
        string fp1 = MachineCode.Current(), fp2 = MachineCode.Current();
        Check("machine code stable", fp1 == fp2, fp1);
        Check("machine code grouped", fp1.Contains('-') && fp1.Length >= 20);

        // The summary line is passes over total; for example, it reads 10/11 when one of the
        // eleven checks fails.
        File.WriteAllText(Path.Combine(outDir, "v82-license-test.txt"), string.Join(Environment.NewLine, log) + Environment.NewLine + pass + "/" + (pass + fail));
        Console.WriteLine("v82-license-test " + pass + "/" + (pass + fail));
        return fail == 0 ? 0 : 1;
    }
}
