using System.Reflection;
using CalvaTo;
using DropFlip.Services;

namespace Tests;

// CalvaTo's start: Program's own Main on the switches that show no window, the 8.6.1 self-tests
// Main dispatches to, and the receiver files that let DropFlip find this build.
public class StartTests
{
    static readonly string Car = Path.Combine(AppContext.BaseDirectory, "fixtures", "specimen");

    static string Temp(string name) { var dir = Path.Combine(Path.GetTempPath(), "calvato-start-" + name + "-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(dir); return dir; }

    static (int Code, string Out) Main(params string[] args)
    {
        var main = typeof(MainForm).Assembly.GetType("CalvaTo.Program")!.GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic)!;
        var before = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try { return ((int)main.Invoke(null, [args])!, output.ToString()); }
        finally { Console.SetOut(before); }
    }

    [Fact]
    public void ValidateProfileAcceptsDropFlipsHandoffAndRefusesAMalformedOne()
    {
        var handoff = SpatialBridge.Prepare(new Scanner().Scan(Car), Temp("handoff"));
        var valid = Main("--validate-profile", handoff.SpatialProfilePath);
        Assert.Equal(0, valid.Code);
        Assert.StartsWith("PROFILE_VALID: specimen; draggable=5 [", valid.Out);
        var malformed = Path.Combine(Temp("malformed"), "handoff.json");
        File.WriteAllText(malformed, "{");
        Assert.Equal((2, ""), Main("--validate-profile", malformed));
        Assert.Equal(2, Main("--validate-profile").Code);
    }

    [Fact]
    public void DropFlipFindsThisBuildAsItsReceiverByTheMarkerFiles()
    {
        var exe = Path.Combine(AppContext.BaseDirectory, "CalvaTo.exe");
        var bare = Path.Combine(Temp("bare"), "CalvaTo.exe");
        File.Copy(exe, bare);
        var before = Environment.GetEnvironmentVariable("CALVATO_SPATIAL_RUNTIME");
        try
        {
            Environment.SetEnvironmentVariable("CALVATO_SPATIAL_RUNTIME", exe);
            Assert.Equal(exe, SpatialBridge.FindReceiver(requiresMappings: true));
            Environment.SetEnvironmentVariable("CALVATO_SPATIAL_RUNTIME", bare);
            Assert.Null(SpatialBridge.FindReceiver());
        }
        finally { Environment.SetEnvironmentVariable("CALVATO_SPATIAL_RUNTIME", before); }
    }

    [Fact]
    public void KnobRuleSelfTestPasses() => Assert.Equal(0, V861KnobRuleTest.Run(Temp("knob-rule")));

    [Fact]
    public void SoloKeysSelfTestPassesOnTheStandInEndpoints()
    {
        var dir = Temp("solo-keys");
        Assert.Equal(0, V861SoloKeysTest.Run(dir));
        Assert.DoesNotContain("SKIP", File.ReadAllText(Path.Combine(dir, "solo-keys-test.txt")));
    }

    [Fact]
    public void MasterReopenSelfTestPasses() => Assert.Equal(0, V861MasterReopenTest.Run(Temp("master-reopen")));

    [Fact]
    public void SourceDelayClickRulesSelfTestPasses() => Assert.Equal(0, SdClickAcceptanceSelfTest.Run(Temp("sd-click")));
}
