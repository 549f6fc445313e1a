using System.Globalization;
using System.Text;

namespace CalvaTo;

/// <summary>The pure half of `--sd-click-test`: onset detection and verdicts, separated from capture,
/// editing and devices so it is directly testable. <br/>
/// It subtracts NO file latency: the fixture is long-lead and supplies its own pre-transient point, so
/// onsets are observed output times. The verdict compares each stream against the tap, never
/// against a guessed file time.</summary>
internal static class SdClickRules
{
    internal sealed record Stream(string Id, string Name, IReadOnlyList<double>? Onsets, int ChannelDelayMs, bool Skipped,
        string SkipReason = "");
    internal sealed record Match(double Tap, double? Other)
    {
        /// <summary>
        /// Null whenever Other is null, so an unanswered tap yields no offset. Positive means the
        /// stream onset came after the tap.
        /// </summary>
        internal double? OffsetMs => Other - Tap;
    }
    internal sealed record StreamResult(string Id, string Name, string Verdict, int Found, int Expected,
        double? MedianOffsetMs, string Detail, IReadOnlyList<Match> Matches);
    internal sealed record Verdict(bool Pass, IReadOnlyList<StreamResult> Streams, string Summary);
    /// <summary>A `--sd-click-delays` run's calibration: the STREAM half of the delay split, measured at
    /// one reference SET delay. `SourceMs` is the plain median onset offset of the Source at
    /// `DelayMs`; `OutputsMs` is the same per routed output (absent where an output had no onsets).
    /// A later run whose Source shows the SAME offset while it is SET to a different delay is the
    /// Source's own file latency showing through — capture proven clean without ever removing a
    /// transient from the fixture.</summary>
    internal sealed record Baseline(int DelayMs, double SourceMs, IReadOnlyDictionary<string, double> OutputsMs);

    /// <summary>Assumed rather than measured: every matching click is also a transient,
    /// so two clicks may not sit closer than this. Too tight and the second beat of a throb merges into
    /// the first and vanishes; ~0.5s keeps onsets distinguishable at any realistic tempo.</summary>
    internal const double RefractoryMs = 500;
    internal const float RelativeThreshold = 0.35f;
    internal const float FloorThreshold = 0.005f;
    internal const double MinFoundRatio = 0.8;
    internal const double SourceToleranceMs = 5;
    internal const double RoutingMinMs = -5;
    internal const double RoutingMaxMs = 60;
    internal const int MinTapClicks = 5;
    internal const int BaselineDelayMs = 1;
    internal const double BaselineToleranceMs = 5;

    /// <summary>Adaptive onset threshold: a fraction of the window's own peak level, floored so silence
    /// stays silent. The relative rule keeps quiet and loud streams comparable without a per-sink
    /// fixed level.</summary>
    internal static float Threshold(ReadOnlySpan<float> level)
    {
        var peak = 0f;
        foreach (var sample in level)
            if (sample > peak) peak = sample;
        // For example, a peak of 0.2 gives 0.07, while a peak of 0.01 gives 0.0035, which is
        // floored to 0.005. An empty or all-silent window gets the floor and so produces no
        // onsets.
        return Math.Max(FloorThreshold, peak * RelativeThreshold);
    }

    /// <summary>Onsets: blocks that rise above the threshold at least `RefractoryMs` after the
    /// previous onset (double-triggers on one click). `timeMs` maps a level index to its time.</summary>
    internal static List<double> Onsets(ReadOnlySpan<float> level, Func<int, double> timeMs,
        float threshold, double refractoryMs = RefractoryMs)
    {
        var onsets = new List<double>();
        var last = double.NegativeInfinity;
        for (var k = 0; k < level.Length; k++)
        {
            if (level[k] <= threshold) continue;
            var t = timeMs(k);
            // The gap is measured from the last accepted onset, not the last crossing. A level
            // that stays above threshold therefore yields a fresh onset every RefractoryMs. The
            // first crossing always passes because last starts at negative infinity.
            if (t - last < refractoryMs) continue;
            onsets.Add(t);
            last = t;
        }
        return onsets;
    }

    /// <summary>Derives the baseline from a zero-change `--sd-click-delays` run, or returns null when
    /// its Source detected nothing (a calibration nobody can compare against is no calibration).</summary>
    internal static Baseline? ToBaseline(Verdict v, string sourceId, int delayMs)
    {
        var sourceMs = v.Streams.FirstOrDefault(s => s.Id == sourceId)?.MedianOffsetMs;
        if (sourceMs is not { } s) return null;
        // The tap's own reference row and outputs with no median are left out, so later runs
        // will not compare them against a baseline.
        var outputs = v.Streams.Where(s => s.Id != "tap" && s.Id != sourceId && s.MedianOffsetMs is not null)
            .ToDictionary(s => s.Id, s => s.MedianOffsetMs!.Value);
        return new Baseline(delayMs, s, outputs);
    }

