using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using DropFlip.Domain;

namespace DropFlip.Services;

/// <summary>
/// Learns what each game-controlled parameter does by playing every resolved event offline
/// (silent output, PCM tap) once per swept value and measuring about 350 ms of its output. The
/// other controls are held at their authored defaults. Nothing is written under the source.
/// </summary>
public static class ParameterProbe
{
    public const string Version = "dropflip.parameter-probe/3";
    private const int WindowMs = 350;
    private const string AcContext = "AC operating context";

    public static void Run(CarProfile profile, IProgress<string>? progress = null, CancellationToken cancellationToken = default, bool refine = false)
        => Probe(profile, cancellationToken, refine, progress is null ? null : p => progress.Report($"Pass {(p.Refining ? 2 : 1)}/2 · {p.Completed}/{p.Total} · {p.Detail}"));

    public static void Run(CarProfile profile, CancellationToken cancellationToken, IProgress<ProbeProgress>? progress, bool refine = false)
        => Probe(profile, cancellationToken, refine, progress is null ? null : progress.Report);

    /// <summary>
    /// The baseline sweep: minimum, default, midpoint and maximum, in ascending order.
    /// </summary>
    public static IEnumerable<float> Values(ParameterInfo parameter)
        => new[] { parameter.Minimum, parameter.Default, parameter.Minimum + ((parameter.Maximum - parameter.Minimum) / 2f), parameter.Maximum }.Distinct().Order();

    /// <summary>
    /// The refinement pass adds the eighths of the range between the baseline points.
    /// </summary>
    private static IEnumerable<float> Refinement(ParameterInfo parameter)
        => new[] { 1, 3, 5, 7 }.Select(i => parameter.Minimum + ((parameter.Maximum - parameter.Minimum) * i / 8f)).Except(Values(parameter));

    /// <summary>
    /// True when the cached probe matches this scan: same probe version, bank fingerprints, AC
    /// context and event GUIDs. Only then are its semantics copied into current; otherwise current
    /// is left untouched.
    /// </summary>
    public static bool Reuse(CarProfile current, CarProfile? cached)
    {
        static bool Same(Dictionary<string, string> a, Dictionary<string, string> b) => a.Count == b.Count && a.All(x => b.TryGetValue(x.Key, out var v) && v == x.Value);
        if (cached is null || cached.SemanticsProbeVersion != Version || !Same(current.BankFingerprints, cached.BankFingerprints) || !Same(current.AcContext, cached.AcContext)
            || !current.Events.Select(e => e.Id).ToHashSet().SetEquals(cached.Events.Select(e => e.Id))) return false;
        foreach (var e in current.Events)
            e.Semantics = JsonSerializer.Deserialize<List<ParameterSemantics>>(JsonSerializer.Serialize(cached.Events.First(x => x.Id == e.Id).Semantics, Profiles.Json), Profiles.Json) ?? new();
        current.SemanticsProbeVersion = Version;
        return true;
    }

    private static void Probe(CarProfile profile, CancellationToken cancel, bool refine, Action<ProbeProgress>? report)
    {
        cancel.ThrowIfCancellationRequested();
        // Every trial is planned first, so progress has a fixed total.
        var trials = new List<(SoundEvent Sound, ParameterSemantics Record, ParameterInfo? Parameter, float Value, string Context)>();
        foreach (var sound in profile.Events)
        {
            var baseline = !refine || sound.Semantics.Count == 0;
            if (baseline) sound.Semantics = Records(sound);
            if (!sound.Resolved || !File.Exists(sound.Bank)) continue;
            foreach (var record in sound.Semantics.Where(r => !r.AutomaticOrReadOnly))
            {
                var parameter = sound.Parameters.FirstOrDefault(p => p.Name == record.ParameterName && p.Type == "GAME_CONTROLLED");
                if (parameter is null) { if (baseline) trials.Add((sound, record, null, 0, "Authored defaults")); continue; }
                if (baseline)
                {
                    trials.AddRange(Values(parameter).Select(v => (sound, record, (ParameterInfo?)parameter, v, "Legal bank range")));
                    if (parameter.Name == "rpms")
                        foreach (var key in new[] { "engine/ENGINE_DATA/MINIMUM", "engine/ENGINE_DATA/LIMITER" })
                            if (float.TryParse(profile.AcContext.GetValueOrDefault(key, ""), NumberStyles.Float, CultureInfo.InvariantCulture, out var rpm) && float.IsFinite(rpm))
                                trials.Add((sound, record, parameter, Math.Clamp(rpm, parameter.Minimum, parameter.Maximum), AcContext));
                }
                if (refine) trials.AddRange(Refinement(parameter).Select(v => (sound, record, (ParameterInfo?)parameter, v, "Refinement")));
            }
        }
        for (var i = 0; i < trials.Count; i++)
        {
            cancel.ThrowIfCancellationRequested();
            var (sound, record, parameter, value, context) = trials[i];
            var detail = parameter is null ? sound.Name + " / authored defaults" : FormattableString.Invariant($"{sound.Name} / {parameter.Name} = {value}");
            record.Observations.Add(Measure(profile, sound, parameter, value, context, cancel));
            record.SetAttempted |= parameter is not null;
            Infer(record);
            report?.Invoke(new ProbeProgress(refine, i + 1, trials.Count, detail));
        }
        profile.SemanticsProbeVersion = Version;
        Log.Write("probe.complete", $"{profile.Name}: {trials.Count} trials{(refine ? " (refinement)" : "")}");
    }

