/*
 * Writes diagnostic records as JSON lines to a per-process file when CALVATO_EVIDENCE_DIRECTORY is
 * set, and does nothing otherwise. State queues records on a bounded channel that a single
 * background task drains to disk. Pcm accumulates per-endpoint sample statistics and a running
 * SHA-256 under a lock, and reports them through State about once a second. At process exit the
 * channel is completed and the writer gets two seconds to finish.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;

static class RuntimeObservation
{
    static readonly string? directory = Environment.GetEnvironmentVariable("CALVATO_EVIDENCE_DIRECTORY");
    static readonly object gate = new();
    /// <summary>
    /// Keyed by endpoint name; an entry is created on first use and never removed.
    /// </summary>
    static readonly Dictionary<string, Signal> signals = [];
    sealed class Signal
    {
        public long Samples, Invalid, Nonzero, Clipped, LastReport, Callbacks;
        public double Peak, Squares;
        public readonly IncrementalHash Hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
    }
    internal static bool Enabled => !string.IsNullOrWhiteSpace(directory);
    /// <summary>
    /// Once 2048 records are pending, further writes are dropped rather than making callers wait.
    /// </summary>
    static readonly Channel<object> records = Channel.CreateBounded<object>(new BoundedChannelOptions(2048) { SingleReader = true, FullMode = BoundedChannelFullMode.DropWrite });
    static readonly Task writer = StartWriter();
    static Task StartWriter()
    {
        if (string.IsNullOrWhiteSpace(directory)) return Task.CompletedTask;
        var writer = Task.Run(async () =>
        {
            Directory.CreateDirectory(directory);
            // Appends to runtime-<process id>.jsonl and flushes after every line.
            using var output = new StreamWriter(Path.Combine(directory, $"runtime-{Environment.ProcessId}.jsonl"), true) { AutoFlush = true };
            await foreach (var value in records.Reader.ReadAllAsync()) await output.WriteLineAsync(JsonSerializer.Serialize(value));
        });
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { records.Writer.TryComplete(); writer.Wait(TimeSpan.FromSeconds(2)); };
        return writer;
    }
    public static void State(string state, object detail)
    {
        // Nothing is logged unless CALVATO_EVIDENCE_DIRECTORY is set.
        if (string.IsNullOrWhiteSpace(directory)) return;
        records.Writer.TryWrite(new { utc = DateTime.UtcNow, state, detail });
    }
    public static void Pcm(string endpoint, byte[] bytes, int offset, int count, long starved, string boundary = "WasapiSubmission")
    {
        if (string.IsNullOrWhiteSpace(directory)) return;
        lock (gate)
        {
            if (!signals.TryGetValue(endpoint, out var signal)) signals[endpoint] = signal = new();
            signal.Callbacks++;
            signal.Hash.AppendData(bytes, offset, count);
            // Steps four bytes at a time, reading each step as one 32-bit float sample.
            for (int i = offset; i < offset + count; i += 4)
            {
                float sample = BitConverter.ToSingle(bytes, i); signal.Samples++;
                if (!float.IsFinite(sample)) { signal.Invalid++; continue; }
                double magnitude = Math.Abs(sample);
                signal.Peak = Math.Max(signal.Peak, magnitude);
                signal.Squares += sample * sample;
                // Magnitudes above 1e-5 count as nonzero and above 1.00001 as clipped, so a sample
                // of exactly 1.0 does not count as clipped.
                if (magnitude > 1e-5) signal.Nonzero++;
                if (magnitude > 1.00001) signal.Clipped++;
            }
            // The counts, peak and hash are cumulative since the first call for the endpoint, not
            // per report. The rms divides by at least one sample, so it stays zero before any
            // samples arrive.
            if (Environment.TickCount64 - signal.LastReport >= 1000) { signal.LastReport = Environment.TickCount64; State(boundary, new { endpoint, signal.Samples, signal.Nonzero, signal.Invalid, signal.Clipped, signal.Callbacks, signal.Peak, rms = Math.Sqrt(signal.Squares / Math.Max(1, signal.Samples)), starved, sha256 = Convert.ToHexString(signal.Hash.GetCurrentHash()) }); }
        }
    }
}
/// <summary>
/// Sets visual styles, the default text rendering and system-aware DPI; these must run before any
/// window is created.
/// </summary>
static class ApplicationConfiguration { public static void Initialize() { Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.SetHighDpiMode(HighDpiMode.SystemAware); } }
