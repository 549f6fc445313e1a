/*
 * Delays an audio stream by an adjustable amount, using a byte ring that holds one second plus one
 * frame of audio. SetDelay may be called from any thread: it only posts a pending value, and the
 * next Read applies it before passing the source's bytes through the ring.
 */
using System.Diagnostics; using System.Text.Json; using DropFlip.Services; using CalvaTo.Licensing;
namespace CalvaTo;
internal sealed class CalibratedDelayProvider : NAudio.Wave.IWaveProvider
{
 internal const int MaxMs = 1000; readonly NAudio.Wave.IWaveProvider source; readonly byte[] ring; int write, delayBytes, pendingBytes = -1;
 internal CalibratedDelayProvider(NAudio.Wave.IWaveProvider source, int milliseconds) { this.source = source; ring = new byte[checked((source.WaveFormat.SampleRate*MaxMs/MaxMs+1)*source.WaveFormat.BlockAlign)]; delayBytes = BytesFor(milliseconds); }
 public NAudio.Wave.WaveFormat WaveFormat => source.WaveFormat;
 /// <summary>
 /// Converts clamped milliseconds to whole frames, then to bytes. For example, 250 ms at 48000 Hz
 /// with 8-byte frames gives 12000 frames, which is 96000 bytes.
 /// </summary>
 int BytesFor(int milliseconds) => checked(source.WaveFormat.SampleRate*Math.Clamp(milliseconds,0,MaxMs)/MaxMs*source.WaveFormat.BlockAlign);
 internal int DelayBytes => Volatile.Read(ref delayBytes);
 internal void SetDelay(int milliseconds) => Volatile.Write(ref pendingBytes, BytesFor(milliseconds));
 public int Read(byte[] buffer, int offset, int count)
 {
  int read = source.Read(buffer, offset, count), pending = Interlocked.Exchange(ref pendingBytes, -1);
  // A pending value of -1 means no change. When the delay grows, the ring span that becomes
  // audible is zeroed, so silence plays rather than stale audio.
  if (pending >= 0 && pending != delayBytes) { if (pending > delayBytes) Clear(write - pending, pending - delayBytes); Volatile.Write(ref delayBytes, pending); }
  int capacity = ring.Length, read5 = write - delayBytes; if (read5 < 0) read5 += capacity;
  for (int i = 0; i < read; i++)
  { ring[write] = buffer[offset+i]; buffer[offset+i] = ring[read5]; if (++write == capacity) write = 0; if (++read5 == capacity) read5 = 0; }
  return read;
 }
 void Clear(int from, int length) { int capacity = ring.Length; if (from < 0) from += capacity; int first = Math.Min(length, capacity - from); Array.Clear(ring, from, first); if (length > first) Array.Clear(ring, 0, length-first); }
}
