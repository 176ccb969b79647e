/*
 * Encodes samples as a 16-bit PCM WAV image and reads the length of one back.
 */
namespace Sic.Core.Alerts;

public static class WavImage
{
    private const int HeaderLength = 44;

    /// <summary>The samples scaled so the loudest reaches <paramref name="peak"/>; silence stays silent.</summary>
    public static double[] Scale(double[] samples, double peak)
    {
        var loudest = samples.Length == 0 ? 0 : samples.Max(Math.Abs);
        return loudest == 0 ? samples : samples.Select(sample => sample * peak / loudest).ToArray();
    }

    /// <summary>A RIFF WAV image of interleaved samples in -1..1, written as 16-bit PCM.</summary>
    public static byte[] Write(double[] samples, int sampleRate, int channels)
    {
        var data = samples.Length * 2;
        var image = new byte[HeaderLength + data];
        using var writer = new BinaryWriter(new MemoryStream(image));
        writer.Write("RIFF"u8); writer.Write(36 + data); writer.Write("WAVE"u8);
        writer.Write("fmt "u8); writer.Write(16); writer.Write((short)1); writer.Write((short)channels);
        writer.Write(sampleRate); writer.Write(sampleRate * channels * 2); writer.Write((short)(channels * 2)); writer.Write((short)16);
        writer.Write("data"u8); writer.Write(data);
        foreach (var sample in samples) writer.Write((short)Math.Round(Math.Clamp(sample, -1, 1) * short.MaxValue));
        return image;
    }

    /// <summary>The length of a 16-bit PCM image in seconds, read from its header.</summary>
    public static double Seconds(byte[] image)
    {
        if (image.Length < HeaderLength) return 0;
        var byteRate = BitConverter.ToInt32(image, 28);
        return byteRate == 0 ? 0 : BitConverter.ToInt32(image, 40) / (double)byteRate;
    }
}
