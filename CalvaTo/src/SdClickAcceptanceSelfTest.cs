namespace CalvaTo;

/// <summary>--sd-click-acceptance-selftest: the acceptance run's maths with
/// NOTHING playing and NO audio device - hand-built level buffers with clicks
/// at known instants pass through the real onset detector and the real
/// verdict rules (SdClickRules), and the argument parser (SdClickArgs).
/// Silence, clicks and a result file only.</summary>
internal static class SdClickAcceptanceSelfTest
{
	// A test source: a quiet noise floor with a click every second, the
	// first at `firstMs`.
	static float[] Clicks(int seconds, double firstMs, int rate, float peak,
	                      float noise, int seed, double dropEvery = 0)
	{
		// A fixed seed gives the same noise floor on every run, so each check is reproducible.
		var rng = new Random(seed);
		var lv = new float[seconds * rate];
		for (var i = 0; i < lv.Length; i++) lv[i] = (float)(rng.NextDouble() * noise);
		var clicks = 0;
		// Clicks stop 50 ms before the end of the buffer. With 10 s and a first click at 500 ms,
		// clicks fall at 500, 1500 … 9500, which is 10 clicks.
		for (var t = firstMs; t < seconds * 1000 - 50; t += 1000)
		{
			// A dropped click still advances the count, so click 0 and then every dropEvery-th
			// click are left out.
			if (dropEvery > 0 && clicks % (int)dropEvery == 0) { clicks++; continue; } // missing
			// Converts ms to a sample index. For example, 500 ms at 48 kHz is sample 24000.
			var center = (int)Math.Round(t * rate / 1000.0);
			// At 48 kHz the decay is written over 720 samples with a 144-sample (3 ms) time
			// constant. Math.Max keeps louder noise, and the bound stops the decay at the buffer's
			// end.
			for (var k = 0; k < rate * 15 / 1000 && center + k < lv.Length; k++) // ~15 ms decay
				lv[center + k] = Math.Max(lv[center + k], (float)(peak * Math.Exp(-k / (rate * 0.003))));
			clicks++;
		}
		return lv;
	}

	/// <summary>
	/// Sample i is stamped at startMs + i·1000/rate ms. The threshold comes from the buffer itself,
	/// so a quieter stream gets a lower threshold.
	/// </summary>
	static List<double> On(float[] lv, int rate, double startMs = 0) =>
		SdClickRules.Onsets(lv, i => startMs + i * 1000.0 / rate, SdClickRules.Threshold(lv), 500);

	sealed class Tally
	{
		public List<string> lines = new();
		public int pass, fail;

		public void Check(string name, bool ok, string detail = "")
		{
			lines.Add((ok ? "PASS" : "FAIL") + "  " + name + (detail.Length > 0 ? "  (" + detail + ")" : ""));
			if (ok) pass++; else fail++;
		}
	}

