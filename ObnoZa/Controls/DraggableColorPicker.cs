/*
 * Paints a gradient field with SkiaSharp and keeps a picked colour in step with a ring position
 * stored as 0..1 fractions. Pointer presses and moves write those fractions. Any change of
 * position, colour list, direction or style runs OnPickerChanged. OnPickerChanged recomputes the
 * colour from the same base colours, redraws, and raises PickedColorChanged only when the colour
 * actually differs. Changes to ring size or border only redraw.
 */
using System.Collections;
using ObnoZa.Utils;
using SkiaSharp;
using SkiaSharp.Views.Maui;
using SkiaSharp.Views.Maui.Controls;

namespace ObnoZa.Controls;

/// <summary>
/// Horizontal lays the base colours out left to right and Vertical top to bottom; in the shaded
/// style the shade then runs along the other axis.
/// </summary>
public enum ColorFlowDirection { Horizontal, Vertical }

/// <summary>HueOnlyStyle: the base colours alone. ShadeToHueStyle: black across the other axis, up to the base colours.</summary>
public enum ColorSpectrumStyle { HueOnlyStyle, ShadeToHueStyle }

/// <summary>
/// A colour field: the base colours flow along one axis; a pointer ring, placed in units of the
/// field (0..1 on each axis) and dragged with the pointer, picks the colour under it.
/// </summary>
public class DraggableColorPicker : SKCanvasView
{
    // Resolution of the gradient sampled along the flow axis.
    private const float SampleWidth = 1000;

    /// <summary>
    /// The default list starts and ends with red, so the hue wraps around. Entries may be Color
    /// objects or anything whose ToString Color.Parse accepts.
    /// </summary>
    public static readonly BindableProperty BaseColorListProperty = BindableProperty.Create(nameof(BaseColorList), typeof(IEnumerable), typeof(DraggableColorPicker),
        new[] { "#ff0000", "#ffff00", "#00ff00", "#00ffff", "#0000ff", "#ff00ff", "#ff0000" }, propertyChanged: OnPickerChanged);
    public IEnumerable BaseColorList
    {
        get => (IEnumerable)GetValue(BaseColorListProperty);
        set => SetValue(BaseColorListProperty, value);
    }

    public static readonly BindableProperty ColorFlowDirectionProperty = BindableProperty.Create(nameof(ColorFlowDirection), typeof(ColorFlowDirection), typeof(DraggableColorPicker), ColorFlowDirection.Horizontal, propertyChanged: OnPickerChanged);
    public ColorFlowDirection ColorFlowDirection
    {
        get => (ColorFlowDirection)GetValue(ColorFlowDirectionProperty);
        set => SetValue(ColorFlowDirectionProperty, value);
    }

    public static readonly BindableProperty ColorSpectrumStyleProperty = BindableProperty.Create(nameof(ColorSpectrumStyle), typeof(ColorSpectrumStyle), typeof(DraggableColorPicker), ColorSpectrumStyle.HueOnlyStyle, propertyChanged: OnPickerChanged);
    public ColorSpectrumStyle ColorSpectrumStyle
    {
        get => (ColorSpectrumStyle)GetValue(ColorSpectrumStyleProperty);
        set => SetValue(ColorSpectrumStyleProperty, value);
    }

    /// <summary>
    /// Two-way, so a bound view model sees where a drag left the ring. The default of 0.5 puts the
    /// ring at the centre.
    /// </summary>
    public static readonly BindableProperty PointerRingPositionXUnitsProperty = BindableProperty.Create(nameof(PointerRingPositionXUnits), typeof(double), typeof(DraggableColorPicker), 0.5, BindingMode.TwoWay, propertyChanged: OnPickerChanged);
    public double PointerRingPositionXUnits
    {
        get => (double)GetValue(PointerRingPositionXUnitsProperty);
        set => SetValue(PointerRingPositionXUnitsProperty, value);
    }

    public static readonly BindableProperty PointerRingPositionYUnitsProperty = BindableProperty.Create(nameof(PointerRingPositionYUnits), typeof(double), typeof(DraggableColorPicker), 0.5, BindingMode.TwoWay, propertyChanged: OnPickerChanged);
    public double PointerRingPositionYUnits
    {
        get => (double)GetValue(PointerRingPositionYUnitsProperty);
        set => SetValue(PointerRingPositionYUnitsProperty, value);
    }

    /// <summary>Ring diameter as a fraction of the field's shorter side.</summary>
    public static readonly BindableProperty PointerRingDiameterUnitsProperty = BindableProperty.Create(nameof(PointerRingDiameterUnits), typeof(double), typeof(DraggableColorPicker), 0.6, propertyChanged: (b, _, _) => ((DraggableColorPicker)b).InvalidateSurface());
    public double PointerRingDiameterUnits
    {
        get => (double)GetValue(PointerRingDiameterUnitsProperty);
        set => SetValue(PointerRingDiameterUnitsProperty, value);
    }

    /// <summary>Ring border as a fraction of the ring diameter.</summary>
    public static readonly BindableProperty PointerRingBorderUnitsProperty = BindableProperty.Create(nameof(PointerRingBorderUnits), typeof(double), typeof(DraggableColorPicker), 0.3, propertyChanged: (b, _, _) => ((DraggableColorPicker)b).InvalidateSurface());
    public double PointerRingBorderUnits
    {
        get => (double)GetValue(PointerRingBorderUnitsProperty);
        set => SetValue(PointerRingBorderUnitsProperty, value);
    }

    public event EventHandler<PickedColorChangedEventArgs>? PickedColorChanged;

