using System.Reflection;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace CalvaTo;

/// <summary>
/// V8-01 acceptance: runs the real router against stand-in devices that each hold their own clock, with a ppm clock
/// speed and a starting phase. No real audio device is opened. Per scenario it asserts that:
/// (1) V8 still corrects real clock drift; (2) the V8 lift is not needless; (3) there are no clicks in the quiet tail;
/// (4) V8 makes at most a tenth of V7.5's clicks; (5) the start-up alignment to the first output holds; (6) no queue
/// grows without bound. With the legacy trimmer (--v75-drift-trim) every played buffer must hash exactly as the
/// recorded V7.5 golden, and the harness must still hear V7.5's trim clicks (negative control).
/// Writes its report into an artifact directory.
/// </summary>
internal static class V8DriftTest
{
	private const int Fs = 48000;
	private const float ToneHz = 440f;
	private const float Amp = 0.5f;
	/// <summary>
	/// A clean tone's second difference peaks near Amp * (2π·440/48000)² = 0.5 * 0.0576² ≈ 0.00166.
	/// This threshold is therefore about five times that.
	/// </summary>
	private const float ClickThreshold = 0.008f;
	private const int QuietTailSeconds = 30;

	// The simulated clock in milliseconds, read by the router through the clock seam.
	private static long simMs;

