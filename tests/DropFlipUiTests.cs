using System.Drawing;
using DropFlip.Services;
using DropFlip.UI;

/// <summary>
/// DropFlip's editor and its command-line jobs, run through the program's own entry point on the
/// fixture car. The no-argument start shows a modal message, so it is not run here.
/// </summary>
public class DropFlipUiTests
{
    static readonly string Car = Path.Combine(AppContext.BaseDirectory, "fixtures", "specimen");

    static string Temp(string name) => Path.Combine(Path.GetTempPath(), "dropflip-ui-" + name + "-" + Guid.NewGuid().ToString("N"));

    static int DropFlip(params string[] args) => (int)typeof(Scanner).Assembly.EntryPoint!.Invoke(null, new object[] { args })!;

    [Fact]
    public void EditorDrawsHomeEventsAndConfigureForTheFixtureProfile()
    {
        var profile = new Scanner().Scan(Car);
        var captures = Temp("editor");
        using (var form = new MainForm((string?)null) { ShowInTaskbar = false })
            form.VerifyWorkflowPainting(profile, captures);
        foreach (var view in new[] { "home", "events", "configure" })
            using (var bitmap = new Bitmap(Path.Combine(captures, view + "-1536x1024.png")))
                Assert.Equal(Design.Yellow.ToArgb(), bitmap.GetPixel(5, 5).ToArgb());
    }

    [Fact]
    public void RuntimeContractPrintsTheHandoffPath()
    {
        var output = new StringWriter(); var console = Console.Out;
        Console.SetOut(output);
        try { Assert.Equal(0, DropFlip("--runtime-contract", Car, Temp("contract"))); }
        finally { Console.SetOut(console); }
        Assert.True(File.Exists(output.ToString().Trim()));
    }

    [Fact]
    public void RuntimeContractTestPasses()
    {
        var output = Temp("contract-test");
        Assert.Equal(0, DropFlip("--runtime-contract-test", Car, output));
        Assert.DoesNotContain("FAIL", File.ReadAllText(Path.Combine(output, "discovery-contract-tests.txt")));
    }

    [Fact]
    public void ProbeThenRefineProbeWriteParameterSemantics()
    {
        string probe = Temp("probe"), refine = Temp("refine");
        Assert.Equal(0, DropFlip("--probe", Car, probe));
        Assert.Equal(0, DropFlip("--refine-probe", Path.Combine(probe, "parameter-semantics.json"), refine));
        Assert.All(Profiles.Load(Path.Combine(refine, "parameter-semantics.json")).Events, e => Assert.NotEmpty(e.Semantics));
    }

    [Fact]
    public void InventoryRegressionPasses() => Assert.Equal(0, DropFlip("--inventory-regression", Car, Temp("inventory")));

    [Fact]
    public void PrepareCarChecksPass() => Assert.Equal(0, DropFlip("--prepare-car-checks", Temp("prepare"), Car));

    /// <summary>
    /// Acceptance awaits the editor's own scan. Mono posts every WinForms continuation to the first
    /// thread in the process that used WinForms, so this job runs as its own process.
    /// </summary>
    [Fact]
    public void AcceptancePasses()
    {
        using var run = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "DropFlip.exe")) { UseShellExecute = false, ArgumentList = { "--acceptance", Car, Temp("acceptance") } })!;
        run.WaitForExit();
        Assert.Equal(0, run.ExitCode);
    }

    /// <summary>
    /// The receiver checks that follow need the Spatial receiver (CalvaTo.exe) beside its marker
    /// files; every check before them must pass.
    /// </summary>
    [Fact]
    public void SelfTestPassesUpToTheReceiverChecks()
    {
        DropFlip("--self-test", Car);
        Assert.Contains("PASS: Parameter contract survives serialization", File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "test-results", "results.txt")));
    }
}