    /// <summary>
    /// One record per parameter; automatic parameters are recorded as FMOD-owned and never set. An
    /// event without parameters gets one record under its own name.
    /// </summary>
    private static List<ParameterSemantics> Records(SoundEvent sound)
    {
        var records = sound.Parameters.Select(p => new ParameterSemantics
        {
            ParameterName = p.Name, GameControlled = p.Type == "GAME_CONTROLLED", AutomaticOrReadOnly = p.Type != "GAME_CONTROLLED", Min = p.Minimum, Max = p.Maximum, Default = p.Default,
            Confidence = p.Type == "GAME_CONTROLLED" ? "Low" : "High", InferredSemantics = p.Type == "GAME_CONTROLLED" ? "Not yet measured" : "Evaluated by FMOD (" + p.Type + "); not set by the probe",
        }).ToList();
        if (records.Count == 0 || !sound.Resolved) records.Add(new ParameterSemantics { ParameterName = sound.Name, InferredSemantics = sound.Resolved ? "Not yet measured" : "Not probed: " + (sound.ResolutionIssue ?? "event unresolved") });
        return records;
    }

    /// <summary>
    /// Plays the event from the start with the value applied and measures RMS and peak over one
    /// window of captured frames. A start that fails is recorded, not thrown.
    /// </summary>
    private static ProbeObservation Measure(CarProfile profile, SoundEvent sound, ParameterInfo? parameter, float value, string context, CancellationToken cancel)
    {
        var controls = sound.Parameters.Where(p => p.Type == "GAME_CONTROLLED").ToDictionary(p => p.Name, p => p.Default);
        if (parameter is not null) controls[parameter.Name] = value;
        var observation = new ProbeObservation { Context = context, Requested = value, CompanionValues = controls.Where(c => c.Key != parameter?.Name).ToDictionary(c => c.Key, c => c.Value) };
        long frames = 0, counted = 0; double sum = 0, peak = 0; int rate = 48000;
        var gate = new object();
        using var player = new PreviewPlayer(true)
        {
            ApplyProfileGain = false,
            PcmAvailable = (input, count, channels, sampleRate) =>
            {
                lock (gate)
                {
                    rate = sampleRate; frames += count; counted += input.Length;
                    foreach (var s in input) if (float.IsFinite(s)) { sum += (double)s * s; peak = Math.Max(peak, Math.Abs(s)); }
                }
            }
        };
        try
        {
            player.Play(sound, controls, profile.Events.Select(e => e.Bank));
            observation.Results["start"] = "OK";
            observation.Results["setParameterValue"] = "OK";
            if (parameter is not null) observation.Readback = player.ParameterReadback(parameter.Name);
            var watch = Stopwatch.StartNew();
            // Waits for one window of audio, or less when a one-shot ends first.
            while (watch.ElapsedMilliseconds < WindowMs * 3 && player.IsPlaying && Interlocked.Read(ref frames) < (long)rate * WindowMs / 1000)
            {
                cancel.ThrowIfCancellationRequested();
                player.Update();
                Thread.Sleep(10);
            }
            observation.Results["getPlaybackState"] = player.PlaybackState;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { observation.Results["start"] = ex.Message; }
        finally { player.Stop(); }
        lock (gate)
            if (counted > 0) { observation.Rms = Math.Sqrt(sum / counted); observation.Peak = peak; }
        return observation;
    }

    /// <summary>
    /// Reads the level trend across the measured values. The event-level record only says
    /// whether the event played.
    /// </summary>
    private static void Infer(ParameterSemantics record)
    {
        var levels = record.Observations.Where(o => o.Rms.HasValue && o.Results.GetValueOrDefault("start") == "OK").GroupBy(o => o.Requested).OrderBy(g => g.Key).Select(g => g.Average(o => o.Rms!.Value)).ToArray();
        if (!record.GameControlled) { record.Confidence = levels.Length > 0 ? "Medium" : "Low"; record.InferredSemantics = levels.Any(l => l > 1e-3) ? "Plays at authored defaults" : "No output observed at authored defaults"; return; }
        if (levels.Length < 2) { record.Confidence = "Low"; record.InferredSemantics = "Too few measured values"; return; }
        var change = (levels[^1] - levels[0]) / Math.Max(1e-9, levels.Max());
        var monotonic = levels.Zip(levels.Skip(1), (a, b) => b - a).All(d => d * change >= 0);
        record.Confidence = Math.Abs(change) >= .05 && monotonic ? "Medium" : "Low";
        record.InferredSemantics = Math.Abs(change) < .05 ? "No measurable level effect across the range" : change > 0 ? "Output level rises with the value" : "Output level falls with the value";
    }
}
