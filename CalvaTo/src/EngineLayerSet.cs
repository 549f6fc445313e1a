/*
 * Loads a folder of WAV engine recordings into two RPM-sorted groups, on-throttle and
 * off-throttle, and decodes each kept file fully into mono float samples in memory. Load asks
 * LoadGroup for each prefix; LoadGroup picks files by name and reads the RPM from the rest of the
 * file name, and ReadLayer decodes each one. Load then requires at least two layers per group and
 * one sample rate across both groups.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace CalvaTo;

internal readonly record struct EngineLayer(int Rpm, int SampleRate, float[] Samples);

internal sealed class EngineLayerSet
{
    public required int SampleRate { get; init; }
    public required IReadOnlyList<EngineLayer> OnLayers { get; init; }
    public required IReadOnlyList<EngineLayer> OffLayers { get; init; }

    public static EngineLayerSet Load(string folder)
    {
        var on = LoadGroup(folder, "ext_fa01_on_");
        var off = LoadGroup(folder, "ext_fa01_off_");
        if (on.Count < 2 || off.Count < 2)
            throw new InvalidOperationException("The selected folder needs at least two ext_fa01_on_* and two ext_fa01_off_* WAV files.");
        // Rates from both groups are pooled, so one file at 48000 among files at 44100 gives two
        // distinct values and fails. Nothing is resampled, and the single rate becomes SampleRate.
        var rates = on.Concat(off).Select(x => x.SampleRate).Distinct().ToArray();
        if (rates.Length != 1) throw new InvalidOperationException("All exterior engine layers must have the same sample rate.");
        return new EngineLayerSet { SampleRate = rates[0], OnLayers = on, OffLayers = off };
    }

    /// <summary>
    /// For "ext_fa01_on_3000.wav" the slice after the prefix is "3000". Files whose remainder is
    /// not an integer are skipped rather than rejected.
    /// </summary>
    private static List<EngineLayer> LoadGroup(string folder, string prefix) =>
        Directory.EnumerateFiles(folder, prefix + "*.wav")
            .Select(path => new { path, rpmText = Path.GetFileNameWithoutExtension(path)[prefix.Length..] })
            .Where(x => int.TryParse(x.rpmText, out _))
            .Select(x => ReadLayer(x.path, int.Parse(x.rpmText)))
            .OrderBy(x => x.Rpm)
            .ToList();

    private static EngineLayer ReadLayer(string path, int rpm)
    {
        using var reader = new AudioFileReader(path);
        ISampleProvider source = reader;
        // Stereo is averaged to mono at half volume per side; any other channel count fails on the
        // next line.
        if (source.WaveFormat.Channels == 2) source = new StereoToMonoSampleProvider(source) { LeftVolume = 0.5f, RightVolume = 0.5f };
        if (source.WaveFormat.Channels != 1) throw new NotSupportedException(Path.GetFileName(path) + " must be mono or stereo.");
        var samples = new List<float>();
        var buffer = new float[8192];
        int read;
        while ((read = source.Read(buffer, 0, buffer.Length)) > 0) samples.AddRange(buffer.AsSpan(0, read).ToArray());
        if (samples.Count == 0) throw new InvalidOperationException(Path.GetFileName(path) + " contains no audio.");
        // The rate comes from the reader, because the mono downmix keeps the source rate.
        return new EngineLayer(rpm, reader.WaveFormat.SampleRate, samples.ToArray());
    }
}
