// Stands in for SkiaSharp.Views.Maui.SKPaintSurfaceEventArgs.
namespace SkiaSharp.Views.Maui;

public class SKPaintSurfaceEventArgs(SKSurface surface, SKImageInfo info) : EventArgs
{
    public SKSurface Surface { get; } = surface;

    public SKImageInfo Info { get; } = info;
}
