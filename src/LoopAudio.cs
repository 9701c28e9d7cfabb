using System.Buffers.Binary;

namespace Toolbox.Core;

/// <summary>
/// Interleaved samples in the range -1 to 1, read from a WAV file and clipped back to 16-bit WAV.
/// </summary>
public sealed class LoopAudio(int rate, int channels, float[] samples)
{
    public int Rate => rate;
    public int Channels => channels;
    public int Frames => samples.Length / channels;
    public double Seconds => (double)Frames / rate;

    /// <summary>
    /// Reads RIFF/WAVE with 16- or 24-bit PCM or 32-bit float samples, also inside
    /// WAVE_FORMAT_EXTENSIBLE; chunks other than fmt and data are skipped.
    /// </summary>
    public static LoopAudio Read(string path)
    {
        byte[] bytes = File.ReadAllBytes(path);
        if (bytes.Length < 12 || !bytes.AsSpan(0, 4).SequenceEqual("RIFF"u8) || !bytes.AsSpan(8, 4).SequenceEqual("WAVE"u8))
            throw new InvalidDataException("Choose a WAV file.");
        int format = 0, channels = 0, rate = 0, bits = 0;
        for (long position = 12; position + 8 <= bytes.Length;)
        {
            ReadOnlySpan<byte> chunk = bytes.AsSpan((int)position);
            long size = BinaryPrimitives.ReadUInt32LittleEndian(chunk[4..]);
            if (position + 8 + size > bytes.Length)
                throw new InvalidDataException("The WAV file is incomplete: a chunk stops before the size its header gives.");
            if (chunk[..4].SequenceEqual("fmt "u8) && size >= 16)
            {
                format = BinaryPrimitives.ReadUInt16LittleEndian(chunk[8..]);
                channels = BinaryPrimitives.ReadUInt16LittleEndian(chunk[10..]);
                rate = BinaryPrimitives.ReadInt32LittleEndian(chunk[12..]);
                bits = BinaryPrimitives.ReadUInt16LittleEndian(chunk[22..]);
                // WAVE_FORMAT_EXTENSIBLE keeps the real format code in the first two bytes of its
                // sub-format GUID.
                if (format == 0xFFFE && size >= 40) format = BinaryPrimitives.ReadUInt16LittleEndian(chunk[32..]);
            }
            else if (chunk[..4].SequenceEqual("data"u8))
            {
                if (channels == 0 || rate <= 0 || !(format == 1 && bits is 16 or 24 || format == 3 && bits == 32))
                    throw new InvalidDataException("Choose a 16- or 24-bit PCM or 32-bit float WAV file.");
                return new LoopAudio(rate, channels, Decode(chunk.Slice(8, (int)size), bits));
            }
            // Chunks are padded to an even length.
            position += 8 + size + (size & 1);
        }
        throw new InvalidDataException("The WAV file is incomplete: it has no data chunk.");
    }

    static float[] Decode(ReadOnlySpan<byte> data, int bits)
    {
        int width = bits / 8;
        float[] result = new float[data.Length / width];
        for (int i = 0; i < result.Length; i++)
        {
            ReadOnlySpan<byte> sample = data.Slice(i * width, width);
            result[i] = bits switch
            {
                16 => BinaryPrimitives.ReadInt16LittleEndian(sample) / 32768f,
                24 => (sample[0] | sample[1] << 8 | (sbyte)sample[2] << 16) / 8388608f,
                _ => BinaryPrimitives.ReadSingleLittleEndian(sample)
            };
        }
        return result;
    }

    /// <summary>
    /// Measures frames [start, start + length) with channels averaged. Brightness is the RMS of the
    /// sample-to-sample differences over twice the RMS, and 0 for silence; Peak is the largest
    /// absolute sample of any channel.
    /// </summary>
    public (double Rms, double Brightness, double Peak) Measure(int start, int length)
    {
        double power = 0, change = 0, peak = 0, previous = 0;
        for (int frame = start; frame < start + length; frame++)
        {
            double value = 0;
            for (int channel = 0; channel < channels; channel++)
            {
                float sample = samples[frame * channels + channel];
                value += sample;
                peak = Math.Max(peak, Math.Abs(sample));
            }
            value /= channels;
            power += value * value;
            if (frame > start) change += (value - previous) * (value - previous);
            previous = value;
        }
        double rms = Math.Sqrt(power / Math.Max(length, 1));
        double brightness = rms > 0 ? Math.Sqrt(change / Math.Max(length - 1, 1)) / (2 * rms) : 0;
        return (rms, brightness, peak);
    }

    /// <summary>
    /// Returns frames [start, start + length) times gain, clamped, as a 16-bit PCM WAV with the
    /// canonical 44-byte header.
    /// </summary>
    public byte[] Clip(int start, int length, double gain)
    {
        int count = length * channels;
        byte[] wav = new byte[44 + count * 2];
        Span<byte> span = wav;
        "RIFF"u8.CopyTo(span);
        BinaryPrimitives.WriteInt32LittleEndian(span[4..], 36 + count * 2);
        "WAVEfmt "u8.CopyTo(span[8..]);
        BinaryPrimitives.WriteInt32LittleEndian(span[16..], 16);
        BinaryPrimitives.WriteInt16LittleEndian(span[20..], 1);
        BinaryPrimitives.WriteInt16LittleEndian(span[22..], (short)channels);
        BinaryPrimitives.WriteInt32LittleEndian(span[24..], rate);
        BinaryPrimitives.WriteInt32LittleEndian(span[28..], rate * channels * 2);
        BinaryPrimitives.WriteInt16LittleEndian(span[32..], (short)(channels * 2));
        BinaryPrimitives.WriteInt16LittleEndian(span[34..], 16);
        "data"u8.CopyTo(span[36..]);
        BinaryPrimitives.WriteInt32LittleEndian(span[40..], count * 2);
        for (int i = 0; i < count; i++)
            BinaryPrimitives.WriteInt16LittleEndian(span[(44 + i * 2)..], (short)Math.Round(Math.Clamp(samples[start * channels + i] * gain, -1, 1) * 32767));
        return wav;
    }

    /// <summary>
    /// Averages the channels and resamples by linear interpolation, as the speech recogniser
    /// wants mono at its own rate.
    /// </summary>
    public LoopAudio Mono(int targetRate)
    {
        double[] mono = new double[Frames];
        for (int frame = 0; frame < mono.Length; frame++)
            mono[frame] = Enumerable.Range(frame * channels, channels).Average(index => samples[index]);
        float[] result = new float[(int)((long)Frames * targetRate / rate)];
        for (int i = 0; i < result.Length; i++)
        {
            double position = (double)i * rate / targetRate;
            int frame = (int)position;
            double next = frame + 1 < mono.Length ? mono[frame + 1] : mono[frame];
            result[i] = (float)(mono[frame] + (next - mono[frame]) * (position - frame));
        }
        return new LoopAudio(targetRate, 1, result);
    }
}
