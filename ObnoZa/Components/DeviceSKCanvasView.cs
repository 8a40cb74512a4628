/*
 * Fills the whole surface with a sweep gradient built from the first seven colors in Leds, with an
 * optional blur. Changing Leds or BlurRadius invalidates the surface, which leads to a repaint in
 * OnPaintSurface. Only assigning a different list counts as a change; editing the current list in
 * place does not trigger a redraw.
 */
using System.Runtime.CompilerServices;
using SkiaSharp;
using SkiaSharp.Views.Maui;
using SkiaSharp.Views.Maui.Controls;

namespace ObnoZa.Components;

public class DeviceSKCanvasView : SKCanvasView
{
    public static readonly BindableProperty LedsProperty =
        BindableProperty.Create(
            nameof(Leds),
            typeof(List<SKColor>),
            typeof(DeviceSKCanvasView),
            null,
            propertyChanged: RedrawCanvas);

    public static readonly BindableProperty BlurRadiusProperty =
       BindableProperty.Create(
           nameof(BlurRadius),
           typeof(float),
           typeof(DeviceSKCanvasView),
           0f,
           BindingMode.TwoWay,
           propertyChanged: RedrawCanvas);

    public List<SKColor> Leds
    {
        get => (List<SKColor>)GetValue(LedsProperty);
        set => SetValue(LedsProperty, value);
    }

    public float BlurRadius
    {
        get => (float)GetValue(BlurRadiusProperty);
        set => SetValue(BlurRadiusProperty, value);
    }

    private static void RedrawCanvas(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is DeviceSKCanvasView canvasView)
        {
            canvasView.InvalidateSurface();
        }
    }

    protected override void OnPaintSurface(SKPaintSurfaceEventArgs e)
    {
        var canvas = e.Surface.Canvas;
        // The canvas is cleared before the count check, so a null list or one with fewer than
        // seven colors leaves the surface blank. Entries past index 6 are ignored.
        canvas.Clear();

        if (Leds == null || Leds.Count < 7)
            return;

        using var paint = new SKPaint
        {
            IsAntialias = true
        };

        // The transparent stops at both ends make the gradient fade out where the sweep starts and
        // ends.
        SKColor[] colors = [
            SKColors.Transparent, // Left-most
            Leds[0],
            Leds[1],
            Leds[2],
            Leds[3],
            Leds[4],
            Leds[5],
            Leds[6],
            SKColors.Transparent // Right-most
        ];

        // These positions pair one-to-one with the nine colors. The LEDs sit between 0.15 and
        // 0.85, spaced 0.10 apart in the middle and 0.15 apart at the outer steps.
        float[] positions = [
            0.0f,
            0.15f,
            0.30f,
            0.40f,
            0.50f,
            0.60f,
            0.70f,
            0.85f,
            1.0f
            ];

        // The sweep is centred on the surface and runs from 90 to 450 degrees, one full turn. With
        // Skia's y-down axis, 90 degrees points down, so the transparent seam sits at the bottom
        // and Leds[3], at position 0.5 (270 degrees), sits at the top.
        using var shader = SKShader.CreateSweepGradient(
            new SKPoint(e.Info.Width / 2f, e.Info.Height / 2f),
            colors,
            positions,
            SKShaderTileMode.Repeat,
            90,
            450
        );

        paint.Shader = shader;

        // The blur uses the same sigma on both axes. A BlurRadius of zero or less gives a null
        // filter, which the using declaration accepts.
        using var blurFilter = BlurRadius > 0
            ? SKImageFilter.CreateBlur(BlurRadius, BlurRadius)
            : null;

        if (blurFilter != null)
            paint.ImageFilter = blurFilter;

        // DrawPaint covers the entire canvas with the shader, and no shape bounds the fill.
        canvas.DrawPaint(paint);
    }


}