    /// <summary>
    /// Holds the last computed colour so OnPickerChanged can compare it with the new one and skip
    /// events when nothing changed.
    /// </summary>
    private Color _pickedColor;
    private bool _isDragging;

    public DraggableColorPicker()
    {
        // Computed here because property callbacks do not fire for default values; without this
        // line, _pickedColor would stay unset until the first change.
        _pickedColor = ColorAt(PointerRingPositionXUnits, PointerRingPositionYUnits);
        var pointer = new PointerGestureRecognizer();
        // A press moves the ring at once and starts a drag. Moves are ignored unless a drag is
        // active, and both release and leaving the view end it.
        pointer.PointerPressed += (_, e) => { _isDragging = true; MovePointerRing(e.GetPosition(this)); };
        pointer.PointerMoved += (_, e) => { if (_isDragging) MovePointerRing(e.GetPosition(this)); };
        pointer.PointerReleased += (_, _) => _isDragging = false;
        pointer.PointerExited += (_, _) => _isDragging = false;
        GestureRecognizers.Add(pointer);
    }

    private void MovePointerRing(Point? position)
    {
        // Skips the move while there is no pointer position or the view has no size yet, which
        // also avoids dividing by zero.
        if (position is not { } p || Width <= 0 || Height <= 0)
            return;
        // Example: a pointer at (150, 20) on a 300 by 100 view gives X 0.5 and Y 0.2, and a point
        // past an edge clamps to 0 or 1. Each of the two assignments runs OnPickerChanged
        // separately, so one move can raise PickedColorChanged twice.
        PointerRingPositionXUnits = Math.Clamp(p.X / Width, 0, 1);
        PointerRingPositionYUnits = Math.Clamp(p.Y / Height, 0, 1);
    }

    private static void OnPickerChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var picker = (DraggableColorPicker)bindable;
        var oldColor = picker._pickedColor;
        picker._pickedColor = picker.ColorAt(picker.PointerRingPositionXUnits, picker.PointerRingPositionYUnits);
        picker.InvalidateSurface();
        if (!picker._pickedColor.Equals(oldColor))
            picker.PickedColorChanged?.Invoke(picker, new PickedColorChangedEventArgs(oldColor, picker._pickedColor));
    }

    /// <summary>
    /// A null list yields no colours; each entry becomes an SKColor for both painting and sampling.
    /// </summary>
    private List<SKColor> BaseColors() =>
        (BaseColorList?.Cast<object>() ?? []).Select(c => (c as Color ?? Color.Parse(c.ToString())).ToSKColor()).ToList();

    /// <summary>The colour drawn at (x, y) in field units.</summary>
    private Color ColorAt(double x, double y)
    {
        var vertical = ColorFlowDirection == ColorFlowDirection.Vertical;
        var along = (float)Math.Clamp(vertical ? y : x, 0, 1);
        var across = (float)Math.Clamp(vertical ? x : y, 0, 1);
        // Asks GradientColorPicker.ColorFromShader for the colour at along times SampleWidth on a
        // strip SampleWidth wide built from the base colours; for example, along 0.25 samples
        // point 250.
        var color = GradientColorPicker.ColorFromShader(new SKPoint(along * SampleWidth, 0), SampleWidth, BaseColors()).ToMauiColor();
        // Shade: from black at 0 to the base colour at 1 across the flow.
        return ColorSpectrumStyle == ColorSpectrumStyle.ShadeToHueStyle
            ? new Color(color.Red * across, color.Green * across, color.Blue * across)
            : color;
    }

    protected override void OnPaintSurface(SKPaintSurfaceEventArgs e)
    {
        var canvas = e.Surface.Canvas;
        // These are surface pixels, not the view units MovePointerRing divides by; storing the
        // position as fractions keeps the two in agreement.
        float w = e.Info.Width, h = e.Info.Height;
        var vertical = ColorFlowDirection == ColorFlowDirection.Vertical;
        canvas.Clear();
        // The hue gradient spans the full flow axis, and Clamp tiling holds the end colours at the
        // edges.
        using (var paint = new SKPaint { Shader = SKShader.CreateLinearGradient(new SKPoint(0, 0), vertical ? new SKPoint(0, h) : new SKPoint(w, 0), BaseColors().ToArray(), SKShaderTileMode.Clamp) })
            canvas.DrawRect(0, 0, w, h, paint);
        if (ColorSpectrumStyle == ColorSpectrumStyle.ShadeToHueStyle)
        {
            // Black at the start of the cross axis fades to transparent, so pixels at across 0 are
            // black and at 1 show the pure base colour.
            using var shade = new SKPaint { Shader = SKShader.CreateLinearGradient(new SKPoint(0, 0), vertical ? new SKPoint(w, 0) : new SKPoint(0, h), [SKColors.Black, SKColors.Transparent], SKShaderTileMode.Clamp) };
            canvas.DrawRect(0, 0, w, h, shade);
        }

        // Example: a 300 by 100 surface with the defaults 0.6 and 0.3 gives diameter 60 and border
        // 18. The circle radius is then (60 - 18) / 2 = 21, and since the stroke is centred on
        // that radius, the ring's outer edge lands at 30, half the diameter.
        var diameter = (float)PointerRingDiameterUnits * Math.Min(w, h);
        // A zero or negative diameter leaves the field without a ring.
        if (diameter <= 0)
            return;
        var border = (float)PointerRingBorderUnits * diameter;
        using var ring = new SKPaint { Style = SKPaintStyle.Stroke, StrokeWidth = border, Color = SKColors.White, IsAntialias = true };
        canvas.DrawCircle((float)PointerRingPositionXUnits * w, (float)PointerRingPositionYUnits * h, (diameter - border) / 2, ring);
    }
}
