using Concentus;
using NAudio.Wave;
using VALBEREL.Services;
using Xunit;

namespace VALBEREL.Tests;

public class AudioProcessorTests
{
    // 1 с синуса 440 Гц, PCM16 моно
    private static byte[] SineWav(int rate, float amplitude)
    {
        using var ms = new MemoryStream();
        using (var writer = new WaveFileWriter(ms, new WaveFormat(rate, 16, 1)))
            for (int i = 0; i < rate; i++)
                writer.WriteSample(amplitude * MathF.Sin(2 * MathF.PI * 440 * i / rate));
        return ms.ToArray();
    }

    private static float Peak(byte[] wav)
    {
        using var reader = new WaveFileReader(new MemoryStream(wav));
        var buf = new byte[reader.Length];
        reader.ReadExactly(buf);
        int peak = 0;
        for (int i = 0; i + 1 < buf.Length; i += 2) peak = Math.Max(peak, Math.Abs((int)BitConverter.ToInt16(buf, i)));
        return peak / 32768f;
    }

    // Пакеты Opus из страниц Ogg (без OpusHead и OpusTags)
    private static List<byte[]> OggPackets(byte[] ogg)
    {
        var packets = new List<byte[]>();
        var current = new List<byte>();
        for (int pos = 0; pos < ogg.Length;)
        {
            int segments = ogg[pos + 26], data = pos + 27 + segments;
            for (int s = 0; s < segments; s++)
            {
                int len = ogg[pos + 27 + s];
                current.AddRange(ogg.AsSpan(data, len).ToArray());
                data += len;
                if (len < 255) { packets.Add(current.ToArray()); current.Clear(); }
            }
            pos = data;
        }
        return packets.Skip(2).ToList();
    }

    [Fact]
    public void NormalizingQuietRecordingRaisesPeak()
    {
        byte[] quiet = SineWav(16000, 0.05f);
        byte[] normalized = AudioProcessor.NormalizeWavAudio(quiet);

        Assert.True(Peak(normalized) > 0.5f, $"peak {Peak(normalized)}");
        Assert.True(AudioProcessor.LastNormalizationGainDb > 10, $"gain {AudioProcessor.LastNormalizationGainDb}");
    }

    [Fact]
    public void ConvertsWavToOggOpusOfSameDuration()
    {
        byte[]? ogg = AudioProcessor.ConvertWavToOpus(SineWav(16000, 0.5f));

        Assert.NotNull(ogg);
        Assert.Equal("OggS", System.Text.Encoding.ASCII.GetString(ogg, 0, 4));
        var decoder = OpusCodecFactory.CreateDecoder(16000, 1);
        var pcm = new short[16000];
        int samples = OggPackets(ogg).Sum(p => decoder.Decode(p, pcm, pcm.Length));
        Assert.InRange(samples, 16000, 16000 + 320);

        Assert.Null(AudioProcessor.ConvertWavToOpus(SineWav(44100, 0.5f)));
    }
}
