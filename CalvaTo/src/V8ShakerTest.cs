using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace CalvaTo;

/// <summary>
/// V8.1-01 — the shaker output's level is raised and limited inside the router
/// rather than through the Windows Sound panel, and no Windows endpoint volume is
/// touched for it. Legacy 0.7.5 behaviour (plain copy) is reachable for comparison
/// with <c>--v75-shaker</c>.
/// V8.3 (Part 12) — the boost drops to x3 (was x5, judged too loud), the ceiling
/// is 0.5 (-6 dBFS) and the mid-range becomes a soft tanh-style knee from 0.3:
/// rising, continuous (no step), never above the ceiling, and where it bites the
/// waveform is rounded rather than flattened.
/// Proofs, through the router's real data path with a substituted capture, outputs
/// and clock:
///  1. The fade-in: in one session the first 50 ms after routing starts are < 5 %
///     of full, about half-way at 1 s and full again within the next second; a
///     stop-and-restart fades in again.
///  2. Boost and ceiling — at a LOW tone (0.05) the shaker plays (L+R)/2 x3 = 0.15;
///     at a full-scale 1.0 input it never exceeds 0.5, while the limiter holds its
///     peaks at the ceiling (0.45..0.5), not silenced.
///  3. It is a shaker by what the screen shows (Codex round 2 follow-up): the Bass
///     Shaker (page Channel 04 — the additional-1 row) at its default place or set
///     to Lower is boosted; every other output keeps its own level — the under row
///     (page Channel 03) included, except as Muted Source, where the under row at
///     its default is the shaker.
///  4. --v75-shaker: no boost, no limiter, bytes identical to the legacy output.
///  5. Rear Stereo Pair keeps each channel on its own side ((L+R)/2 would collapse
///     both to the same mono mix); beside it the shaker plays (L+R)/2 x3.
///  6. Nothing is ever written to any Windows endpoint volume (counter + a
///     reflection scan of every router method body); no real device is opened.
/// </summary>
internal static class V8ShakerTest
{
    /// <summary>
    /// Sample rate shared by the stages, the fed tone and the frame-to-seconds conversion in
    /// Played.
    /// </summary>
    private const int Fs = 48000;