    /// <summary>Pairs each tap onset with the first other-onset from 20 ms before it up to `windowMs`
    /// after it (an unanswered tap is kept, not guessed), never reusing an other-onset. Both sequences
    /// must be sorted.</summary>
    internal static List<Match> Pair(IReadOnlyList<double> tap, IReadOnlyList<double> other, double windowMs)
    {
        var matches = new List<Match>();
        var j = 0;
        foreach (var t in tap)
        {
            while (j < other.Count && other[j] < t - 20) j++;
            // The upper bound is exclusive. For a tap at 1000 ms, an onset at 990 pairs at −10 ms,
            // while one at exactly 1000 + windowMs does not pair.
            if (j < other.Count && other[j] < t + windowMs)
            {
                matches.Add(new Match(t, other[j]));
                j++;
            }
            else matches.Add(new Match(t, null));
        }
        return matches;
    }

    internal static double? Median(IEnumerable<double> xs)
    {
        var s = xs.OrderBy(x => x).ToArray();
        if (s.Length == 0) return null;
        // An even count averages the middle two, so {1, 2, 3, 10} gives 2.5. An empty input gives
        // null.
        return s.Length % 2 == 1 ? s[s.Length / 2] : (s[s.Length / 2 - 1] + s[s.Length / 2]) / 2;
    }

