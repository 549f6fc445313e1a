/*
 * Captures a multichannel loopback stream and reports per-channel peak levels. It can also play
 * one chosen channel of the first six on a mapped stereo output device. Start builds one stereo
 * float output per distinct device, starts those outputs, and then starts capture. OnDataAvailable
 * then runs for each captured block, under gate, converting samples and filling the output
 * buffers. SetSelectedChannel and Dispose take the same lock, so a channel switch or a shutdown
 * never interleaves with a block being processed.
 */
using System.Buffers.Binary;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace CalvaTo;

internal sealed class SurroundChannelInspector : IDisposable
{
    private readonly object gate = new();
    private readonly List<WasapiOut> outputs = new();
    private readonly Dictionary<string, BufferedWaveProvider> outputBuffers = new();
    private LowLatencyLoopbackCapture? capture;
    private AuditionRoute[] routes = Array.Empty<AuditionRoute>();
    private int selectedChannel;
    private DateTime lastMeterUpdate = DateTime.MinValue;
    private bool stopping;

    public event Action<float[]>? LevelsChanged;
    public event Action<string>? StatusChanged;
    public event Action<Exception>? Failed;
    public string SourceFormat { get; private set; } = "unknown";

    public void Start(MMDevice source, AuditionRoute[] auditionRoutes, int channel)
    {
        if (capture != null)
            throw new InvalidOperationException("The inspector is already running.");

        stopping = false;
        // The value -1 never equals a channel index, so it selects no channel and every output
        // gets silence.
        selectedChannel = Math.Clamp(channel, -1, 5);
        // The array is indexed by capture channel: routes[n] is where channel n plays. Null
        // entries are allowed and simply have no output.
        routes = auditionRoutes.ToArray();
        capture = new LowLatencyLoopbackCapture(source, 20);
        var sourceFormat = capture.WaveFormat;

        if (sourceFormat.Channels < 6)
        {
            throw new NotSupportedException(
                $"'{source.FriendlyName}' exposes only {sourceFormat.Channels} channels ({sourceFormat}). Choose a Windows endpoint configured as 5.1.");
        }

        bool isSupportedLpcm = sourceFormat.BitsPerSample == 16 ||
                               sourceFormat.BitsPerSample == 24 ||
                               sourceFormat.BitsPerSample == 32;
        if (!isSupportedLpcm)
            throw new NotSupportedException($"Unsupported capture format: {sourceFormat}.");

        SourceFormat =
            $"{sourceFormat.SampleRate:N0} Hz  •  {sourceFormat.BitsPerSample}-bit  •  {sourceFormat.Channels} channels  •  {sourceFormat.Encoding}";

        // The output is stereo 32-bit float at the capture rate, so each render frame is 8 bytes:
        // 4 for left and 4 for right.
        var renderFormat = WaveFormat.CreateIeeeFloatWaveFormat(sourceFormat.SampleRate, 2);
        // Grouping by device ID gives two routes on one device (for example, one Left and one
        // Right) a single shared output and buffer.
        foreach (var group in routes.Where(route => route != null).GroupBy(route => route.Device.ID))
        {
            var route = group.First();
            // DiscardOnBufferOverflow drops audio instead of throwing when playback falls behind.
            // ReadFully returns silence when the buffer is empty, so the output keeps running.
            var buffer = new BufferedWaveProvider(renderFormat)
            {
                DiscardOnBufferOverflow = true,
                ReadFully = true
            };
            var output = new WasapiOut(
                route.Device,
                AudioClientShareMode.Shared,
                useEventSync: true,
                latency: 30);
            output.Init(buffer);
            output.PlaybackStopped += OnPlaybackStopped;

            outputBuffers.Add(route.Device.ID, buffer);
            outputs.Add(output);
        }

        capture.DataAvailable += OnDataAvailable;
        capture.RecordingStopped += OnCaptureStopped;
        // The outputs start before capture, so every buffer already has a reader when the first
        // block arrives.
        foreach (var output in outputs)
            output.Play();
        capture.StartRecording();
        StatusChanged?.Invoke("Capturing six raw channels. SOLO routes each channel to its mapped speaker.");
    }