    internal static int Run(string outDir)
    {
        const float BoostFactor = 3f, Ceiling = 0.5f;
        var lines = new List<string>();
        int pass = 0, fail = 0;
        // Builds a setting with only what the rule reads: its Id, saved mix and screen Location.
        static PhysicalOutputSetting S(string db, DefaultMixRoute mix, SpeakerLocation loc) =>
            new() { Id = db, DefaultMix = mix, Location = loc };

        Directory.CreateDirectory(outDir);

        // --- the limiter: rising, continuous, pinned at the ceiling ---
        // V8.3: a soft tanh-style knee below the ceiling — asserted as smooth
        // behaviour, not point solutions.
        check("boost is x3 (was x5)", BoostFactor == 3f);
        check("ceiling is 0.5 (-6 dBFS), well below full scale", Ceiling == 0.5f);
        check("knee: below 0.3 the signal is untouched (0.1 -> 0.1, 0.3 -> 0.3)",
            ShakerStage.Curve(0.1f) == 0.1f && ShakerStage.Curve(0.3f) == 0.3f);
        bool monotonic = true, bounded = true;
        float prev = 0f;
        // 20001 steps of 0.001. Float accumulation drifts x slightly, which does not matter for a
        // monotonic and bounded check.
        for (float x = 0; x <= 20f; x += 0.001f)
        {
            float v = ShakerStage.Curve(x);
            if (v < prev) monotonic = false;
            if (v > Ceiling) bounded = false;
            prev = v;
        }
        check("knee curve rises smoothly and never passes the ceiling (0..20 in steps of 0.001)",
            monotonic && bounded, $"Curve(20) = {ShakerStage.Curve(20f):0.000000}");
        // no corner where the knee meets the rising region: the slope across the
        // knee is 1 on both sides (the soft knee's whole point — no step, no
        // kink), sampled tightly across it.
        float leftSlope = (ShakerStage.Curve(0.3f) - ShakerStage.Curve(0.299f)) / 0.001f;
        float rightSlope = (ShakerStage.Curve(0.301f) - ShakerStage.Curve(0.3f)) / 0.001f;
        check("soft knee: no corner at the knee (slope 1 on both sides)",
            Near(leftSlope, 1f, 0.02f) && Near(rightSlope, 1f, 0.02f),
            $"{leftSlope:0.000} / {rightSlope:0.000}");
        {
            // a fresh stage starts at 0 and reaches 1 after the fade.
            // Three seconds of a varying tone for it.
            var f = new ShakerStage(Fs);
            check("fade-in starts at 0", f.FadeGain == 0f);
            const int n = Fs * 3;
            float gainAt1 = 0f, gainFull = 0f;
            for (int i = 0; i < n; i++)
            {
                // The gain is read before sample i is processed, so these are the values after
                // exactly 1 s and 2 s of input.
                if (i == Fs) gainAt1 = f.FadeGain;
                if (i == 2 * Fs) gainFull = f.FadeGain;
                float s = 0.05f * MathF.Sin(2f * MathF.PI * 50f * i / Fs);
                f.Process(s, s);
            }
            check("fade-in is half-way at 1 s and full at 2 s",
                Near(gainAt1, 0.5f, 0.01f) && gainFull == 1f, $"{gainAt1:0.000}, {gainFull:0.000}");
        }
        {
            // a large steady input (mid-range): the limiter holds the signal at the
            // ceiling, never above, and the shaper bends its wave rather than
            // clipping it. (A hard clipper would produce a square wave here —
            // crest factor 1.0.)
            const int n = Fs * 4;
            var limiter = new ShakerStage(Fs);
            float maxOut = 0, peak = 0;
            double sumSq = 0;
            int count = 0;
            for (int i = 0; i < n; i++)
            {
                float x = MathF.Sin(2f * MathF.PI * 50f * i / Fs);
                float o = limiter.Process(x, x).Left;
                maxOut = MathF.Max(maxOut, MathF.Abs(o));
                // Only the last second is measured, after the 2 s fade has finished. A sine's
                // crest factor there is sqrt(2), about 1.414.
                if (i >= 3 * Fs)
                {
                    sumSq += o * o;
                    count++;
                    peak = MathF.Max(peak, MathF.Abs(o));
                }
            }
            float crest = peak / (float)Math.Sqrt(sumSq / count);
            check("full-scale 50 Hz input: output never above 0.5", maxOut <= Ceiling,
                $"max {maxOut:0.000000}");
            check("full-scale input keeps its wave shape, not a square wave (crest factor near a sine's 1.41; a square is 1.0)",
                crest > 1.3f, $"crest {crest:0.000}, peak {peak:0.000}");

            // the worst case: a full-scale 50 Hz square wave, never above 0.5.
            var square = new ShakerStage(Fs);
            float squareMax = 0;
            for (int i = 0; i < n; i++)
            {
                // Fs / 100 = 480 samples per half period, so one period is 960 samples, giving 50
                // Hz at 48 kHz.
                float s = (i / (Fs / 100)) % 2 == 0 ? 1f : -1f;
                squareMax = MathF.Max(squareMax, MathF.Abs(square.Process(s, s).Left));
            }
            check("full-scale square input (worst case): output never above 0.5", squareMax <= Ceiling,
                $"max {squareMax:0.000000}");
        }

        // --- classification by what the screen shows (Codex round 2 follow-up) ---
        // 8.6.1: the under row set to Lower is a plain under-seat speaker like any
        // other, NOT the shaker.
        check("shaker: page Channel 04 'Bass Shaker' (fifth output) at its default Location",
            IsShaker(S("additional-1", DefaultMixRoute.Mono, SpeakerLocation.Original), false));
        check("shaker: the Bass Shaker row set to Lower; the under and rear rows set to Lower are NOT shakers (8.6.1)",
            IsShaker(S("additional-1", DefaultMixRoute.Mono, SpeakerLocation.Lower), false)
            && !IsShaker(S("under", DefaultMixRoute.Mono, SpeakerLocation.Lower), false)
            && !IsShaker(S("rear-left", DefaultMixRoute.Mono, SpeakerLocation.Lower), false));
        check("not shaker: page Channel 03 (under row) at its default Location: a plain under-seat speaker (as V7.5)",
            !IsShaker(S("under", DefaultMixRoute.Mono, SpeakerLocation.Original), false));
        check("not shaker: page Channel 04 moved to Centre (mono, not Lower) or Front Right",
            !IsShaker(S("additional-1", DefaultMixRoute.Mono, SpeakerLocation.Centre), false)
            && !IsShaker(S("additional-1", DefaultMixRoute.Right, SpeakerLocation.FrontRight), false));
        check("not shaker: under row moved to Rear Left or Centre",
            !IsShaker(S("under", DefaultMixRoute.Left, SpeakerLocation.RearLeft), false)
            && !IsShaker(S("under", DefaultMixRoute.Mono, SpeakerLocation.Centre), false));
        check("not shaker: rear left", !IsShaker(S("rear-left", DefaultMixRoute.Left, SpeakerLocation.Original), false));
        check("not shaker: front stereo",
            !IsShaker(S("front-stereo", DefaultMixRoute.Stereo, SpeakerLocation.Original), false));
        // Only with muted set does the under row at its default count as the shaker; the same row
        // without it is checked as not one above.
        check("Muted Source: the under row at its default is the shaker (the Bass shaker knob drives it, V8-02)",
            IsShaker(S("under", DefaultMixRoute.Mono, SpeakerLocation.Original), true));
        check("Muted Source: the fifth output as Front Right is not a shaker",
            !IsShaker(S("additional-1", DefaultMixRoute.Right, SpeakerLocation.FrontRight), true));
        // the mix no longer decides it: the fifth output at its default, whatever it
        // is saved as, is the shaker — so no mix setting makes it Stereo.
        check("shaker by what the screen shows, not the saved mix: the fifth output at its default with a Stereo mix (Codex round 2)",
            IsShaker(S("additional-1", DefaultMixRoute.Stereo, SpeakerLocation.Original), false)
            && IsShaker(S("additional-1", DefaultMixRoute.Stereo, SpeakerLocation.Original), true));
        {
            // The flag is static; the saved value is put back right after the check.
            bool saved = AudioRouter.LegacyShaker;
            AudioRouter.LegacyShaker = true;
            check("--v75-shaker: still a shaker (protections), but no treatment (no stage, mix or level change)",
                IsShaker(S("additional-1", DefaultMixRoute.Mono, SpeakerLocation.Original), false)
                && !ShakerRule.Treated(S("additional-1", DefaultMixRoute.Mono, SpeakerLocation.Original), false));
            AudioRouter.LegacyShaker = saved;
        }
        check("the router asks the same rule, in each mode",
            new AudioRouter().IsShaker(S("additional-1", DefaultMixRoute.Mono, SpeakerLocation.Original))
            && !new AudioRouter().IsShaker(S("under", DefaultMixRoute.Mono, SpeakerLocation.Original))
            && new AudioRouter { MutedSource = true }.IsShaker(
                S("under", DefaultMixRoute.Mono, SpeakerLocation.Original)));

        // --- never an endpoint volume / mute ---
        var scan = EndpointVolumeCalls();
        // The detail lists each offending method and setter so a failure names where it is.
        check("router code never sets any Windows volume or mute", scan.Writes.Count == 0,
            scan.Writes.Count == 0 ? "none" : string.Join(", ", scan.Writes));
        // the master-output follow reads the CAPTURE source's volume (never any
        // output's) to line the echo up with the level heard; it never writes one.
        check("router code reads a Windows volume only to follow the capture source (FollowSourceVolume), never an output's",
            scan.Reads.All(r => r.Contains("FollowSourceVolume")), string.Join(", ", scan.Reads));

        // --- stand-in devices: the shaker boost and its fade-in, through the real path ---
        var enumerator = new MMDeviceEnumerator();
        try
        {
            var devices = enumerator.EnumerateAudioEndPoints(DataFlow.All,
                    DeviceState.Active | DeviceState.Disabled | DeviceState.Unplugged)
                .GroupBy(d => d.ID).Select(g => g.First()).ToList();
            // 2 means skipped, distinct from 1 for failures. Results gathered so far are still
            // written.
            if (devices.Count < 6)
            {
                // Inserted at 0 so the summary line heads the file.
                lines.Insert(0, $"SKIP: needs 6 distinct endpoints, found {devices.Count}");
                File.WriteAllLines(Path.Combine(outDir, "shaker-test.txt"), lines);
                return 2;
            }
            var rows = new[]
            {
                new Row("rear-left", DefaultMixRoute.Left, SpeakerLocation.Original),
                new Row("rear-right", DefaultMixRoute.Right, SpeakerLocation.Original),
                new Row("additional-1", DefaultMixRoute.Mono, SpeakerLocation.Original),
                new Row("under", DefaultMixRoute.Mono, SpeakerLocation.Original),
            };
            // Counters are static and only grow, so each later check compares against these
            // starting values.
            int deviceOpens = AudioRouter.RealDeviceOpens;
            int volumeAccesses = AudioRouter.EndpointVolumeAccesses;
            bool savedLegacy = AudioRouter.LegacyShaker;
            try
            {
                // --- boost on (default): tone 0.05 -> the shaker is x3 = 0.15; the
                // other outputs keep their own peaks ---
                AudioRouter.LegacyShaker = false;
                var on = Simulate(devices, rows, 0.05f).ToDictionary(x => x.Id);
                // (0.05 + 0.05) / 2 = 0.05 mono, x3 = 0.15. That is below the 0.3 knee, so the
                // curve leaves it unchanged.
                check("x3 at low level: tone 0.05 -> shaker peak 0.15 (below the knee, untouched by the limiter)",
                    Near(on["additional-1"].PeakL, 0.15f) && Near(on["additional-1"].PeakR, 0.15f),
                    $"{on["additional-1"].PeakL:0.0000}");
                check("rear left unchanged (peak 0.05)", Near(on["rear-left"].PeakL, 0.05f),
                    $"{on["rear-left"].PeakL:0.0000}");
                check("rear right unchanged (peak 0.05)", Near(on["rear-right"].PeakL, 0.05f),
                    $"{on["rear-right"].PeakL:0.0000}");
                check("under-seat row (page Channel 03, mono, not the shaker) unchanged, no fade (peak 0.05, full from the first 50 ms)",
                    Near(on["under"].PeakL, 0.05f) && Near(on["under"].Peak(0.01, 0.06), 0.05f),
                    $"{on["under"].PeakL:0.0000}");

                // --- the fade-in at every routing start ---
                float full = on["additional-1"].PeakL;                         // 2.3–3.0 s, full
                float early = on["additional-1"].Peak(0.0, 0.05);              // first 50 ms
                float mid = on["additional-1"].Peak(0.95, 1.05);               // ~1 s
                float late = on["additional-1"].Peak(2.05, 2.25);              // past the 2 s
                check("fade-in at routing start: first 50 ms near silence (< 5 % of full)",
                    early < 0.05f * full, $"{early:0.00000} of {full:0.0000}");
                check("fade-in: about half-way at 1 s (25..75 % of full)", mid > 0.25f * full && mid < 0.75f * full,
                    $"{mid / full:0.000}");
                check("fade-in: full within ~2 s (2.05..2.25 s at full)", Near(late, full), $"{late:0.0000}");
                // and again on every fresh start
                var restarted = Simulate(devices, rows, 0.05f, restart: true).ToDictionary(x => x.Id);
                // Both parts read the second session: the fade is at its start, and PeakL is at
                // its end.
                check("after a restart of routing the shaker fades in again (first 50 ms < 5 %), then reaches 0.15",
                    restarted["additional-1"].Peak(0.0, 0.05) < 0.05f * full
                    && Near(restarted["additional-1"].PeakL, 0.15f),
                    $"{restarted["additional-1"].Peak(0.0, 0.05):0.00000}, then {restarted["additional-1"].PeakL:0.0000}");

                // --- full-scale input: the limiter holds the signal under the ceiling ---
                var hot = Simulate(devices, rows, 1.0f).ToDictionary(x => x.Id);
                check("full-scale input (tone 1.0): shaker never above 0.5 at any sample, either side",
                    hot["additional-1"].MaxAbs <= Ceiling, $"max {hot["additional-1"].MaxAbs:0.000000}");
                check("full-scale input: the limiter holds its peaks at the ceiling (0.45..0.5), not silenced",
                    hot["additional-1"].PeakL > 0.45f, $"{hot["additional-1"].PeakL:0.0000}");
                // and a boost the per-output level can still undo: at 20 % the x3 is 0.03
                var quiet = Simulate(devices, rows.Select(r => r.Id == "additional-1"
                    ? r with { Gain = 20 } : r).ToArray(), 0.05f).ToDictionary(x => x.Id);
                // 0.15 x 20 % = 0.03. Being below the knee, the result is the same whether the
                // level is applied before or after the limiter.
                check("the shaker's own level applies after the boost (x3 at 20 % -> peak 0.03)",
                    Near(quiet["additional-1"].PeakL, 0.03f), $"{quiet["additional-1"].PeakL:0.0000}");

                // The round 2 fix (8.6.1): the under row set to Lower is a plain
                // under-seat speaker like any other — no boost, the (fixed) under row's
                // own behaviour.
                var shakerLow = rows.Select(r => r.Id == "under"
                    ? r with { Location = SpeakerLocation.Lower } : r).ToArray();
                var lowContext = Simulate(devices, shakerLow, 0.05f).ToDictionary(x => x.Id);
                check("8.6.1: the under row set to Lower (explicitly) is a plain under-seat speaker: no boost (peak 0.05, as at its default)",
                    Near(lowContext["under"].PeakL, 0.05f), $"{lowContext["under"].PeakL:0.0000}");

                // --- Rear Stereo Pair beside the shaker ---
                var pair = new[]
                {
                    new Row("rear-left", DefaultMixRoute.Stereo, SpeakerLocation.RearStereoPair),
                    new Row("additional-1", DefaultMixRoute.Mono, SpeakerLocation.Original),
                };
                // The shaker gets (0.1 + 0.04) / 2 = 0.07, and x3 = 0.21.
                var paired = Simulate(devices, pair, 0.1f, 0.04f).ToDictionary(x => x.Id);
                check("Rear Stereo Pair keeps L on its left (peak 0.1) and R on its right (peak 0.04), unboosted and not faded",
                    Near(paired["rear-left"].PeakL, 0.1f) && Near(paired["rear-left"].PeakR, 0.04f)
                    && Near(paired["rear-left"].Peak(0.01, 0.06), 0.1f),
                    $"L {paired["rear-left"].PeakL:0.0000}, R {paired["rear-left"].PeakR:0.0000}");
                check("beside it the shaker plays (L+R)/2 x3 = 0.21", Near(paired["additional-1"].PeakL, 0.21f),
                    $"{paired["additional-1"].PeakL:0.0000}");
                check("no endpoint volume was read or written during any boosted run (counter)",
                    AudioRouter.EndpointVolumeAccesses == volumeAccesses,
                    $"{AudioRouter.EndpointVolumeAccesses - volumeAccesses}");

                // --- --v75-shaker: no boost, no fade, bytes identical to the legacy path ---
                AudioRouter.LegacyShaker = true;
                var legacy = Simulate(devices, rows, 0.05f).ToDictionary(x => x.Id);
                check("fallback --v75-shaker: no boost (peak 0.05)", Near(legacy["additional-1"].PeakL, 0.05f),
                    $"{legacy["additional-1"].PeakL:0.0000}");
                // The under row is mono at its default and is not the shaker, so its bytes are the
                // unboosted mono reference.
                check("fallback --v75-shaker: shaker bytes identical to an unboosted mono output (no boost, no fade, no limiter)",
                    legacy["additional-1"].Bytes.AsSpan().SequenceEqual(legacy["under"].Bytes));
                var legacyHot = Simulate(devices, rows, 1.0f).ToDictionary(x => x.Id);
                check("fallback --v75-shaker: full-scale input also identical to the unboosted mono output (no limiter)",
                    legacyHot["additional-1"].Bytes.AsSpan().SequenceEqual(legacyHot["under"].Bytes)
                    && Near(legacyHot["additional-1"].PeakL, 1f));
                check("fallback --v75-shaker: no endpoint volume read or written",
                    AudioRouter.EndpointVolumeAccesses == volumeAccesses);
                // ...and with the boost on, those bytes differ (no false positive)
                check("negative control: with the boost on, those bytes differ",
                    !on["additional-1"].Bytes.AsSpan().SequenceEqual(on["under"].Bytes));
            }
            finally
            {
                // The factories and clock are static. Clearing them stops later router use in the
                // process from reaching this simulation.
                AudioRouter.CaptureFactory = null;
                AudioRouter.OutputFactory = null;
                AudioRouter.ClockForTest = null;
                AudioRouter.LegacyShaker = savedLegacy;
            }
            // Checked after the finally, so it covers every simulated run including the legacy
            // ones.
            check("no real Windows audio device was opened", AudioRouter.RealDeviceOpens == deviceOpens,
                $"{AudioRouter.RealDeviceOpens - deviceOpens}");
            lines.Insert(0, $"V8.1-01 shaker test (silent): {pass} passed, {fail} failed");
            File.WriteAllLines(Path.Combine(outDir, "shaker-test.txt"), lines);
            // 0 means all passed, 1 means any failure. The skip path returns 2.
            return fail == 0 ? 0 : 1;
        }
        finally
        {
            enumerator.Dispose();
        }

        void check(string name, bool ok, string detail = "")
        {
            // The format is PASS or FAIL, the name, then the detail in brackets only when one is
            // given.
            lines.Add((ok ? "PASS " : "FAIL ") + name + (detail.Length > 0 ? " (" + detail + ")" : ""));
            if (ok) pass++; else fail++;
        }
    }

