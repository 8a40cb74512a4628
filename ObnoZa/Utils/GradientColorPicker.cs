using SkiaSharp;

namespace ObnoZa.Utils;

/// <summary>
/// Samples colour gradients the way the colour pickers draw them.
/// </summary>
public static class GradientColorPicker
{
    /// <summary>
    /// The colour at <paramref name="point"/> of a horizontal linear gradient that spreads
    /// <paramref name="colors"/> evenly over 0..<paramref name="width"/>, read back from a pixel
    /// drawn with that shader.
    /// </summary>
    public static SKColor ColorFromShader(SKPoint point, float width, List<SKColor> colors)
    {
        using var bitmap = new SKBitmap(1, 1);
        using var canvas = new SKCanvas(bitmap);
        using var shader = SKShader.CreateLinearGradient(new SKPoint(0, 0), new SKPoint(width, 0), colors.ToArray(), SKShaderTileMode.Clamp);
        using var paint = new SKPaint { Shader = shader };
        // The pixel's centre lies on the point.
        canvas.Translate(0.5f - point.X, 0);
        canvas.DrawRect(point.X - 0.5f, 0, 1, 1, paint);
        return bitmap.GetPixel(0, 0);
    }
}
