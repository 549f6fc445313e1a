/*
 * Audits each event in a car profile by playing it through a preview player under five fixed
 * parameter trials, fingerprinting the captured PCM, and writing the results as JSON evidence. Run
 * drives the flow. It checks the output paths and hashes the source tree, the dependencies and the
 * runtime assembly. It then builds one evidence row per event, plays the trials for each playable
 * row, and calls Classify on it. A Signature instance accumulates statistics and a SHA-256 for the
 * PCM of a single trial.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using DropFlip.Domain;

namespace DropFlip.Services;

public static class InventoryAudit
{
    /// <summary>
    /// Returns the evidence only when every event was processed. Cancellation or an unhandled error
    /// still propagates, but the finally block writes the partial evidence first, with Complete
    /// left false.
    /// </summary>
    public static InventoryEvidence Run(CarProfile profile, string output, IProgress<string>? progress = null, CancellationToken cancel = default, int trialMilliseconds = 600)
    {
        // Every output path is checked against the profile before the directory is created or
        // anything is written.
        SourceProtection.EnsureOutput(profile, output);
        SourceProtection.EnsureOutput(profile, Path.Combine(output, "inventory-evidence.json"));
        SourceProtection.EnsureOutput(profile, Path.Combine(output, "progress.txt"));
        Directory.CreateDirectory(output);

        // This snapshot is taken before any playback so the finally block can diff it against a
        // fresh one.
        var sourceBefore = SourceProtection.Snapshot(profile.Source);
        var evidence = new InventoryEvidence
        {
            Source = profile.Source,
            RuntimeHash = SourceProtection.Hash(typeof(InventoryAudit).Assembly.Location),
            SourceFingerprints = sourceBefore,
        };

        // Collects each event's bank, every *.strings.bank in each existing bank directory, and
        // four fixed files next to the executable. Duplicates are removed case-insensitively.
        var dependencyPaths = profile.Events.Select(e => e.Bank)
            .Concat(profile.Events.Select(e => Path.GetDirectoryName(e.Bank)!).Distinct(StringComparer.OrdinalIgnoreCase).Where(Directory.Exists)
                .SelectMany(d => Directory.EnumerateFiles(d, "*.strings.bank")))
            .Concat(new[] { "common.bank", "common.strings.bank", "fmod64.dll", "fmodstudio64.dll" }.Select(n => Path.Combine(AppContext.BaseDirectory, n)))
            .Distinct(StringComparer.OrdinalIgnoreCase);
        foreach (var dependency in dependencyPaths)
            evidence.Dependencies[dependency] = File.Exists(dependency) ? SourceProtection.Hash(dependency) : "MISSING";
        // Rows are added in profile order, and the trial loop relies on this by pairing
        // evidence.Events[i] with profile.Events[i]. OneShot true, false or null maps to one-shot,
        // sustained or Unknown.
        foreach (var sound in profile.Events)
            evidence.Events.Add(new EventAuditionEvidence
            {
                Id = sound.Id,
                Name = sound.Name,
                Path = sound.Path,
                Bank = sound.Bank,
                RequestedOwnership = sound.Role.ToString(),
                Lifecycle = sound.OneShot == true ? EventLifecycle.AuthoredOneShot : sound.OneShot == false ? EventLifecycle.AuthoredSustained : EventLifecycle.Unknown,
                Bindings = sound.Parameters.Select(p => new ParameterBindingEvidence(p.Name, p.Type, p.Minimum, p.Maximum, "Unknown", "Unknown", p.Type == "GAME_CONTROLLED" ? "No verified native binding" : "FMOD automatic", p.Type == "GAME_CONTROLLED" ? "Unverified" : "Automatic behavior still needs validation")).ToList(),
            });

        try
        {
            for (var i = 0; i < profile.Events.Count; i++)
            {
                cancel.ThrowIfCancellationRequested();
                var sound = profile.Events[i];
                var row = evidence.Events[i];
                progress?.Report($"Inventory {i + 1}/{profile.Events.Count}: {sound.Name}");
                // Rows skipped here keep only a Reason; they get no trials and Classify never sets
                // their Status.
                if (!sound.Resolved) { row.Reason = "GUID not resolved in loaded banks"; continue; }
                if (!File.Exists(sound.Bank)) { row.Reason = "Required bank unavailable"; continue; }
                var controlled = sound.Parameters.Where(p => p.Type == "GAME_CONTROLLED").ToArray();
                // ToDictionary throws on duplicate parameter names, and that exception escapes Run
                // rather than being recorded on a trial.
                var lowControls = controlled.ToDictionary(p => p.Name, p => p.Default);
                // For Minimum 0 and Maximum 100, this gives 50, and the quarter-range line below
                // gives 25.
                var middleControls = controlled.ToDictionary(p => p.Name, p => p.Minimum + ((p.Maximum - p.Minimum) / 2f));
                var lowerMiddleControls = controlled.ToDictionary(p => p.Name, p => p.Minimum + ((p.Maximum - p.Minimum) / 4f));
                var maximumControls = controlled.ToDictionary(p => p.Name, p => p.Maximum);
                var minimumControls = controlled.ToDictionary(p => p.Name, p => p.Minimum);
                (string Sequence, Dictionary<string, float> Initial, Dictionary<string, float>? Transition)[] trials =
                {
                    ("Cold start / authored defaults", lowControls, null),
                    ("Cold start / joint quarter-range values", lowerMiddleControls, null),
                    ("Cold start / joint midpoints", middleControls, null),
                    ("Live maximum → minimum transition", maximumControls, minimumControls),
                    ("Explicit stop → new start / joint midpoints", middleControls, null),
                };
                // Every trial gets its own player and signature. The fifth trial repeats the
                // midpoint controls of the third after the previous trial's player has been
                // stopped.
                for (var trialIndex = 0; trialIndex < trials.Length; trialIndex++)
                {
                    cancel.ThrowIfCancellationRequested();
                    var trial = trials[trialIndex];
                    // Initial mapped values are clamped to the parameter range; final mapped
                    // values are stored as Map returns them.
                    var result = new AuditionTrial
                    {
                        Sequence = trial.Sequence,
                        Controls = trial.Transition ?? trial.Initial,
                        InitialControls = trial.Initial,
                        MappedInitialControls = controlled.ToDictionary(p => p.Name, p => Math.Clamp(AudioMappings.Map(sound, p.Name, trial.Initial[p.Name]), p.Minimum, p.Maximum)),
                        MappedFinalControls = controlled.ToDictionary(p => p.Name, p => AudioMappings.Map(sound, p.Name, (trial.Transition ?? trial.Initial)[p.Name])),
                        TransitionAtMs = trial.Transition is null ? null : trialMilliseconds / 2,
                    };
                    row.Trials.Add(result);
                    using var signature = new Signature();
                    // Captured PCM is routed straight into this trial's signature.
                    using var player = new PreviewPlayer(true) { ApplyProfileGain = false, PcmAvailable = signature.Push };
                    // Cancellation is rethrown. Any other error is stored on the trial so the
                    // remaining trials still run. The finally block always stops the player and
                    // finalizes the signature.
                    try
                    {
                        player.Play(sound, trial.Initial, profile.Events.Select(e => e.Bank));
                        // Readbacks are taken right after Play, and these entries are always
                        // logged as successful.
                        foreach (var control in result.MappedInitialControls)
                            result.ParameterApplications.Add(new ParameterApplication("Before start", control.Key, control.Value, player.ParameterReadback(control.Key), true));
                        var watch = Stopwatch.StartNew(); var transitioned = false;
                        // Polls Update about every 10 ms until the trial time elapses; with the
                        // default 600 ms, the transition fires once elapsed time reaches 300 ms.
                        while (watch.ElapsedMilliseconds < trialMilliseconds)
                        {
                            cancel.ThrowIfCancellationRequested();
                            player.Update();
                            // The transitioned flag limits the live parameter change to a single
                            // pass per trial.
                            if (trial.Transition is not null && !transitioned && watch.ElapsedMilliseconds >= trialMilliseconds / 2)
                            {
                                foreach (var control in trial.Transition)
                                {
                                    var ok = player.SetParameter(control.Key, control.Value);
                                    result.ParameterApplications.Add(new ParameterApplication("Live transition", control.Key, result.MappedFinalControls[control.Key], player.ParameterReadback(control.Key), ok));
                                }
                                transitioned = true;
                            }
                            Thread.Sleep(10);
                        }
                        // Captures the state at the end of the trial, before finally stops the
                        // player.
                        result.State = player.PlaybackState;
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex) { result.Error = ex.Message; }
                    finally { player.Stop(); signature.Complete(result); }
                }
                // Classify runs only after all five trials of the row are recorded.
                Classify(row);
            }
            // Reached only if no event threw, so partial runs are saved with Complete false.
            evidence.Complete = true;
        }
        finally
        {
            // Runs even after an exception, so source changes are reported for every run.
            evidence.SourceChanges = SourceProtection.Changes(sourceBefore, SourceProtection.Snapshot(profile.Source));
            evidence.SourceUnchanged = evidence.SourceChanges.Length == 0;
            // Groups signal-bearing trials by PCM hash and flags any hash shared by more than one
            // distinct event Id.
            foreach (var identical in evidence.Events.SelectMany(e => e.Trials.Where(t => t.HasSignal).Select(t => (e.Id, e.Name, t.PcmSha256)))
                .GroupBy(x => x.PcmSha256)
                .Where(g => g.Select(x => x.Id).Distinct().Count() > 1))
                evidence.ContentReviewFlags.Add("Identical captured PCM across distinct event GUIDs; shared samples or wrong content require review: " + string.Join(", ", identical.Select(x => $"{x.Name} [{x.Id}]").Distinct()));
            // Written in finally so evidence survives cancellation or failure.
            File.WriteAllText(Path.Combine(output, "inventory-evidence.json"), JsonSerializer.Serialize(evidence, Profiles.Json));
        }
        return evidence;
    }

    /// <summary>
    /// The order of checks matters: nonfinite PCM and more than two channels mark a row unsupported
    /// before any signal is considered.
    /// </summary>
    public static void Classify(EventAuditionEvidence row)
    {
        if (row.Trials.Any(t => t.NonFiniteSamples > 0)) { row.Status = AuditionStatus.Unsupported; row.Reason = "Invalid nonfinite PCM observed"; return; }
        if (row.Trials.Any(t => t.Channels > 2)) { row.Status = AuditionStatus.Unsupported; row.Reason = "Current audition renderer supports mono/stereo only"; return; }
        var observedSignal = row.Trials.Where(t => t.HasSignal && t.Error is null).ToArray();
        // With no clean signal trial, the row is SilentOrNotObserved. One-shot rows with any clean
        // signal become ObservedSpatialized. Other rows are ObservedCore only when the first trial
        // (authored defaults) has signal and no error, and otherwise Failed.
        row.Status = observedSignal.Length == 0 ? AuditionStatus.SilentOrNotObserved : row.Lifecycle != EventLifecycle.AuthoredOneShot ? (row.Trials.FirstOrDefault() is { HasSignal: true, Error: null } ? AuditionStatus.ObservedCore : AuditionStatus.Failed) : AuditionStatus.ObservedSpatialized;
        row.Reason = observedSignal.Length == 0 ? "No successful signal trial. Silence does not prove an empty event; binding, trigger, timing or dependencies remain unresolved." : "Signal observed only for the recorded trials. Content identity, native trigger sequences, units and automatic spatial behavior remain unverified.";
    }

    /// <summary>
    /// Push and Complete both lock on the instance so PCM delivered from the player's callback
    /// cannot interleave with reading the results.
    /// </summary>
    sealed class Signature : IDisposable
    {
        readonly IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long samples, frames, crossings, nonfinite;
        int channels, rate;
        double sum, peak;
        double ll, rr, lr;
        float previous;
        public void Push(ReadOnlySpan<float> input, int frameCount, int channelCount, int sampleRate)
        {
            lock (this)
            {
                // Channels keeps the largest count seen, while rate keeps only the last value.
                channels = Math.Max(channels, channelCount);
                rate = sampleRate;
                frames += frameCount;
                // The hash covers the raw float bytes, including nonfinite samples; the statistics
                // below treat those samples as zero.
                hash.AppendData(System.Runtime.InteropServices.MemoryMarshal.AsBytes(input));
                foreach (var sample in input)
                {
                    var value = float.IsFinite(sample) ? sample : 0; if (!float.IsFinite(sample)) nonfinite++;
                    sum += (double)value * value;
                    peak = Math.Max(peak, Math.Abs(value));
                    samples++;
                }
                for (var frame = 0; frame < frameCount; frame++)
                {
                    // Left is channel 0. For mono input, right reads the same sample, so a mono
                    // signal yields a correlation of 1.
                    var left = input[frame * channelCount]; var right = input[(frame * channelCount) + (channelCount > 1 ? 1 : 0)];
                    if (!float.IsFinite(left)) left = 0; if (!float.IsFinite(right)) right = 0;
                    ll += (double)left * left; rr += (double)right * right; lr += (double)left * right;
                    // Crossings track sign changes of the left channel only. Because previous
                    // starts at 0, a negative first sample counts as one crossing.
                    if ((left >= 0) != previous >= 0) crossings++; previous = left;
                }
            }
        }
        public void Complete(AuditionTrial result)
        {
            lock (this)
            {
                result.Frames = frames; result.Channels = channels; result.SampleRate = rate; result.Peak = peak;
                // RMS spans every sample of every channel: samples 0.5 and -0.5 give sum 0.5 over
                // 2 samples, so RMS is 0.5.
                result.Rms = samples > 0 ? Math.Sqrt(sum / samples) : 0; result.StereoCorrelation = ll * rr > 0 ? lr / Math.Sqrt(ll * rr) : 0;
                result.ZeroCrossingRate = frames > 0 ? (double)crossings / frames : 0;
                // GetHashAndReset resets only the hash, not the counters, which suits one
                // Signature per trial.
                result.PcmSha256 = Convert.ToHexString(hash.GetHashAndReset()); result.NonFiniteSamples = nonfinite;
            }
        }
        public void Dispose() => hash.Dispose();
    }
}