    /// <summary>
    /// Every place in the router code that could reach a Windows endpoint volume or
    /// mute. Pure CIL-stream scan: resolve every method reference in the router and
    /// its nested types by token, so a ".set_Volume" call is caught; tokens that do
    /// not resolve to a method are skipped.
    /// Reads are collected too, but only allowed where the master-output follow reads
    /// the CAPTURE source's volume: router code reads no OUTPUT's own volume state.
    /// </summary>
    private static (List<string> Writes, List<string> Reads) EndpointVolumeCalls()
    {
        var writes = new List<string>();
        var reads = new List<string>();
        var types = new List<Type> { typeof(AudioRouter) };
        // The list grows while it is walked, so nested types of nested types are reached too,
        // breadth first.
        for (int i = 0; i < types.Count; i++) types.AddRange(types[i].GetNestedTypes(
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic));
        foreach (var type in types)
        {
            foreach (System.Reflection.MethodBase method in type.GetMethods(
                         System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic |
                         System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static |
                         System.Reflection.BindingFlags.DeclaredOnly).Cast<System.Reflection.MethodBase>()
                         .Concat(type.GetConstructors(System.Reflection.BindingFlags.Public |
                             System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance |
                             System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.DeclaredOnly)))
            {
                // Abstract and extern methods have no body and yield null here.
                var il = method.GetMethodBody()?.GetILAsByteArray();
                if (il is null) continue;
                // The 4-byte metadata token after the opcode must fit inside the body, hence pos +
                // 4 < il.Length.
                for (int pos = 0; pos + 4 < il.Length; pos++)
                {
                    // Operand bytes are not skipped, so any byte equal to the call or callvirt
                    // opcode is tried, even one inside another operand. A token that does not
                    // resolve throws and is skipped by the catch; the test relies on a stray hit
                    // never resolving to one of the two members checked below.
                    if (il[pos] != 0x28 && il[pos] != 0x6F) continue; // call / callvirt
                    System.Reflection.MethodBase? target;
                    try { target = method.Module.ResolveMethod(BitConverter.ToInt32(il, pos + 1)); }
                    catch { continue; }
                    if (target is null) continue;
                    string label = type.Name + "." + method.Name;
                    // Any path to an endpoint volume must go through this getter, so every caller
                    // counts as a read. Which volume it is, capture or output, is judged only by
                    // the calling method's name.
                    if (target.DeclaringType == typeof(MMDevice) && target.Name == "get_AudioEndpointVolume")
                        reads.Add(label);
                    // Every setter on AudioEndpointVolume counts as a write, whatever property it
                    // sets.
                    if (target.DeclaringType == typeof(AudioEndpointVolume) && target.Name.StartsWith("set_"))
                        writes.Add(label + " -> " + target.Name);
                }
            }
        }
        // One method may make the same call many times; each method is reported once.
        return (writes.Distinct().ToList(), reads.Distinct().ToList());
    }