	/// <summary>
	/// Writes the report into outDir. Returns 0 only when every check passed, and 1 otherwise.
	/// </summary>
	internal static int Run(string outDir)
	{
		Directory.CreateDirectory(outDir);
		var results = new Tally();

		// ---- 1. onset detection: right instants, one per click, no decay echoes, louder or quieter -----
		var lv = Clicks(10, 500, 48_000, 0.3f, 0.002f, 1);
		// These 10 onsets (500 … 9500 ms) are the reference tap that every verdict check below is
		// judged against.
		var tap = On(lv, 48_000);
		results.Check("onsets: 10 clicks found in 10 s, each within 0.1 ms of where it was put",
			tap.Count == 10 && tap.Select((t, i) => Math.Abs(t - (500 + i * 1000))).Max() < 0.1, $"{tap.Count}");
		results.Check("onsets: a click's 15 ms decay is not counted twice (refractory)",
			On(Clicks(3, 100, 48_000, 0.5f, 0f, 2), 48_000).Count == 3);
		var quiet = On(Clicks(10, 500, 48_000, 0.02f, 0.001f, 3), 48_000);   // far rear: 20 dB down
		results.Check("onsets: threshold follows the stream's own peak (a quiet rear at 0.02 still gives 10)", quiet.Count == 10);
		results.Check("onsets: pure noise / silence gives no clicks", On(new float[48_000 * 5], 48_000).Count == 0);

		// the recorder's timebase, chunk-stamped the way the real thing is
		var rec = new SdLevelRecorder("t", 48_000);
		var onset = Clicks(4, 250, 48_000, 0.4f, 0f, 4);
		// 480 samples is 10 ms at 48 kHz. Each chunk is stamped 1000 + i/48 ms, so the clicks at
		// 250 and 3250 read as 1250 and 4250. The last chunk is cut short by Math.Min.
		for (var i = 0; i < onset.Length; i += 480)   // 10 ms chunks, stamped at their start
			rec.Add(1000 + i * 1000.0 / 48_000, onset.AsSpan(i, Math.Min(480, onset.Length - i)));
		var fromRec = rec.Onsets();
		results.Check("onsets: chunk-stamped recording (as from WASAPI / the tap) times clicks right",
			fromRec.Count == 4 && Math.Abs(fromRec[0] - 1250) < 0.1 && Math.Abs(fromRec[3] - 4250) < 0.1,
			string.Join(",", fromRec.Select(x => x.ToString("0.0"))));

		// ---- 2. the verdict rules, against the real channel delays -------
		// Good rig: Source at 50 set -> calibrate lands +50.8; Rear L at 48;
		// Rear R at 51 + 30 ms output-stage routing over its 20 ms channel.
		var good = SdClickRules.Judge(tap,
			Stream("source", Pass(50.8), 0),
			new[] { Stream("rear-left", Pass(48), 20), Stream("rear-right", Pass(51), 20) }, 50);
		// The expected Source delay here is 50 ms. Each rear is given with its own channel delay
		// of 20 ms.
		results.Check("good rig: Source +50.8 ms (set 50), rears = channel delay 20 + ~30 ms routing -> PASS",
			good.Pass, good.Summary);

		// Bad rig (the bug): loopback is BEFORE the delay, so every route
		// lands ~the same and the channel delay adds straight on top.
		var bad = SdClickRules.Judge(tap,
			Stream("source", Pass(50), 0),
			new[] { Stream("rear-left", Pass(98), 20), Stream("rear-right", Pass(50), 20) }, 50);
		results.Check("rear that ALSO carries the Source delay (the bug this fixes) -> FAIL, named",
			!bad.Pass && bad.Streams.Single(s => s.Id == "rear-left").Verdict == "FAIL" &&
			bad.Streams.Single(s => s.Id == "rear-left").Detail.Contains("ALSO carries"), bad.Summary);

		// Source itself wrong
		var cal = SdClickRules.Judge(tap,
			Stream("source", Pass(57), 0), new[] { Stream("rear-left", Pass(30), 0) }, 50);
		results.Check("Source late by 57 ms when 50 was set (outside ±5) -> FAIL",
			!cal.Pass && cal.Streams.Single(s => s.Id == "source").Verdict == "FAIL");
		var calOk = SdClickRules.Judge(tap,
			Stream("source", Pass(50 - 4.5), 0), new[] { Stream("rear-left", Pass(30), 0) }, 50);
		results.Check("Source late by 45.5 ms (inside ±5) -> Source PASS",
			calOk.Streams.Single(s => s.Id == "source").Verdict == "PASS");

		// completeness: >= 80 % of clicks
		List<double> Pass(double ms, int drop = 0) => tap.Where((_, i) => drop == 0 || i % drop != 0).Select(t => t + ms).ToList();
		// Pass(ms, drop) shifts every tap onset by ms. A nonzero drop removes index 0 and every
		// drop-th index after it.
		var miss = SdClickRules.Judge(tap, Stream("source", Pass(50), 0),
			new[] { Stream("rear-left", Pass(30, 3), 0) }, 50);          // drops 4 -> 6 of 10
		results.Check("a rear with 6 of 10 clicks (< 80 %) -> FAIL",
			!miss.Pass && miss.Streams.Single(s => s.Id == "rear-left").Found == 6);
		var gap = SdClickRules.Judge(tap, Stream("source", Pass(50), 0),
			new[] { Stream("rear-left", Pass(30, 5), 0) }, 50);          // drops 2 -> 8 of 10 = 80 %
		results.Check("a rear with 8 of 10 clicks (= 80 %) -> PASS", gap.Pass, gap.Summary);

		// skipped outputs are listed and excluded; nothing judged / no Source -> honest FAIL
		var sk = SdClickRules.Judge(tap, Stream("source", Pass(50), 0), new[]
			{ Stream("rear-left", Pass(30), 0), Stream("rear-right", Pass(32), 0), new SdClickRules.Stream("under", "Under", null, 0, true, "not in --only") }, 50);
		results.Check("underseat skipped (--only rear-left,rear-right) -> listed SKIPPED, run still PASS",
			sk.Pass && sk.Streams.Single(s => s.Id == "under").Verdict == "SKIPPED");
		var none = SdClickRules.Judge(tap, Stream("source", Pass(50), 0), new[] { new SdClickRules.Stream("rear-left", "Rear Left", null, 0, true, "device absent") }, 50);
		results.Check("every routed output skipped -> FAIL (nothing was judged)", !none.Pass);
		// Only the first three tap onsets (500, 1500, 2500) are used as the reference here.
		var fewTap = SdClickRules.Judge(tap.Take(3).ToList(), Stream("source", Pass(50), 0), new[] { Stream("rear-left", Pass(30), 0) }, 50);
		results.Check("only 3 clicks in the tap -> FAIL with a plain reason", !fewTap.Pass && fewTap.Summary.Contains("only 3 clicks"));

		// routing cannot be negative: a rear EARLIER than its own channel delay is wrong
		var neg = SdClickRules.Judge(tap, Stream("source", Pass(50), 0),
			new[] { Stream("rear-left", Pass(-12 + 20), 20) }, 50);           // 8 ms BEFORE a 20 ms channel
		// Pass(-12 + 20) places this rear 8 ms after the tap, against a 20 ms channel delay.
		results.Check("a rear 12 ms EARLIER than its own channel delay -> FAIL (routing cannot be negative)", !neg.Pass);

		// Pairing: a gap stays a gap, the next click is not shifted onto it.
		var pairs = SdClickRules.Pair(new[] { 1000.0, 2000, 3000 }, new[] { 1030.0, 3020 }, 300);
		// 1030 pairs with 1000 (offset 30) and 3020 pairs with 3000 (offset 20). 2000 gets no
		// partner rather than taking 3020.
		results.Check("pairing: a missing click stays missing, the next one is not shifted onto it",
			pairs[0].OffsetMs == 30 && pairs[1].Other == null && pairs[2].OffsetMs == 20);

		// ---- 3. the baseline: the delay is the difference of two runs ----
		// Run A (1 ms): Source arrives in 12.0 ms, the 20 ms rears in 66.4 ms.
		// Run B (50 ms): Source in 60.9 - 48.9 ms more, of the 49 expected -
		// and the rears unmoved.
		var baseA = SdClickRules.ToBaseline(SdClickRules.Judge(tap,
			Stream("source", Pass(12), 0),
			new[] { Stream("rear-left", Pass(66.4), 20), Stream("rear-right", Pass(66.4), 20) }, 1), "source", 1);
		// Every Pass onset is shifted by exactly the same amount, so the medians equal the shifts.
		results.Check("baseline: medians taken from the 1 ms run (Source 12.0, rears 66.4)",
			baseA != null && Math.Abs(baseA.SourceMs - 12) < 0.01
			&& Math.Abs(baseA.OutputsMs["rear-left"] - 66.4) < 0.01 && baseA.OutputsMs.Count == 2);

		var withIt = SdClickRules.Judge(tap, Stream("source", Pass(60.9), 0),
			new[] { Stream("rear-left", Pass(66.2), 20), Stream("rear-right", Pass(66.1), 20) }, 50, baseA);
		// Worked numbers: 60.9 − 12.0 = 48.9 ms added, against 50 − 1 = 49 expected. The rears
		// moved by only 0.2 and 0.3 ms.
		results.Check("rig 50 ms run vs the 1 ms baseline (48.9 ms added, 49 expected; rears unmoved) -> PASS",
			withIt.Pass, withIt.Summary);

		// the SAME run is a FAIL without the baseline: on its own it reads as
		// 60.9 ms against 50 ms expected.
		var alone = SdClickRules.Judge(tap, Stream("source", Pass(60.9), 0),
			new[] { Stream("rear-left", Pass(66.2), 20) }, 50);
		results.Check("same run without a baseline still FAILS on the absolute rule (the old rig result)", !alone.Pass);

		// Source added only 42 ms of the 49 expected
		var under = SdClickRules.Judge(tap, Stream("source", Pass(54), 0),
			new[] { Stream("rear-left", Pass(66.4), 20) }, 50, baseA);
		// 54 − 12 = 42 ms added, against 49 expected.
		results.Check("Source only 42 ms later than the baseline when 49 expected -> FAIL",
			!under.Pass && under.Streams.Single(s => s.Id == "source").Verdict == "FAIL");

		// a rear that ALSO carries the Source delay moves with it
		var bug = SdClickRules.Judge(tap, Stream("source", Pass(60.9), 0),
			new[] { Stream("rear-left", Pass(115.4), 20), Stream("rear-right", Pass(66.4), 20) }, 50, baseA);
		// 115.4 − 66.4 = 49 ms, which is exactly the Source's expected added delay.
		var rl = bug.Streams.Single(s => s.Id == "rear-left");
		results.Check("a rear that moved with the Source delay vs its baseline -> FAIL, named",
			!bug.Pass && rl.Verdict == "FAIL" && rl.Detail.Contains("moved with the Source delay"), rl.Detail);

		// a rear that moved less than the Source did is still not where it
		// should be: it is 74.4 - 66.4 = 8 ms off its baseline
		var shy = SdClickRules.Judge(tap, Stream("source", Pass(60.9), 0),
			new[] { Stream("rear-left", Pass(74.4), 20) }, 50, baseA);
		results.Check("a rear 8 ms off its baseline (outside ±5, inside the routing window) -> FAIL", !shy.Pass);

		var noSrc = SdClickRules.Judge(tap, Stream("source", new List<double>(), 0),
			new[] { Stream("rear-left", Pass(66.4), 20) }, 1);
		results.Check("baseline with no Source clicks -> no baseline (run fails plainly)", SdClickRules.ToBaseline(noSrc, "source", 1) == null);

		// CSV carries the numbers
		var csv = SdClickRules.Csv(good);
		results.Check("CSV: header + one row per click per stream", csv.StartsWith("stream,name,verdict,click,tap_ms,stream_ms,offset_ms")
			&& csv.Split("\r\n", StringSplitOptions.RemoveEmptyEntries).Length == 1 + 40);

		// ---- 4. argument parsing -----------------------------------------
		var args1 = SdClickArgs.Parse(new[] { "--sd-click-acceptance", @"C:\out", "--only", "rear-left,rear-right" });
		// The default for Seconds is 10 when --seconds is not given.
		results.Check("args: default delay 50 ms, --only parsed", args1.DelayMs == 50 && args1.Only.SetEquals(new[] { "rear-left", "rear-right" }) && args1.Seconds == 10);
		var args2 = SdClickArgs.Parse(new[] { "--sd-click-acceptance", @"C:\out", "120", "--seconds", "15", "--settings", @"C:\s.json" });
		results.Check("args: delay, seconds, settings", args2.DelayMs == 120 && args2.Seconds == 15 && args2.SettingsPath == @"C:\s.json" && args2.Only == null);
		// Only ArgumentException counts as a refusal. Any other exception escapes and ends the run
		// without writing a report.
		static bool Throws(params string[] x) { try { SdClickArgs.Parse(x); return false; } catch (ArgumentException) { return true; } }
		results.Check("args: relative folder, unknown output, delay 0 or 2000 are refused",
			Throws("--sd-click-acceptance", "out") && Throws("--sd-click-acceptance", @"C:\o", "--only", "front")
			&& Throws("--sd-click-acceptance", @"C:\o", "0") && Throws("--sd-click-acceptance", @"C:\o", "1")
			&& Throws("--sd-click-acceptance", @"C:\o", "2000"));

		// The header is inserted after all checks, so its counts and verdict are final. The
		// timestamp is local time.
		results.lines.Insert(0, $"CalvaTo {AudioRouter.Version} --sd-click-acceptance-selftest  {DateTime.Now:yyyy-MM-dd HH:mm:ss}  RESULT: {(results.fail == 0 ? "PASS" : "FAIL")} ({results.pass} passed, {results.fail} failed)");
		results.lines.Insert(1, "Silent: synthetic level buffers only; no device, no tap, nothing played.");
		// The report is rewritten on every run.
		File.WriteAllLines(Path.Combine(outDir, "sd-click-acceptance-selftest.txt"), results.lines);
		return results.fail == 0 ? 0 : 1;
	}

	/// <summary>
	/// The display name is the id itself, the stream is never skipped, and the reason is empty.
	/// </summary>
	internal static SdClickRules.Stream Stream(string id, List<double> on, int ch = 0) =>
		new(id, id, on, ch, false, "");
}
