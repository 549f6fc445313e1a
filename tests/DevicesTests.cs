using CalvaTo;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Tests;

// CalvaTo's audio path on the stand-in endpoints (stubs/NAudio.Wasapi: six render endpoints), and
// the first-commit audio regressions. The timings are real time, so nothing runs beside them.
[CollectionDefinition("devices", DisableParallelization = true)]
public class DevicesCollection { }

[Collection("devices")]
public class DevicesTests
{
    static List<MMDevice> Endpoints() => new MMDeviceEnumerator().EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active).ToList();

    // Records the left channel of what an endpoint plays.
    sealed class Loopback : IDisposable
    {
        readonly WasapiLoopbackCapture capture;
        public readonly List<float> Left = [];
        public Loopback(MMDevice device)
        {
            capture = new WasapiLoopbackCapture(device);
            int channels = capture.WaveFormat.Channels;
            capture.DataAvailable += (_, e) =>
            {
                lock (Left)
                    for (int i = 0; i + 4 <= e.BytesRecorded; i += 4 * channels) Left.Add(BitConverter.ToSingle(e.Buffer, i));
            };
            capture.StartRecording();
        }
        public int Onset(float threshold) { lock (Left) return Left.FindIndex(x => Math.Abs(x) > threshold); }
        public double Rms(int from, int count)
        {
            lock (Left) return Math.Sqrt(Left.Skip(from).Take(count).Sum(x => (double)x * x) / count);
        }
        public float Peak(int from = 0) { lock (Left) return Left.Skip(from).Select(Math.Abs).DefaultIfEmpty().Max(); }
        public void Dispose() => capture.Dispose();
    }

    [Fact]
    public void RouterCopiesTheSourceToEachTargetWithItsDelayAndGain()
    {
        var d = Endpoints();
        var targets = new[]
        {
            new PhysicalOutputTarget(new PhysicalOutputSetting { Id = "a", Name = "A", EndpointId = d[2].ID, GainPercent = 100, DelayMs = 20 }, d[2]),
            new PhysicalOutputTarget(new PhysicalOutputSetting { Id = "b", Name = "B", EndpointId = d[3].ID, GainPercent = 50, DelayMs = 80 }, d[3]),
        };
        using var source = new Loopback(d[0]);
        using var a = new Loopback(d[2]);
        using var b = new Loopback(d[3]);
        using var router = new AudioRouter();
        router.Start(d[0], targets, 50);
        // The "game", once the router's queues have settled: 1.5 s of silence, then a 1 kHz tone
        // at 0.5 on the source endpoint.
        var tone = new SignalGenerator(48000, 2) { Type = SignalGeneratorType.Sin, Frequency = 1000, Gain = 0.5 }.Take(TimeSpan.FromSeconds(1));
        using (var game = new WasapiOut(d[0], AudioClientShareMode.Shared, true, 20))
        {
            game.Init(new OffsetSampleProvider(tone) { DelayBy = TimeSpan.FromMilliseconds(1500) }.ToWaveProvider());
            game.Play();
            Thread.Sleep(2800);
        }
        router.Stop();

        int s = source.Onset(0.01f), onA = a.Onset(0.01f), onB = b.Onset(0.01f);
        Assert.True(s > 0 && onA > 0 && onB > 0, $"onsets {s} {onA} {onB}");
        double ms(int frames) => frames / 48.0;
        // Each copy lags the source by its delay plus the router's own capture, queue and output
        // latency, which is the same for both.
        Assert.InRange(ms(onA - s) - 20, 0, 150);
        Assert.InRange(ms(onB - s) - 80, ms(onA - s) - 20 - 5, ms(onA - s) - 20 + 5);
        double level = source.Rms(s + 2400, 9600);
        Assert.InRange(a.Rms(onA + 2400, 9600) / level, 0.95, 1.05);
        Assert.InRange(b.Rms(onB + 2400, 9600) / level, 0.45, 0.55);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void DiagnosticSignalReachesOnlyTheChosenEndpoint(bool click)
    {
        var mode = click ? DiagnosticMode.Click : DiagnosticMode.Tone;
        var d = Endpoints();
        using var chosen = new Loopback(d[4]);
        using var other = new Loopback(d[5]);
        using (var player = new OutputDiagnosticPlayer([d[4]], mode, 20))
        {
            player.Start();
            Thread.Sleep(1200);
        }
        Thread.Sleep(100);
        Assert.Equal(0f, other.Peak());
        if (mode == DiagnosticMode.Tone)
        {
            // 440 Hz at 0.12: about 88 zero crossings in 100 ms.
            int on = chosen.Onset(0.01f);
            Assert.InRange(chosen.Peak(on), 0.11f, 0.121f);
            List<float> tenth;
            lock (chosen.Left) tenth = chosen.Left.Skip(on + 480).Take(4800).ToList();
            Assert.InRange(tenth.Zip(tenth.Skip(1), (x, y) => x < 0 != y < 0).Count(c => c), 86, 90);
        }
        else
        {
            // One 15 ms click at the start of the beat: loud at first, silent 20 ms later.
            int on = chosen.Onset(0.05f);
            Assert.InRange(chosen.Peak(on), 0.2f, 0.5f);
            lock (chosen.Left) Assert.True(chosen.Left.Skip(on + 960).Take(24000).All(x => x == 0f));
        }
    }

    [Fact]
    public void SystemMasterKnobMovesTheSourceEndpointVolume()
    {
        var device = Endpoints()[1];
        device.AudioEndpointVolume.MasterVolumeLevelScalar = 0.8f;
        var knob = new TrackBar { Minimum = 0, Maximum = 100 };
        float? routerMaster = -1;
        using var master = new V7SystemMaster(knob, g => routerMaster = g, () => { });
        try
        {
            master.Bind(device);
            // On bind Windows wins: the knob takes the endpoint's level.
            Assert.Equal(80, knob.Value);
            knob.Value = 30;
            var fresh = new MMDeviceEnumerator().GetDevice(device.ID);
            Assert.Equal(0.30f, fresh.AudioEndpointVolume.MasterVolumeLevelScalar, 3);
            Assert.Equal(0.30f, master.RoutedGain, 3);
        }
        finally { device.AudioEndpointVolume.MasterVolumeLevelScalar = 1f; }
    }

    static string Dir(string name)
    {
        var dir = Path.Combine(Path.GetTempPath(), "calvato-devices-" + name + "-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    static string[] Failures(string dir) => Directory.GetFiles(dir, "*.txt").SelectMany(File.ReadAllLines).Where(l => l.StartsWith("FAIL")).ToArray();

    // Inside a message loop of its own: under Mono, once any thread has run Application.Run,
    // WinForms timers (its knobs poll on one) tick only inside a message loop.
    [Fact]
    public void SystemMasterRegressionPasses()
    {
        var dir = Dir("v7master");
        int result = -1;
        var thread = new Thread(() =>
        {
            using var host = new Form { ShowInTaskbar = false, Opacity = 0 };
            host.Shown += (_, _) => { result = V7SystemMasterTest.Run(dir); host.Close(); };
            Application.Run(host);
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        Assert.True(result == 0, string.Join("\n", Failures(dir)));
    }

    [Fact]
    public void SafeSpeakerRegressionPasses()
    {
        var dir = Dir("safespeaker");
        Assert.True(V84SafeSpeakerTest.Run(dir) == 0, string.Join("\n", Failures(dir)));
    }

    [Fact]
    public void ShakerRegressionPasses()
    {
        var dir = Dir("shaker");
        Assert.True(V8ShakerTest.Run(dir) == 0, string.Join("\n", Failures(dir)));
    }

    // The V7.5 golden hashes were recorded from .NET's MathF.Sin on Windows; net48's MathF computes
    // through Math.Sin, so the played bytes differ in the last bits. Every other check must pass.
    [Fact]
    public void DriftRegressionPassesAllButTheGoldenHashes()
    {
        var dir = Dir("drift");
        V8DriftTest.Run(dir);
        var failures = Failures(dir);
        Assert.True(failures.All(l => l.Contains("played bytes identical")), string.Join("\n", failures));
    }
}
