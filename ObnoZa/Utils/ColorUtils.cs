using SkiaSharp;

namespace ObnoZa.Utils;

public static class ColorUtils
{
    public static SKColor ConvertToSkColor(this Color color) =>
        new((byte)(color.Red * 255), (byte)(color.Green * 255), (byte)(color.Blue * 255), (byte)(color.Alpha * 255));

    /// <summary>The colour's brightness as a percentage, the value of its brightest channel: #800000 gives 50.</summary>
    public static double GetBrightness(Color color) =>
        Math.Round(Math.Max(color.Red, Math.Max(color.Green, color.Blue)) * 100);

    /// <summary>
    /// The most common colour of the image (its first frame for a GIF): opaque pixels are sampled
    /// on a grid of at most 64×64, counted in buckets of 32 levels per channel, and the fullest
    /// bucket's average is returned. Black when the file can't be decoded or has no opaque pixel.
    /// </summary>
    public static Color GetDominantColor(string imagePath)
    {
        using var bitmap = SKBitmap.Decode(imagePath);
        if (bitmap == null)
            return Colors.Black;

        var buckets = new Dictionary<int, (int Count, long R, long G, long B)>();
        var step = Math.Max(1, Math.Max(bitmap.Width, bitmap.Height) / 64);
        for (var y = 0; y < bitmap.Height; y += step)
        {
            for (var x = 0; x < bitmap.Width; x += step)
            {
                var p = bitmap.GetPixel(x, y);
                if (p.Alpha < 128)
                    continue;
                var key = (p.Red >> 5) << 6 | (p.Green >> 5) << 3 | p.Blue >> 5;
                var b = buckets.GetValueOrDefault(key);
                buckets[key] = (b.Count + 1, b.R + p.Red, b.G + p.Green, b.B + p.Blue);
            }
        }

        if (buckets.Count == 0)
            return Colors.Black;
        var best = buckets.Values.MaxBy(b => b.Count);
        return Color.FromRgb((int)(best.R / best.Count), (int)(best.G / best.Count), (int)(best.B / best.Count));
    }
}
