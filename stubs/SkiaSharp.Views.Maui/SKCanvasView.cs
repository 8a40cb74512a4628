// Stands in for SkiaSharp.Views.Maui.Controls.SKCanvasView. With no renderer, a repaint draws at once
// into a raster SKSurface of the view's laid-out size (one pixel per unit); an unsized view paints nothing.
namespace SkiaSharp.Views.Maui.Controls;

public class SKCanvasView : View
{
    public event EventHandler<SKPaintSurfaceEventArgs>? PaintSurface;

    public void InvalidateSurface()
    {
        if (Width <= 0 || Height <= 0)
            return;
        var info = new SKImageInfo((int)Width, (int)Height);
        using var surface = SKSurface.Create(info);
        OnPaintSurface(new SKPaintSurfaceEventArgs(surface, info));
    }

    protected virtual void OnPaintSurface(SKPaintSurfaceEventArgs e) => PaintSurface?.Invoke(this, e);

    protected override void OnSizeAllocated(double width, double height)
    {
        base.OnSizeAllocated(width, height);
        InvalidateSurface();
    }
}
