using System.Diagnostics;
using CalvaTo;
using DropFlip.Services;
using NAudio.CoreAudioApi;
using NAudio.Wave;

// Windows Forms on Mono runs one message loop at a time: test classes that open windows on
// parallel threads deadlock, so the assembly's tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// CalvaTo's Spatial path on the fixture car: the product flow, the five-route audition, the
/// system invariants, the EQ window and the engine-proof window.
/// </summary>
public class SpatialTests
{
    static string Car => Path.Combine(AppContext.BaseDirectory, "fixtures", "specimen");
    static string Output(string name)
    {
        var dir = Path.Combine(Path.GetTempPath(), "calvato-spatial-tests", name + "-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    [Fact]
    public void ProductFlowPassesOnTheFixtureCar()
    {
        // The regression restores a starting profile from the program's Assets folder; the test
        // makes it from the fixture car.
        var starting = Path.Combine(AppContext.BaseDirectory, "Assets", "dodge-starting-profile.json");
        if (!File.Exists(starting)) Profiles.Save(new Scanner().Scan(Car), starting);
        // Its awaits resume through Mono's WinForms context, which posts to the process's first
        // WinForms thread, so it runs in CalvaTo.exe as its command-line switch does.
        var output = Output("product-flow");
        int result = RunCalvaTo($"--product-flow-test \"{Car}\" \"{output}\"");
        Assert.True(result == 0, File.ReadAllText(Path.Combine(output, "product-flow-results.txt")));
    }

    static int RunCalvaTo(string arguments)
    {
        var start = new ProcessStartInfo("mono", $"\"{Path.Combine(AppContext.BaseDirectory, "CalvaTo.exe")}\" {arguments}")
            { UseShellExecute = false, WorkingDirectory = AppContext.BaseDirectory };
        start.EnvironmentVariables["MONO_IOMAP"] = "all";
        using var process = Process.Start(start)!;
        Assert.True(process.WaitForExit(120_000));
        return process.ExitCode;
    }

    [Fact]
    public void AuditionLocationTestRunsItsFiveRoutes()
    {
        // The test ends its process with Environment.Exit, so it runs in CalvaTo.exe as its
        // command-line switch does.
        var output = Output("location");
        int result = RunCalvaTo($"--spatial-audition-location-test \"{Car}\" \"{output}\"");
        var lines = File.ReadAllLines(Path.Combine(output, "spatial-audition-location-results.txt"));
        Assert.True(result == 0, string.Join("\n", lines));
        Assert.Equal(4, lines.Count(l => l.StartsWith("engine_ext at ")));
        Assert.All(lines.Where(l => l.StartsWith("engine_ext at ")), l => Assert.Equal(5, l.Split(new[] { "dBFS" }, StringSplitOptions.None).Length - 1));
    }

    [Fact]
    public void SystemInvariantGatePasses()
    {
        var output = Output("invariants");
        Assert.True(SystemInvariantGate.Run(output) == 0, File.ReadAllText(Path.Combine(output, "SYSTEM-INVARIANTS.txt")));
    }

    [Fact]
    public void DropFlipHandoffOfTheFixtureCarLoadsInCalvaTo()
    {
        var handoff = SpatialBridge.Prepare(new Scanner().Scan(Car), Output("handoff"));
        var profile = SpatialV5Profiles.LoadFromPath(handoff.SpatialProfilePath);
        Assert.Equal("specimen", profile.CarModel);
        Assert.Equal(19, profile.Stems.Count);
        // Stems are keyed by GUID and contracts carry the event name; both find the contract.
        Assert.Equal(5, profile.Stems.Keys.Count(profile.IsMovableSpatialObject));
        Assert.True(profile.IsMovableSpatialObject("engine_ext"));
        Assert.False(profile.AllowsExternalRuntime("engine_ext"));
        Assert.Equal(5, EventAudioOwnership.Candidates(profile).Count(c => c.Corner == ""));
    }

    [Fact]
    public void CoreCloseNoticeReachesTheSpatialOwner()
    {
        var channel = new CalvaTo.Live.SpatialControlChannel(@"Local\CalvaToSpatialTest_" + Guid.NewGuid().ToString("N"));
        // With no Spatial owner there is nobody to tell, and nothing is left behind.
        channel.Write(new CalvaTo.Live.SpatialControlState { Closed = true });
        Assert.False(channel.IsActive);
        using var owner = channel.Acquire(new CalvaTo.Live.SpatialControlSnapshot(100, 100, 0, 100, 0, 0, 0));
        Assert.False(owner.CoreClosed);
        channel.Write(new CalvaTo.Live.SpatialControlState { Closed = true });
        Assert.True(owner.CoreClosed);
    }

    [Fact]
    public void EqPreampSliderAtMinus60GivesMinus6Db()
    {
        var stem = new SpatialV5Stem();
        int saves = 0;
        using var form = new SpatialEqForm("Engine exterior", Color.Yellow, stem, () => saves++) { ShowInTaskbar = false };
        form.Show();
        var controls = form.Controls.Cast<Control>().ToArray();
        controls.OfType<TrackBar>().First().Value = -60;
        controls.OfType<CheckBox>().First().Checked = true;
        controls.OfType<TrackBar>().ElementAt(5).Value = 4;
        form.Close();
        Assert.Equal(-6f, stem.EqPreampDb, 3);
        Assert.True(stem.EqEnabled);
        Assert.Equal(4f, stem.EqBandsDb[4]);
        Assert.Equal(3, saves);
    }

    [Fact]
    public void EngineProofPlaysAFolderOfWavLayersOnTheEndpoints()
    {
        var layers = Output("engine-layers");
        foreach (var (name, hz) in new[] { ("ext_fa01_on_1000", 110), ("ext_fa01_on_4000", 220), ("ext_fa01_off_1000", 90), ("ext_fa01_off_4000", 180) })
        {
            using var writer = new WaveFileWriter(Path.Combine(layers, name + ".wav"), WaveFormat.CreateIeeeFloatWaveFormat(48000, 1));
            var samples = Enumerable.Range(0, 48000).Select(i => (float)(.5 * Math.Sin(2 * Math.PI * hz * i / 48000))).ToArray();
            writer.WriteSamples(samples, 0, samples.Length);
        }
        using var enumerator = new MMDeviceEnumerator();
        var endpoints = enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active).ToList();
        Assert.True(endpoints.Count >= 2);
        float peak = 0;
        using var capture = new WasapiLoopbackCapture(endpoints[0]);
        capture.DataAvailable += (_, e) =>
        {
            var floats = new float[e.BytesRecorded / 4];
            Buffer.BlockCopy(e.Buffer, 0, floats, 0, floats.Length * 4);
            foreach (var f in floats) peak = Math.Max(peak, Math.Abs(f));
        };
        using var form = new SpatialEngineProofForm(Color.Yellow, 100, 0, endpoints[0], endpoints[1], null, null, 40) { ShowInTaskbar = false };
        form.Show();
        form.LoadLayers(layers);
        capture.StartRecording();
        form.StartEngine();
        var watch = Stopwatch.StartNew();
        while (watch.ElapsedMilliseconds < 800) { Application.DoEvents(); Thread.Sleep(10); }
        Assert.True(form.Running, form.Status);
        form.StopEngine();
        capture.StopRecording();
        form.Close();
        Assert.True(peak > .01f, "the front endpoint received no engine PCM: " + form.Status);
    }
}