    // --- stand-ins ---

    /// <summary>Drives tone of `amp` amplitude (0..1) across all outputs; with
    /// `ampRight` set the channels differ (L-only / R-only checks). `restart`
    /// stops and restarts routing once after the first session to prove the
    /// fade-in resets.</summary>
    private static List<Played> Simulate(List<MMDevice> devices, Row[] rows, float amp,
        float? ampRight = null, bool restart = false)
    {
        long simMs = 0;
        StandInCapture? capture = null;
        var outs = new List<StandInOutput>();
        // The router's clock is this local. It advances only in feed, one tick per simulated
        // millisecond, so timing depends on the fed data and not on wall time.
        AudioRouter.ClockForTest = () => simMs;
        // capture is assigned only when the router asks for a capture. feed's capture! depends on
        // Start having done that.
        AudioRouter.CaptureFactory = (_, _) => capture = new StandInCapture();
        // Outputs are recorded in creation order. The result below pairs outs[i] with rows[i], so
        // this relies on the router creating outputs in the order of the targets.
        AudioRouter.OutputFactory = (_, _) => { var o = new StandInOutput(); outs.Add(o); return o; };
        using var router = new AudioRouter();
        router.SetLevels(100, 100, 0, 100);
        // devices[0] is kept for the capture source, so row i plays on devices[i + 1].
        var targets = rows.Select((r, i) => new PhysicalOutputTarget(new PhysicalOutputSetting
        {
            Id = r.Id, Name = r.Id, EndpointId = devices[i + 1].ID, DefaultMix = r.Mix,
            Location = r.Location, GainPercent = r.Gain,
        }, devices[i + 1])).ToList();
        double phase = 0;
        void feed(int seconds)
        {
            const double omega = 2 * Math.PI * 440.0 / Fs;
            for (int ms = 0; ms < seconds * 1000; ms++)
            {
                if (ms % 10 == 0) // a 10 ms tone block
                {
                    // 480 frames x 4 bytes x 2 channels = 3840 bytes, which is 10 ms at 48 kHz, so
                    // each block matches the 10 ms tick.
                    var buf = new byte[480 * 4 * 2];
                    for (int i = 0; i < 480; i++)
                    {
                        float s = MathF.Sin((float)phase);
                        phase += omega;
                        // Keeping phase within one turn stops float precision loss in MathF.Sin
                        // over long runs.
                        if (phase > 2 * Math.PI) phase -= 2 * Math.PI;
                        BitConverter.TryWriteBytes(buf.AsSpan(i * 8, 4), amp * s);
                        BitConverter.TryWriteBytes(buf.AsSpan(i * 8 + 4, 4), (ampRight ?? amp) * s);
                    }
                    capture!.Deliver(buf);
                    // Each output pulls exactly one block per block delivered, so every output
                    // holds 3 s x 48000 = 144000 frames per session, and frame f is at time f /
                    // Fs.
                    foreach (var o in outs) o.Pull(480);
                }
                simMs++;
            }
        }
        router.Start(devices[0], targets, 10, null, false);
        feed(3);
        if (restart)
        {
            router.Stop();
            // Dropping the first session's outputs makes outs[i] the restarted ones. Their frame 0
            // is the second start, which is what the restart fade check measures.
            outs.Clear();
            router.Start(devices[0], targets, 10, null, false);
            feed(3);
        }
        router.Stop();
        return rows.Select((r, i) => new Played(r.Id, outs[i].Played.ToArray())).ToList();
    }

