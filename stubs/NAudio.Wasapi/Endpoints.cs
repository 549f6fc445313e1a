// Stand-in for NAudio.Wasapi: the Windows audio endpoints (Core Audio, COM, ole32.dll), which
// Mono on Linux lacks. This file holds the endpoint list and each endpoint's running mix.
//
// Endpoints come from the JSON file named by the environment variable NAUDIO_WASAPI_ENDPOINTS:
//   [ { "id": "...", "name": "...", "flow": "render" | "capture", "channels": 2, "rate": 48000,
//       "default": true, "state": "active" | "disabled" | "unplugged" | "notpresent" } ]
// Without it, six active stereo 48 kHz render endpoints, the first one the default.
//
// Every endpoint has a clock (frames since the process started, at its rate) and a ring of the
// mix it is playing. Players add their samples ahead of the clock; a loopback capture reads the
// frames the clock has passed, scaled by the endpoint's volume and mute.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using NAudio.CoreAudioApi;

namespace NAudio.Wasapi.StandIn
{
    internal sealed class Endpoint
    {
        internal static readonly long Epoch = Stopwatch.GetTimestamp();

        readonly object gate = new object();
        readonly float[] ring;
        readonly int ringFrames;
        long cleared;
        float scalar = 1f;

        internal Endpoint(string id, string name, DataFlow flow, int channels, int rate, bool isDefault, DeviceState state)
        {
            Id = id; Name = name; Flow = flow; Channels = channels; Rate = rate; IsDefault = isDefault; State = state;
            ringFrames = rate * 4;
            ring = new float[ringFrames * channels];
        }

        internal string Id { get; }
        internal string Name { get; }
        internal DataFlow Flow { get; }
        internal int Channels { get; }
        internal int Rate { get; }
        internal bool IsDefault { get; }
        internal DeviceState State { get; }
        internal bool Mute { get; set; }
        internal float Scalar { get => scalar; set => scalar = Math.Max(0f, Math.Min(1f, value)); }
        internal float Gain => Mute ? 0f : scalar;

        /// <summary>The frame the endpoint is playing now.</summary>
        internal long Now => FrameAt(Stopwatch.GetTimestamp());
        internal long FrameAt(long timestamp) => (long)((timestamp - Epoch) * (double)Rate / Stopwatch.Frequency);
        internal long TimestampOf(long frame) => Epoch + (long)(frame * (double)Stopwatch.Frequency / Rate);

        /// <summary>Adds frames (interleaved at the endpoint's channel count) to the mix at frame <paramref name="at"/>.</summary>
        internal void Mix(long at, float[] samples, int frames)
        {
            lock (gate)
            {
                long end = at + frames;
                long now = Now;
                if (end <= now - ringFrames + 1) return;
                // Frames first reached are zeroed, so the ring never replays an older lap.
                if (end > cleared)
                {
                    for (long f = Math.Max(Math.Max(cleared, end - ringFrames), 0); f < end; f++)
                        Array.Clear(ring, (int)(f % ringFrames) * Channels, Channels);
                    cleared = end;
                }
                for (int i = 0; i < frames; i++)
                {
                    long f = at + i;
                    if (f < 0 || f <= cleared - ringFrames) continue;
                    int o = (int)(f % ringFrames) * Channels;
                    for (int c = 0; c < Channels; c++) ring[o + c] += samples[i * Channels + c];
                }
            }
        }

        /// <summary>Copies the mix of frames [from, from+frames) into dest, scaled by volume and mute.</summary>
        internal void Read(long from, float[] dest, int frames)
        {
            lock (gate)
            {
                float gain = Gain;
                for (int i = 0; i < frames; i++)
                {
                    long f = from + i;
                    int d = i * Channels;
                    if (f < 0 || f >= cleared || f <= cleared - ringFrames)
                        Array.Clear(dest, d, Channels);
                    else
                    {
                        int o = (int)(f % ringFrames) * Channels;
                        for (int c = 0; c < Channels; c++) dest[d + c] = ring[o + c] * gain;
                    }
                }
            }
        }
    }

    internal static class Endpoints
    {
        internal const string Variable = "NAUDIO_WASAPI_ENDPOINTS";
        static List<Endpoint>? all;
        static readonly object gate = new object();

        internal static IReadOnlyList<Endpoint> All
        {
            get { lock (gate) return all ??= Load(); }
        }

        internal static Endpoint Find(string id) =>
            All.FirstOrDefault(e => string.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase))
            ?? throw new System.Runtime.InteropServices.COMException("Element not found.", unchecked((int)0x80070490));

