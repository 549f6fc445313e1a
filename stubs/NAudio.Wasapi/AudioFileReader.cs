// Stand-in for NAudio's AudioFileReader (in the NAudio package, which does not restore here):
// reads WAV files through NAudio.Core's WaveFileReader and delivers 32-bit float samples.
using System;
using NAudio.Wave.SampleProviders;

namespace NAudio.Wave
{
    public class AudioFileReader : WaveStream, ISampleProvider
    {
        readonly WaveFileReader reader;
        readonly ISampleProvider samples;
        readonly int sourceBytesPerSample;
        readonly object lockObject = new object();

        public AudioFileReader(string fileName)
        {
            FileName = fileName;
            reader = new WaveFileReader(fileName);
            sourceBytesPerSample = reader.WaveFormat.BitsPerSample / 8;
            samples = reader.ToSampleProvider();
            WaveFormat = samples.WaveFormat;
            Length = reader.Length / sourceBytesPerSample * 4;
        }

        public string FileName { get; }

        public override WaveFormat WaveFormat { get; }

        public override long Length { get; }

        public override long Position
        {
            get => reader.Position / sourceBytesPerSample * 4;
            set { lock (lockObject) reader.Position = value / 4 * sourceBytesPerSample; }
        }

        public float Volume { get; set; } = 1f;

        public override int Read(byte[] buffer, int offset, int count)
        {
            var floats = new float[count / 4];
            int read = Read(floats, 0, floats.Length);
            Buffer.BlockCopy(floats, 0, buffer, offset, read * 4);
            return read * 4;
        }

        public int Read(float[] buffer, int offset, int count)
        {
            lock (lockObject)
            {
                int read = samples.Read(buffer, offset, count);
                if (Volume != 1f)
                    for (int i = 0; i < read; i++) buffer[offset + i] *= Volume;
                return read;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) reader.Dispose();
            base.Dispose(disposing);
        }
    }
}
