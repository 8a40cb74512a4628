// Stands in for SkiaSharp.Views.Maui.Extensions: colour conversions between SkiaSharp and MAUI.
using Microsoft.Maui.Graphics;

namespace SkiaSharp.Views.Maui;

public static class Extensions
{
    public static Color ToMauiColor(this SKColor color)
        => new(color.Red / 255f, color.Green / 255f, color.Blue / 255f, color.Alpha / 255f);

    public static SKColor ToSKColor(this Color color)
        => new((byte)(color.Red * 255), (byte)(color.Green * 255), (byte)(color.Blue * 255), (byte)(color.Alpha * 255));
}