    /// <summary>The shaker classification, through the static rule.</summary>
    internal static bool IsShaker(PhysicalOutputSetting s, bool muted = false) => ShakerRule.IsShaker(s, muted);

    /// <summary>
    /// 0.002 allows float rounding through the router and the sine's sampled peak falling just
    /// short of its amplitude.
    /// </summary>
    internal static bool Near(float a, float b, float tol = 0.002f) => MathF.Abs(a - b) <= tol;

    private sealed record Row(string Id, DefaultMixRoute Mix, SpeakerLocation Location, int Gain = 100);

    /// <summary>Float32 stereo frames an output played (what its WaveOut was told to play).</summary>
    private sealed record Played(string Id, byte[] Bytes)
    {
        /// <summary>
        /// Each frame is two 4-byte floats, left then right.
        /// </summary>
        public int Frames => Bytes.Length / 8;
        public float L(int f) => BitConverter.ToSingle(Bytes, f * 8);
        public float R(int f) => BitConverter.ToSingle(Bytes, f * 8 + 4);
        /// <summary>
        /// from and to are seconds. The end is clamped to the frames actually played, and an empty
        /// window gives 0.
        /// </summary>
        public float Peak(double from, double to, bool right = false)
        {
            float peak = 0;
            for (int f = (int)(from * Fs); f < Math.Min(Frames, (int)(to * Fs)); f++)
                peak = MathF.Max(peak, MathF.Abs(right ? R(f) : L(f)));
            return peak;
        }
        public float PeakL => Peak(2.3, 3.0);
        public float PeakR => Peak(2.3, 3.0, true);
        public float MaxAbs
        {
            // Both channels over every frame, fade included, so any sample above the ceiling is
            // caught.
            get { float m = 0; for (int f = 0; f < Frames; f++) m = MathF.Max(m, MathF.Max(MathF.Abs(L(f)), MathF.Abs(R(f)))); return m; }
        }
    }

