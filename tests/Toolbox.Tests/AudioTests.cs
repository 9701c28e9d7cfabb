/*
 * Tests the audio modules and LoopAudio's WAV reader against synthetic signals written to a
 * temporary folder. xUnit creates a new instance for each test, so each test gets its own folder,
 * which Dispose removes. Beats builds a signal with a known tempo, and Wave builds WAV headers by
 * hand to reach formats and chunk layouts that Clip never writes.
 */
using System.Buffers.Binary;
using Toolbox.Core;

namespace Toolbox.Tests;

public sealed class AudioTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("toolbox-audio-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    static LoopAudio Beats(int rate, int seconds)
    {
        // A 440 Hz burst every half second: 120 BPM.
        float[] samples = new float[rate * seconds];
        for (int i = 0; i < samples.Length; i++)
        {
            // The phase restarts every rate / 2 samples. At 22050 Hz that is 11025 samples, or
            // half a second, so the bursts fall at 120 BPM. The exponential decay fades each burst
            // before the next one starts.
            double phase = (double)(i % (rate / 2)) / rate;
            samples[i] = (float)(0.6 * Math.Sin(2 * Math.PI * 440 * phase) * Math.Exp(-30 * phase));
        }
        return new LoopAudio(rate, 1, samples);
    }

    string Write(string name, byte[] bytes)
    {
        string path = Path.Combine(folder, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    [Fact]
    public void SampleDetectiveDescribesTheDemoAndAWavFile()
    {
        AudioReport demo = AudioModules.Run(AudioModules.Detective, []);
        Assert.Contains("100 BPM", demo.Summary);
        // Anything longer than 44 bytes means the preview holds samples beyond Clip's fixed
        // header.
        Assert.True(demo.PreviewA.Length > 44);

        // With gain 1 and the full length, Clip writes the whole signal as a 16-bit mono WAV.
        string path = Write("beats.wav", Beats(22050, 6).Clip(0, 22050 * 6, 1));
        string report = AudioModules.Run(AudioModules.Detective, [path]).ReportText();
        Assert.Contains("6.00 seconds · 1 channel(s)", report);
        Assert.Contains("120 BPM", report);
    }

    [Fact]
    public void SampleDetectiveRefusesTruncatedSilentAndMiscountedInput()
    {
        // 3 seconds at 8000 Hz is 24000 frames, so 44 + 48000 bytes. Dropping the last 100 bytes
        // leaves the data chunk shorter than its header says, which Read reports as incomplete.
        byte[] wav = Beats(8000, 3).Clip(0, 8000 * 3, 1);
        var truncated = Assert.Throws<InvalidDataException>(() => AudioModules.Run(AudioModules.Detective, [Write("cut.wav", wav[..^100])]));
        Assert.Contains("incomplete", truncated.Message);
        var silent = Assert.Throws<InvalidDataException>(() => AudioModules.Run(AudioModules.Detective, [Write("silent.wav", new LoopAudio(8000, 1, new float[8000]).Clip(0, 8000, 1))]));
        Assert.Contains("silent", silent.Message);
        // The text has no RIFF header, so Read refuses it.
        Assert.Throws<InvalidDataException>(() => AudioModules.Run(AudioModules.Detective, [Write("text.wav", "not a wave file"u8.ToArray())]));
        // The comparison needs two files, and one file is an argument error, not a data error.
        Assert.Throws<ArgumentException>(() => AudioModules.Run(AudioModules.Compare, [Write("one.wav", wav)]));
    }

    [Fact]
    public void MixAbFindsTheDemoOffsetAndChangedRegion()
    {
        AudioReport report = AudioModules.Run(AudioModules.Compare, []);
        Assert.Contains("B offset +200 ms", report.Summary);
        // The demo's changed region has to start somewhere between 8 and 15 inclusive.
        Assert.Contains(report.Differences, region => region.Start is >= 8 and <= 15);
        // Each difference region gets exactly one A/B preview pair.
        Assert.Equal(report.Differences.Count, report.RegionPreviews!.Count);
        Assert.NotNull(report.PreviewB);
        Assert.Contains("Region 1 · A ", report.ReportText());
    }

    [Fact]
    public void MixAbRefusesDifferentSampleRates()
    {
        string a = Write("a.wav", Beats(8000, 3).Clip(0, 8000 * 3, 1));
        string b = Write("b.wav", Beats(16000, 3).Clip(0, 16000 * 3, 1));
        // The two files are read without error, and the refusal comes only from comparing their
        // rates.
        var error = Assert.Throws<ArgumentException>(() => AudioModules.Run(AudioModules.Compare, [a, b]));
        Assert.Contains("same sample rate", error.Message);
    }

    [Fact]
    public void ReadsTwentyFourBitAndExtensibleFloatWithOtherChunks()
    {
        // 24-bit stereo PCM after a LIST chunk: one frame of (0.5, -0.25).
        byte[] pcm = Wave(1, 2, 24, 16, "LIST\u0002\0\0\0ab"u8.ToArray(), [0x00, 0x00, 0x40, 0x00, 0x00, 0xE0]);
        var (_, _, peak) = LoopAudio.Read(Write("pcm24.wav", pcm)).Measure(0, 1);
        Assert.Equal(0.5, peak, 6);
        // WAVE_FORMAT_EXTENSIBLE carrying IEEE float (sub-format code 3).
        byte[] sample = new byte[4];
        BinaryPrimitives.WriteSingleLittleEndian(sample, -0.75f);
        // With fmtSize 40, Wave places the sub-format code at fmt body offset 24. That is chunk
        // offset 32, where Read looks for it.
        LoopAudio extensible = LoopAudio.Read(Write("float.wav", Wave(0xFFFE, 1, 32, 40, [], sample, 3)));
        Assert.Equal((1, 1, 0.75), (extensible.Channels, extensible.Frames, extensible.Measure(0, 1).Peak));
        // Eight-bit PCM is neither of the accepted PCM widths, so Read refuses it at the data
        // chunk.
        Assert.Throws<InvalidDataException>(() => LoopAudio.Read(Write("pcm8.wav", Wave(1, 1, 8, 16, [], [0x80]))));
    }

    /// <summary>
    /// The RIFF size is written as 0, which Read never checks. The extra bytes go between the fmt
    /// and data chunks, so other chunk types can be placed there.
    /// </summary>
    static byte[] Wave(int format, int channels, int bits, int fmtSize, byte[] extra, byte[] data, int subFormat = 0)
    {
        using MemoryStream stream = new();
        using BinaryWriter writer = new(stream);
        writer.Write("RIFF"u8); writer.Write(0); writer.Write("WAVEfmt "u8); writer.Write(fmtSize);
        writer.Write((short)format); writer.Write((short)channels); writer.Write(8000); writer.Write(8000 * channels * bits / 8);
        writer.Write((short)(channels * bits / 8)); writer.Write((short)bits);
        if (fmtSize == 40) { writer.Write((short)22); writer.Write((short)bits); writer.Write(0); writer.Write((short)subFormat); writer.Write(new byte[14]); }
        writer.Write(extra); writer.Write("data"u8); writer.Write(data.Length); writer.Write(data);
        return stream.ToArray();
    }
}