    /// <summary>The verdict. Clicks are transients, so the tap (before the delay) is the truth
    /// and every output is judged against it and against its own chain delay.
    ///
    /// • Source = tap + setDelayMs ± 5 (setting actually effective — a stale-state driver can show 0);
    /// • each route = tap + channel delay + routing, routing only −5–60ms, and a route that also seems to
    ///   carry the Source delay is called out.</summary>
    internal static Verdict Judge(IReadOnlyList<double> tap, Stream source, IReadOnlyList<Stream> outputs,
        int setDelayMs, Baseline? baseline = null)
    {
        var streams = new List<StreamResult>();
        var ok = true;

        var n = tap.Count;
        // Too few taps returns at once with only the tap row, which has no matches. The CSV then
        // holds only the header.
        if (n < MinTapClicks)
        {
            streams.Add(new StreamResult("tap", "Tap (before the delay)", "FAIL", n, MinTapClicks, null,
                $"only {n} clicks in the tap (need {MinTapClicks}); is the Click playing on the Source and the patch tapping?", Array.Empty<Match>()));
            return new Verdict(false, streams, $"FAIL: only {n} clicks found in the tap");
        }

        // The tap is paired with itself, so its CSV rows show a 0.0 offset.
        streams.Add(new StreamResult("tap", "Tap (before the delay)", "REF", n, n, 0,
            "reference", tap.Select(t => new Match(t, t)).ToArray()));

        var s = Result(source, true);
        streams.Add(s);
        // The Source must PASS, so a skipped Source fails the run. Outputs fail it only on FAIL,
        // and a skipped output is covered by the check below.
        ok &= s.Verdict == "PASS";

        foreach (var o in outputs)
        {
            var r = Result(o, false);
            streams.Add(r);
            if (r.Verdict == "FAIL") ok = false;
        }

        // Every judged output must have been heard: a sink that never fires is otherwise in `Streams`
        // but absent from every verdict. All-skipped is FAIL, not a vacuous PASS.
        if (!streams.Any(r => r.Id != "tap" && r.Id != source.Id
            && r.Verdict is "PASS" or "FAIL"))
            ok = false;

        var verdict = !ok
            ? "FAIL: " + string.Join("; ",
                streams.Where(r => r.Verdict == "FAIL").Select(r => $"{r.Name}: {r.Detail}").DefaultIfEmpty("no routed output was judged"))
            : baseline is not null
                ? $"PASS: Source {Fmt(s.MedianOffsetMs is { } m ? m - baseline.SourceMs : null)} ms later than at {baseline.DelayMs} ms (set {setDelayMs}); every routed output unmoved and on time"
                : $"PASS: Source late by {Fmt(s.MedianOffsetMs)} ms (set {setDelayMs}); every routed output on time";

        return new Verdict(ok, streams, verdict);

        StreamResult Result(Stream stream, bool isSource)
        {
            if (stream.Skipped || stream.Onsets is null)
                return new StreamResult(stream.Id, stream.Name, "SKIPPED", 0, n, null, stream.SkipReason, Array.Empty<Match>());

            // The window is the expected delay plus 300 ms of slack. A Source set to 200 ms
            // accepts onsets up to 500 ms after the tap.
            var window = (isSource ? setDelayMs : stream.ChannelDelayMs) + 300;
            var pairs = Pair(tap, stream.Onsets, window);
            var found = pairs.Count(p => p.Other is not null);
            var median = Median(pairs.Where(p => p.Other is not null).Select(x => x.OffsetMs!.Value));
            // For example, 7 taps need ceil(5.6) = 6 answered clicks.
            var reliable = found >= Math.Ceiling(MinFoundRatio * n);

            bool onTime;
            string detail;
            if (isSource)
            {
                if (baseline is null)
                {
                    // With a set delay of 100, a median of 103 passes and a median of 106 fails.
                    onTime = reliable && median is { } m && Math.Abs(m - setDelayMs) <= SourceToleranceMs;
                    detail = $"{found}/{n} clicks; Source late by {Fmt(median)} ms, set {setDelayMs} ms (±{SourceToleranceMs})";
                }
                else
                {
                    // Actual set value, not an assumed one: the expected change is measured from the
                    // delay the baseline was really taken at, so a run that is exactly on time passes.
                    var added = median - baseline.SourceMs;
                    // For example, a baseline at 1 ms with the Source at 12 ms, set now to 101,
                    // expects 100 added. A median of 113 adds 101 and passes.
                    var expected = setDelayMs - baseline.DelayMs;
                    onTime = reliable && added is { } m && Math.Abs(m - expected) <= SourceToleranceMs;
                    detail = $"{found}/{n} clicks; Source {Fmt(median)} ms after the tap vs {Fmt(baseline.SourceMs)} ms at {baseline.DelayMs} ms = {Fmt(added)} ms added, expected {expected} ms (±{SourceToleranceMs})";
                }
            }
            else
            {
                // This is the routing share of the offset. A median of 45 with a channel delay of
                // 20 leaves 25, which is inside −5..60.
                var moved = median - stream.ChannelDelayMs;
                // Allowed slightly below zero rather than clamped at it: a link-side onset can land
                // marginally before the chain's delay says.
                onTime = reliable && moved is { } m && m >= RoutingMinMs && m <= RoutingMaxMs;
                detail = $"{found}/{n} clicks; {Fmt(median)} ms after the tap = channel delay {stream.ChannelDelayMs} + routing {Fmt(moved)} ms (allowed {RoutingMinMs}..{RoutingMaxMs})";
                // This note only adds detail: such a stream already fails because its routing
                // exceeds RoutingMaxMs. With a set delay of 200, a routing of 190 triggers it.
                if (moved is { } m2 && m2 > RoutingMaxMs && Math.Abs(m2 - setDelayMs) <= RoutingMaxMs)
                    detail += $"; looks like it ALSO carries the {setDelayMs} ms Source delay";
                // Outputs missing from the baseline skip this unmoved check and are judged on
                // routing alone.
                if (baseline is not null && baseline.OutputsMs.TryGetValue(stream.Id, out var baseMs))
                {
                    var added = median - baseMs;
                    onTime &= added is { } a && Math.Abs(a) <= SourceToleranceMs;
                    detail += $"; vs {Fmt(baseMs)} ms at {baseline.DelayMs} ms: moved {Fmt(added)} ms (allowed ±{SourceToleranceMs})";
                    // The hint fires when the output moved beyond tolerance by roughly the
                    // Source's change, within 10 ms of it.
                    if (!(Math.Abs(added ?? 0) <= SourceToleranceMs)
                        && added is { } ma && Math.Abs(ma - (setDelayMs - baseline.DelayMs)) <= 2 * SourceToleranceMs)
                        detail += "; it moved with the Source delay";
                }
            }
            if (!reliable) detail += $"; fewer than {MinFoundRatio:P0} of the clicks";

            return new StreamResult(stream.Id, stream.Name, onTime ? "PASS" : "FAIL", found, n, median, detail, pairs);
        }
    }

    internal static string Fmt(double? v)
    {
        // The invariant culture keeps "." as the decimal mark, so comma-decimal locales cannot
        // split CSV fields.
        return v is { } x ? x.ToString("0.0", CultureInfo.InvariantCulture) : "-";
    }

    internal static string Csv(Verdict v)
    {
        var sb = new StringBuilder("stream,name,verdict,click,tap_ms,stream_ms,offset_ms\r\n");
        foreach (var r in v.Streams)
            for (var k = 0; k < r.Matches.Count; k++)
                sb.Append($"{r.Id},{r.Name.Replace(',', ' ')},{r.Verdict},{k + 1},{Fmt(r.Matches[k].Tap)},{Fmt(r.Matches[k].Other)},{Fmt(r.Matches[k].OffsetMs)}\r\n");
        return sb.ToString();
    }
}