    private sealed class StandInCapture : IWaveIn
    {
        /// <summary>
        /// Must be 48 kHz stereo float to match the bytes feed writes and the frame math in Played.
        /// </summary>
        public WaveFormat WaveFormat { get; set; } = WaveFormat.CreateIeeeFloatWaveFormat(Fs, 2);
        public event EventHandler<WaveInEventArgs>? DataAvailable;
        /// <summary>
        /// The router can subscribe, but the event is never raised; nothing here ends recording.
        /// </summary>
        public event EventHandler<StoppedEventArgs>? RecordingStopped { add { } remove { } }
        public void StartRecording() { }
        public void StopRecording() { }
        public void Dispose() { }
        /// <summary>
        /// Delivers on the caller's thread, so the router handles each block before feed moves on.
        /// </summary>
        public void Deliver(byte[] bytes) => DataAvailable?.Invoke(this, new WaveInEventArgs(bytes, bytes.Length));
    }

    private sealed class StandInOutput : IWavePlayer
    {
        public readonly MemoryStream Played = new();
        public IWaveProvider? Source;
        public PlaybackState PlaybackState { get; private set; }
        public float Volume { get; set; } = 1f;
        public WaveFormat OutputWaveFormat => Source?.WaveFormat ?? WaveFormat.CreateIeeeFloatWaveFormat(Fs, 2);
        public event EventHandler<StoppedEventArgs>? PlaybackStopped { add { } remove { } }
        public void Init(IWaveProvider waveProvider) => Source = waveProvider;
        public void Play() => PlaybackState = PlaybackState.Playing;
        public void Stop() => PlaybackState = PlaybackState.Stopped;
        public void Pause() => PlaybackState = PlaybackState.Paused;
        public void Dispose() => PlaybackState = PlaybackState.Stopped;
        public void Pull(int frames)
        {
            var buf = new byte[frames * 8];
            // Read may return fewer bytes than asked; only those bytes are kept, so Frames counts
            // what was actually produced.
            int got = Source!.Read(buf, 0, buf.Length);
            Played.Write(buf, 0, got);
        }
    }
}