    public void SetSelectedChannel(int channel)
    {
        lock (gate)
        {
            selectedChannel = Math.Clamp(channel, -1, 5);
            // Clearing the buffers drops audio still queued from the previously selected channel,
            // so the switch is heard at once.
            foreach (var buffer in outputBuffers.Values)
                buffer.ClearBuffer();
        }
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        try
        {
            lock (gate)
            {
                if (stopping || capture == null)
                    return;

                var format = capture.WaveFormat;
                int bytesPerSample = format.BitsPerSample / 8;
                // For example, six 32-bit channels give a BlockAlign of 24, so 4800 bytes make 200
                // frames. Only the first six channels of each frame are read.
                int frames = e.BytesRecorded / format.BlockAlign;
                // Every device gets a zero-filled block of the same frame count each time. Devices
                // not carrying the selected channel therefore receive silence and stay in step.
                var renderFrames = outputBuffers.ToDictionary(
                    pair => pair.Key,
                    _ => new byte[frames * 8]);
                var levels = new float[6];
                var selectedRoute = selectedChannel >= 0 && selectedChannel < routes.Length
                    ? routes[selectedChannel]
                    : null;

                for (int frame = 0; frame < frames; frame++)
                {
                    int baseOffset = frame * format.BlockAlign;
                    for (int channel = 0; channel < 6; channel++)
                    {
                        float sample = ReadSample(e.Buffer, baseOffset + channel * bytesPerSample, format);
                        // The level is the peak absolute sample per channel across the whole
                        // block.
                        levels[channel] = Math.Max(levels[channel], Math.Abs(sample));
                        if (channel == selectedChannel && selectedRoute != null &&
                            renderFrames.TryGetValue(selectedRoute.Device.ID, out var targetFrame))
                        {
                            WriteRouted(targetFrame, frame * 8, sample, selectedRoute.Side);
                        }
                    }
                }

                foreach (var entry in renderFrames)
                    outputBuffers[entry.Key].AddSamples(entry.Value, 0, entry.Value.Length);

                // Meter events are limited to one per 50 ms. They are raised on the capture thread
                // while gate is held.
                if ((DateTime.UtcNow - lastMeterUpdate).TotalMilliseconds >= 50)
                {
                    lastMeterUpdate = DateTime.UtcNow;
                    LevelsChanged?.Invoke(levels);
                }
            }
        }
        catch (Exception ex)
        {
            // Errors are reported through Failed instead of escaping into the capture thread.
            Failed?.Invoke(ex);
        }
    }

    private static float ReadSample(byte[] data, int offset, WaveFormat format)
    {
        // Any 32-bit format whose encoding is not Pcm is read as IEEE float. Integer formats are
        // scaled into about -1..1, so 16-bit 16384 becomes 16384/32768 = 0.5.
        if (format.BitsPerSample == 32 && format.Encoding != WaveFormatEncoding.Pcm)
        {
            int bits = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(offset, 4));
            return BitConverter.Int32BitsToSingle(bits);
        }

        return format.BitsPerSample switch
        {
            16 => BinaryPrimitives.ReadInt16LittleEndian(data.AsSpan(offset, 2)) / 32768f,
            24 => ReadInt24(data, offset) / 8388608f,
            32 => BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(offset, 4)) / 2147483648f,
            _ => 0
        };
    }

    private static int ReadInt24(byte[] data, int offset)
    {
        int value = data[offset] | (data[offset + 1] << 8) | (data[offset + 2] << 16);
        // This sign-extends from bit 23. The bytes 00 00 80 assemble to 0x800000, which becomes
        // -8388608 and reads as -1.0.
        return (value & 0x00800000) != 0 ? value | unchecked((int)0xFF000000) : value;
    }

    private static void WriteRouted(byte[] target, int offset, float sample, AuditionSide side)
    {
        // Float input can exceed ±1, so the sample is clamped before it is written. A side that
        // includes neither speaker leaves the frame's zeros untouched.
        sample = Math.Clamp(sample, -1f, 1f);
        int bits = BitConverter.SingleToInt32Bits(sample);
        bool includeLeft = side is AuditionSide.Left or AuditionSide.Both;
        bool includeRight = side is AuditionSide.Right or AuditionSide.Both;
        if (includeLeft)
            BinaryPrimitives.WriteInt32LittleEndian(target.AsSpan(offset, 4), bits);
        if (includeRight)
            BinaryPrimitives.WriteInt32LittleEndian(target.AsSpan(offset + 4, 4), bits);
    }

    private void OnCaptureStopped(object? sender, StoppedEventArgs e)
    {
        // Stops that happen during Dispose, or without an error, are not reported.
        if (!stopping && e.Exception is not null)
            Failed?.Invoke(e.Exception);
    }

    private void OnPlaybackStopped(object? sender, StoppedEventArgs e)
    {
        if (!stopping && e.Exception is not null)
            Failed?.Invoke(e.Exception);
    }

    public void Dispose()
    {
        LowLatencyLoopbackCapture? capture;
        WasapiOut[] outputs;
        lock (gate)
        {
            // Setting stopping under the lock makes any later callback return at once. Stopping
            // and disposing happen outside the lock, so callbacks that need gate are not blocked
            // while the devices shut down.
            stopping = true;
            capture = this.capture;
            outputs = this.outputs.ToArray();
            this.capture = null;
            this.outputs.Clear();
            outputBuffers.Clear();
            routes = Array.Empty<AuditionRoute>();
        }

        try { capture?.StopRecording(); } catch { }
        // Each Stop is wrapped separately, so one failing device cannot prevent the rest from
        // being stopped and disposed.
        foreach (var output in outputs)
            try { output.Stop(); } catch { }
        capture?.Dispose();
        foreach (var output in outputs)
            output.Dispose();
    }
}

/// <summary>
/// Side chooses which stereo channel or channels of Device carry the audio. Device.ID groups routes
/// into outputs.
/// </summary>
internal sealed record AuditionRoute(MMDevice Device, AuditionSide Side, string DisplayName);