	// Test seams in the router, reached by reflection; null when the router doesn't have them.
	private static FieldInfo? LegacyFlag => typeof(AudioRouter).GetField("LegacyDriftTrim", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
	private static FieldInfo? ClockSeam => typeof(AudioRouter).GetField("ClockForTest", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

	// A stand-in device clock: its period in frames, its starting phase, its drift in ppm, and an optional first-fill size.
	private sealed record Clock(string Id, DefaultMixRoute Mix, int PeriodFrames, double PhaseMs, double Ppm, int FirstFrames = 0);
	private sealed record Scenario(string Name, int Seconds, Clock[] Clocks, int BlockFrames = 480);

	// The V7.5 golden: the first 16 hex digits of the SHA-256 of each output's played bytes, per scenario and clock.
	private static readonly Dictionary<string, string> V75Golden = new()
	{
		["same-clock/rear-left"] = "C7C2F9E078CF1CBD",
		["same-clock/rear-right"] = "C7C2F9E078CF1CBD",
		["same-clock/under"] = "C7C2F9E078CF1CBD",
		["drifting-clocks/rear-left"] = "5846AC81396EAC10",
		["drifting-clocks/rear-right"] = "4A740A2F84E83EF6",
		["drifting-clocks/under"] = "D565ED5C276E49EC",
		["all-drifting/rear-left"] = "FD36891129A966E6",
		["all-drifting/rear-right"] = "70F23E7D77220D95",
		["all-drifting/under"] = "B3440EEE0833F1F3",
		["late-phase/rear-left"] = "986B618C115DC3E2",
		["late-phase/rear-right"] = "3E6FCCE55BBA0508",
		["late-phase/under"] = "B29902CFB3C443D5",
		["first-fill/rear-left"] = "82049142F2B21A5D",
		["first-fill/rear-right"] = "82049142F2B21A5D",
		["first-fill/under"] = "5FA86C7E6EBCEFAA",
		["codex-10ms/rear-left"] = "30A3A0763BDFAAFE",
		["codex-10ms/rear-right"] = "6BB1C5AA5C780588",
		["codex-10ms/under"] = "F8B97A0BEB87A692",
		["codex-case62/rear-left"] = "EE15D5D373883345",
		["codex-case62/rear-right"] = "4A4083B86A658A22",
		["codex-case62/under"] = "F3B4CA910D014ACC"
	};

	// The clock order matters: the first clock of each scenario is the reference for the alignment check.
	private static readonly Scenario[] Scenarios =
	[
		// 1. Three clocks at the same rate, only phase-shifted.
		new("same-clock", 30,
		[
			new("rear-left",  DefaultMixRoute.Left,  480,  0.0, 0),
			new("rear-right", DefaultMixRoute.Right, 480,  3.3, 0),
			new("under",      DefaultMixRoute.Mono,  480,  6.7, 0)
		]),
		// 2. Two drifting clocks: rear-right 80 ppm fast, under -120 ppm slow on a 20 ms period.
		new("drifting-clocks", 60,
		[
			new("rear-left",  DefaultMixRoute.Left,  480,  0.0,   0),
			new("rear-right", DefaultMixRoute.Right, 480,  4.1,  80),
			new("under",      DefaultMixRoute.Mono,  960,  7.3, -120)
		]),
		// 3. All three clocks drifting, over 180 s.
		new("all-drifting", 180,
		[
			new("rear-left",  DefaultMixRoute.Left,  480,  1.7,  40),
			new("rear-right", DefaultMixRoute.Right, 480,  5.9, -60),
			new("under",      DefaultMixRoute.Mono,  960,  2.3, 150)
		]),
		// 3b. Late, irregular phases on unequal periods, over 180 s.
		new("late-phase", 180,
		[
			new("rear-left",  DefaultMixRoute.Left,  960, 19.919846551455485, 176),
			new("rear-right", DefaultMixRoute.Right, 960,  7.713714729861223,  50),
			new("under",      DefaultMixRoute.Mono,  480, 15.098142705437795, -131)
		]),
		// 3c. First fill: each device pulls a larger first block before its regular periods.
		new("first-fill", 60,
		[
			new("rear-left",  DefaultMixRoute.Left,  480,  0.0,    0, 1440),
			new("rear-right", DefaultMixRoute.Right, 480,  4.1,   80, 1440),
			new("under",      DefaultMixRoute.Mono,  960,  7.3, -120, 1920)
		]),
		// 4. Three 20 ms clocks with large drift of both signs, over 180 s.
		new("codex-10ms", 180,
		[
			new("rear-left",  DefaultMixRoute.Left,  960,  4.543, -191.2),
			new("rear-right", DefaultMixRoute.Right, 960,  9.16,   157.7),
			new("under",      DefaultMixRoute.Mono,  960, 17.991, 175.5)
		]),
		// 5. Unequal periods with first fills on every device, on 20 ms capture blocks.
		new("codex-case62", 180,
		[
			new("rear-left",  DefaultMixRoute.Left,  240,  4.278104826471817, 158.38844010531363, 1200),
			new("rear-right", DefaultMixRoute.Right, 1440, 21.62687513587385,   7.4618701857802705, 2400),
			new("under",      DefaultMixRoute.Mono,  960, 15.18337331487954, 186.30634396630637,  1920)
		], 960)
	];

	internal static int Run(string outDir)
	{
		Directory.CreateDirectory(outDir);
		var lines = new List<string>();
		int pass = 0, fail = 0;
		void Assert(string name, bool ok, string detail = "")
		{
			lines.Add((ok ? "PASS " : "FAIL ") + name + (detail.Length > 0 ? " (" + detail + ")" : ""));
			if (ok) pass++; else fail++;
		}

		using var enumerator = new MMDeviceEnumerator();
		// Duplicate IDs are dropped. The endpoints only serve as identities, since the factories
		// replace real opens.
		var devices = enumerator.EnumerateAudioEndPoints(DataFlow.All, DeviceState.Active | DeviceState.Disabled | DeviceState.Unplugged).GroupBy(d => d.ID).Select(g => g.First()).ToList();
		if (devices.Count < 4)
		{
			lines.Add($"SKIP: needs 4 distinct endpoints, found {devices.Count}");
			File.WriteAllLines(Path.Combine(outDir, "drift-test.txt"), lines);
			// 2 reports a skip, kept apart from 1 (a failure) and 0 (all passed).
			return 2;
		}

		// If LegacyDriftTrim is absent, the run records the golden instead of checking it.
		bool legacy = LegacyFlag is not null;
		lines.Add(legacy ? "Router: V8 (has LegacyDriftTrim)" : "Router: V7.5 source (no LegacyDriftTrim): recording the golden");

		int openB = AudioRouter.RealDeviceOpens;
		var golden = new List<string>();
		var v8 = new List<Result>();
		var v75 = new List<Result>();
		bool shaker = AudioRouter.LegacyShaker;
		AudioRouter.LegacyShaker = true;
		try
		{
			foreach (var s in Scenarios)
			{
				if (legacy)
				{
					// The legacy run comes first, and the flag is cleared before the V8 run of the
					// same scenario.
					LegacyFlag!.SetValue(null, true);
					var a = Simulate(s, devices, out int trimA);
					v75.AddRange(a);
					LegacyFlag!.SetValue(null, false);
					var b = Simulate(s, devices, out int trimB);
					v8.AddRange(b);
					lines.Add($"{s.Name}: sync trims V7.5 {trimA}, V8 {trimB}");
					// same-clock has no drift, so zero corrections is a valid result there.
					if (s.Name != "same-clock") Assert("V8 still corrects real clock drift on " + s.Name + " (corrections happen)", trimB > 0, $"{trimB}");
				}
				else
				{
					var a = Simulate(s, devices, out int trim);
					v75.AddRange(a);
					lines.Add($"{s.Name}: sync trims {trim}");
				}
			}
		}
		finally
		{
			// Restoring these statics means later code in the process gets real factories, the
			// real clock, and the prior LegacyShaker value.
			AudioRouter.CaptureFactory = null;
			AudioRouter.OutputFactory = null;
			LegacyFlag?.SetValue(null, false);
			ClockSeam?.SetValue(null, null);
			AudioRouter.LegacyShaker = shaker;
		}

		Assert("no real Windows audio device was opened", AudioRouter.RealDeviceOpens == openB, $"{AudioRouter.RealDeviceOpens - openB}");
		foreach (var r in v75) { lines.Add(Row("V7.5", r)); golden.Add($"{r.Scenario}/{r.Id}={r.Sha}"); }
		foreach (var r in v8) lines.Add(Row("V8", r));

		if (!legacy)
		{
			File.WriteAllLines(Path.Combine(outDir, "v75-golden.txt"), golden);
		}
		else
		{
			// The fallback reproduces V7.5 exactly: every played buffer of every clock, byte for byte.
			Assert("golden recorded from V7.5 is present", V75Golden.Count == v75.Count, $"{V75Golden.Count}");
			foreach (var r in v75)
			{
				bool same = V75Golden.TryGetValue(r.Scenario + "/" + r.Id, out string? h) && h == r.Sha;
				Assert($"fallback --v75-drift-trim = V7.5 exactly: {r.Scenario}/{r.Id} played bytes identical", same);
			}

			// Negative control: the harness still hears V7.5's drift trim.
			{
				string? nm = "negative control: the harness hears V7.5's trim clicks";
				bool cnt = v75.Sum(r => r.Clicks) > 0;
				Assert(nm, cnt, $"{v75.Sum(r => r.Clicks)}");
			}

			foreach (var s in Scenarios)
			{
				// Results keep clock order, which the Zip with s.Clocks depends on.
				var vR = v8.Where(r => r.Scenario == s.Name).ToList();

				// No needless lift: the tightest output sits within 1.5 ms of its period-based safe depth.
				if (vR[0].LiftMs != 0)
				{
					// Safe depth is half of (device period + capture block) plus 1 ms. For
					// drifting-clocks/under that is (960 + 480) / 2 = 720 frames = 15 ms, plus 1
					// ms = 16 ms. The slack is the mean late depth minus that, and only the
					// smallest slack across outputs is tested.
					double tightest = vR.Zip(s.Clocks, (r, c) => r.MeanQueueMs - ((c.PeriodFrames + s.BlockFrames) / 2.0 * 1000.0 / Fs + 1.0)).Min();
					Assert("V8: no needless lift on " + s.Name + ": the tightest output is within 1.5 ms of its safe depth (period-based)", tightest <= 1.5, $"lift {vR[0].LiftMs} ms, tightest slack {tightest:+0.00;-0.00;0.00} ms");
				}
			}

			foreach (var s in Scenarios)
			{
				var vR = v8.Where(r => r.Scenario == s.Name).ToList();
				var l75 = v75.Where(r => r.Scenario == s.Name).ToList();

				// No click in the quiet tail.
				foreach (var r in vR) Assert($"V8: no clicks on {s.Name}/{r.Id} over the last {QuietTailSeconds} s", r.TailClicks == 0, $"{r.TailClicks}");
				// At most a tenth of the V7.5 count.
				bool cnt = vR.Sum(r => r.Clicks) <= l75.Sum(r => r.Clicks) / 10;
				Assert("V8: at most a tenth of V7.5's clicks on " + s.Name, cnt, $"V8 {vR.Sum(r => r.Clicks)} vs V7.5 {l75.Sum(r => r.Clicks)}");

				// Early alignment: each output keeps its start-up offset to the first output.
				double alignV8 = vR[0].MeanQueueMs - vR[0].EarlyQueueMs, alignV7 = l75[0].MeanQueueMs - l75[0].EarlyQueueMs;
				// Each output's change from its early to its late depth is compared with the same
				// change on the first output. Skip(1) drops the reference, which would always read
				// zero.
				foreach (var (r, l) in vR.Zip(l75).Skip(1))
				{
					double dv = r.MeanQueueMs - r.EarlyQueueMs - alignV8, dl = l.MeanQueueMs - l.EarlyQueueMs - alignV7;
					Assert($"V8: {s.Name}/{r.Id} keeps its start-up alignment to {vR[0].Id} within 1.5 ms", Math.Abs(dv) <= 1.5, $"moved {dv:+0.00;-0.00;0.00} ms; V7.5 moved {dl:+0.00;-0.00;0.00} ms");
				}
				// No queue grows without bound.
				Assert("V8: no queue grows without bound on " + s.Name + " (each under 40 ms)", vR.All(r => r.MeanQueueMs < 40), string.Join(", ", vR.Select(r => $"{r.MeanQueueMs:0.0}")));
			}
		}

		// The summary is inserted last so its counts include every assertion.
		lines.Insert(0, $"V8-01 drift test (silent): {pass} passed, {fail} failed");
		File.WriteAllLines(Path.Combine(outDir, "drift-test.txt"), lines);
		return fail == 0 ? 0 : 1;

		static string Row(string who, Result r) => $"{who,-5} {r.Scenario,-16} {r.Id,-10} clicks {r.Clicks,5} (last {QuietTailSeconds} s: {r.TailClicks,4})  queue {r.EarlyQueueMs,6:0.00} -> {r.MeanQueueMs,6:0.00} ms  lift {r.LiftMs} ms  sha {r.Sha}";
	}

	// Runs one scenario through the router in 1 ms steps: the capture delivers a tone block on its own schedule and each
	// stand-in output pulls a period whenever its own drifting clock comes round.
	private static List<Result> Simulate(Scenario s, List<MMDevice> devices, out int trims)
	{
		// A fresh set of stand-ins per run, so the V8 and the V7.5 run each start from nothing.
		var capture = default(StandInCapture);
		var outs = new List<StandInOutput>();
		simMs = 0;
		// The router reads the simulated clock instead of the real one.
		ClockSeam?.SetValue(null, new Func<long>(() => simMs));
		AudioRouter.CaptureFactory = (d, sm) => capture = new StandInCapture();
		// outs[i] is paired with clock i, so this relies on the router opening outputs in feed
		// order.
		AudioRouter.OutputFactory = (d, sm) => { var o = new StandInOutput(); outs.Add(o); return o; };
		using var r = new AudioRouter();
		r.SetLevels(100, 100, 0, 100);
		// devices[0] is passed as the capture endpoint, so outputs take devices 1 to 3. This is
		// why Run needs four endpoints.
		var feed = s.Clocks.Select((c, i) => new PhysicalOutputTarget(new PhysicalOutputSetting { Id = c.Id, Name = c.Id, EndpointId = devices[i + 1].ID, DefaultMix = c.Mix, GainPercent = 100 }, devices[i + 1])).ToList();
		r.Start(devices[0], feed, 10, null, false);
		// The router's private output list is indexed the same way as the clocks.
		var list = (System.Collections.IList)typeof(AudioRouter).GetField("outputs", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(r)!;

		var next = s.Clocks.Select(c => c.PhaseMs).ToArray();
		var first = new bool[s.Clocks.Length];
		var late = new double[s.Clocks.Length];
		int n75 = 0;
		var msA = new double[s.Clocks.Length];
		int nA = 0;
		long mod = 0;
		double p = 0;
		int N = s.Seconds * 1000;
		for (int t = 0; t < N; t++)
		{
			// The capture period is BlockFrames * 1000 / Fs in whole ms, so 480 gives 10 and 960
			// gives 20. Integer division truncates sizes that are not multiples of 48, and a block
			// under 48 frames makes the divisor zero.
			if (t % (s.BlockFrames * 1000 / Fs) == 0)
			{
				var buf = new byte[s.BlockFrames * 2 * 4];
				for (int f = 0; f < s.BlockFrames; f++)
				{
					float v = Amp * MathF.Sin((float)p);
					p += 2 * Math.PI * ToneHz / Fs;
					// Wrapping keeps the phase small before the float cast. Any change to this
					// tone arithmetic changes the played bytes and breaks every golden hash.
					if (p > 2 * Math.PI) p -= 2 * Math.PI;
					BitConverter.TryWriteBytes(buf.AsSpan(f * 8, 4), v);
					BitConverter.TryWriteBytes(buf.AsSpan(f * 8 + 4, 4), v);
				}
				capture!.Deliver(buf);
				mod += s.BlockFrames;
			}
			for (int i = 0; i < s.Clocks.Length; i++)
			{
				var c = s.Clocks[i];
				// This is the pull interval in simulated ms. A positive ppm means a fast clock and
				// a shorter interval. For example, 480 frames at +80 ppm gives 10 / 1.00008, about
				// 9.9992 ms, which adds about 4.8 ms of extra pulls over 60 s.
				double per = c.PeriodFrames * 1000.0 / Fs / (1.0 + c.Ppm * 1.0e-6);
				// This is a loop so that a pull due at a fractional time fires on the first whole
				// ms at or after it. Fractional phases therefore land on the 1 ms grid.
				while (next[i] <= t)
				{
					// Only the very first pull of a clock uses FirstFrames. A value of 0 or less
					// means every pull is one period.
					int have = first[i] || c.FirstFrames <= 0 ? c.PeriodFrames : c.FirstFrames;
					outs[i].Pull(have);
					first[i] = true;
					next[i] += per;
				}
			}
			// Early queue depth, sampled between 2 s and 4 s.
			if (t is >= 2000 and < 4000)
			{
				for (int i = 0; i < s.Clocks.Length; i++) msA[i] += Ext(i);
				nA++;
			}
			if (t >= N - 10000) // mean queue depth over the last 10 s
			{
				for (int i = 0; i < s.Clocks.Length; i++) late[i] += Ext(i);
				n75++;
			}
			// Setting this after the step means the router reads t throughout step t.
			simMs = t + 1;
		}

		// If the corrections field is missing, this line throws.
		trims = (int)typeof(AudioRouter).GetField("corrections", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(r)!;
		// If this property is missing, the lift reads 0 and the needless-lift check is skipped.
		int holdLift = (typeof(AudioRouter).GetProperty("HoldLiftMsForTest", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(r) as int?) ?? 0;

		r.Stop();
		var results = new List<Result>();
		for (int i = 0; i < s.Clocks.Length; i++)
		{
			var by = outs[i].Played.ToArray();
			int frames = by.Length / 8;
			// Bytes are converted to ms as /8 (stereo float) /48000 *1000, so 1920 bytes = 240
			// frames = 5 ms. Click counting skips the first 24000 frames (0.5 s). The tail starts
			// 1440000 frames (30 s) before the end. The hash keeps 16 hex digits to match the
			// golden's format.
			results.Add(new Result(s.Name, s.Clocks[i].Id, CountClicks(by, 24000), CountClicks(by, Math.Max(24000, frames - 1440000)), msA[i] / nA / 8 / 48000.0 * 1000.0, late[i] / n75 / 8 / 48000.0 * 1000.0, holdLift, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(by))[..16]));
		}
		return results;

		int Ext(int i)
		{
			// The output's buffered bytes; the caller converts them to milliseconds.
			var o = list[i]!;
			return ((BufferedWaveProvider)o.GetType().GetProperty("Buffer")!.GetValue(o)!).BufferedBytes;
		}
	}

	// Counts discontinuities in a played buffer's left channel: a second difference above the threshold, from frame
	// `start` on. A pure sine at this amplitude stays well below it.
	private static int CountClicks(byte[] bytes, int start)
	{
		float S(int f) { return BitConverter.ToSingle(bytes, f * 8); }
		int frames = bytes.Length / 8;
		int c = 0;
		// Starting at frame 1 or later is required because the second difference needs frame f -
		// 1.
		for (int f = Math.Max(1, start); f < frames - 1; f++)
			if (MathF.Abs(S(f + 1) - 2 * S(f) + S(f - 1)) > ClickThreshold) c++;
		return c;
	}

	// A stand-in capture device: it delivers the blocks the test hands it, as 48 kHz stereo float.
	private sealed class StandInCapture : IWaveIn
	{
		public WaveFormat WaveFormat { get; set; } = WaveFormat.CreateIeeeFloatWaveFormat(Fs, 2);
		public event EventHandler<WaveInEventArgs>? DataAvailable;
		public event EventHandler<StoppedEventArgs>? RecordingStopped { add { } remove { } }
		public void StartRecording() { }
		public void StopRecording() { }
		public void Dispose() { }
		// Synchronous: the subscriber has run by the time this returns.
		public void Deliver(byte[] bytes) => DataAvailable?.Invoke(this, new WaveInEventArgs(bytes, bytes.Length));
	}

	// A stand-in output device: Pull() reads the given number of frames from the router's provider and records what was
	// played.
	private sealed class StandInOutput : IWavePlayer
	{
		public IWaveProvider? Source;
		public PlaybackState PlaybackState { get; private set; } = PlaybackState.Stopped;
		public float Volume { get; set; } = 1f;
		public readonly MemoryStream Played = new();
		public WaveFormat OutputWaveFormat => Source?.WaveFormat ?? WaveFormat.CreateIeeeFloatWaveFormat(Fs, 2);
		public event EventHandler<StoppedEventArgs>? PlaybackStopped { add { } remove { } }
		public void Init(IWaveProvider waveProvider) { Source = waveProvider; }
		public void Play() { PlaybackState = PlaybackState.Playing; }
		public void Stop() { PlaybackState = PlaybackState.Stopped; }
		public void Pause() { PlaybackState = PlaybackState.Paused; }
		public void Dispose() { PlaybackState = PlaybackState.Stopped; }
		public void Pull(int frames)
		{
			var block = new byte[frames * 2 * 4];
			// Only the bytes actually returned are recorded, so a short read shortens the played
			// stream and changes its hash.
			int got = Source!.Read(block, 0, block.Length);
			Played.Write(block, 0, got);
		}
	}

	private sealed record Result(string Scenario, string Id, int Clicks, int TailClicks, double EarlyQueueMs, double MeanQueueMs, int LiftMs, string Sha);
}
