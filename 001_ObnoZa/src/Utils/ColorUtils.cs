using SkiaSharp;

namespace ObnoZa.Utils;

public static class ColorUtils
{
    public static SKColor ConvertToSkColor(this Color color) =>
        new((byte)(color.Red * 255), (byte)(color.Green * 255), (byte)(color.Blue * 255), (byte)(color.Alpha * 255));

    /// <summary>The colour's brightness as a percentage, the value of its brightest channel: #800000 gives 50.</summary>
    public static double GetBrightness(Color color) =>
        Math.Round(Math.Max(color.Red, Math.Max(color.Green, color.Blue)) * 100);
}