        static List<Endpoint> Load()
        {
            var path = Environment.GetEnvironmentVariable(Variable);
            if (string.IsNullOrEmpty(path)) return Defaults();
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var list = new List<Endpoint>();
            foreach (var e in doc.RootElement.EnumerateArray())
            {
                string Text(string name, string fallback) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : fallback;
                int Number(string name, int fallback) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : fallback;
                var flow = Text("flow", "render").Equals("capture", StringComparison.OrdinalIgnoreCase) ? DataFlow.Capture : DataFlow.Render;
                var state = Text("state", "active").ToLowerInvariant() switch
                {
                    "disabled" => DeviceState.Disabled,
                    "unplugged" => DeviceState.Unplugged,
                    "notpresent" => DeviceState.NotPresent,
                    _ => DeviceState.Active
                };
                bool isDefault = e.TryGetProperty("default", out var d) && d.ValueKind == JsonValueKind.True;
                list.Add(new Endpoint(Text("id", "{0.0." + (flow == DataFlow.Render ? 0 : 1) + ".00000000}.{" + Guid.NewGuid() + "}"),
                    Text("name", "Endpoint " + (list.Count + 1)), flow, Number("channels", 2), Number("rate", 48000), isDefault, state));
            }
            return list;
        }

        static List<Endpoint> Defaults()
        {
            string[] names =
            {
                "Speakers (Stand-in Audio)",
                "Headphones (Wireless Stereo Headset)",
                "Rear Left (USB Audio Device)",
                "Rear Right (USB Audio Device)",
                "Under Seat (USB Audio Device)",
                "Display Audio (HDMI Output)",
            };
            return names.Select((n, i) => new Endpoint($"{{0.0.0.00000000}}.{{5a1d0000-0000-4000-8000-00000000000{i + 1}}}",
                n, DataFlow.Render, 2, 48000, i == 0, DeviceState.Active)).ToList();
        }
    }

    /// <summary>Sample conversion between byte streams and the endpoints' float frames.</summary>
    internal static class Samples
    {
        internal static float[] ToFloats(NAudio.Wave.WaveFormat format, byte[] bytes, int count)
        {
            int bytesPer = format.BitsPerSample / 8;
            int n = count / bytesPer;
            var result = new float[n];
            bool isFloat = format.Encoding == NAudio.Wave.WaveFormatEncoding.IeeeFloat
                || format is NAudio.Wave.WaveFormatExtensible x && x.SubFormat == NAudio.Dmo.AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT;
            for (int i = 0; i < n; i++)
            {
                int o = i * bytesPer;
                result[i] = isFloat && bytesPer == 4 ? BitConverter.ToSingle(bytes, o)
                    : bytesPer == 2 ? BitConverter.ToInt16(bytes, o) / 32768f
                    : bytesPer == 3 ? ((bytes[o] << 8 | bytes[o + 1] << 16 | bytes[o + 2] << 24) >> 8) / 8388608f
                    : bytesPer == 4 ? BitConverter.ToInt32(bytes, o) / 2147483648f
                    : (bytes[o] - 128) / 128f;
            }
            return result;
        }

        internal static byte[] FromFloats(NAudio.Wave.WaveFormat format, float[] samples, int count)
        {
            int bytesPer = format.BitsPerSample / 8;
            var bytes = new byte[count * bytesPer];
            bool isFloat = format.Encoding == NAudio.Wave.WaveFormatEncoding.IeeeFloat
                || format is NAudio.Wave.WaveFormatExtensible x && x.SubFormat == NAudio.Dmo.AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT;
            for (int i = 0; i < count; i++)
            {
                float s = samples[i];
                int o = i * bytesPer;
                if (isFloat && bytesPer == 4) { BitConverter.GetBytes(s).CopyTo(bytes, o); continue; }
                double c = Math.Max(-1.0, Math.Min(1.0, s));
                if (bytesPer == 2) BitConverter.GetBytes((short)Math.Round(c * 32767)).CopyTo(bytes, o);
                else if (bytesPer == 3) { int v = (int)Math.Round(c * 8388607); bytes[o] = (byte)v; bytes[o + 1] = (byte)(v >> 8); bytes[o + 2] = (byte)(v >> 16); }
                else if (bytesPer == 4) BitConverter.GetBytes((int)Math.Round(c * 2147483647)).CopyTo(bytes, o);
                else bytes[o] = (byte)(128 + Math.Round(c * 127));
            }
            return bytes;
        }

        /// <summary>Maps interleaved frames from one channel count to another: mono feeds every channel, otherwise channels map by index.</summary>
        internal static float[] Remap(float[] samples, int frames, int from, int to)
        {
            if (from == to) return samples;
            var result = new float[frames * to];
            for (int f = 0; f < frames; f++)
                for (int c = 0; c < to; c++)
                    result[f * to + c] = from == 1 ? samples[f] : c < from ? samples[f * from + c] : 0f;
            return result;
        }
    }
}
