/*
 * Keeps the chosen colour as a hue in degrees plus saturation and value as 0..1 fractions, and
 * draws two SkiaSharp canvases from those numbers. A drag on either canvas updates the matching
 * HSV part, and a valid hex entry goes through SelectedColor. Both paths end in Select, which
 * updates the preview and hex text, redraws, and raises ColorChanged. ConnectCanvases attaches the
 * canvas painting, DisconnectCanvases detaches it, and Loaded attaches it again.
 */
using ObnoZa.Resources.Strings;
using SkiaSharp;
using SkiaSharp.Views.Maui;
using SkiaSharp.Views.Maui.Controls;

namespace ObnoZa.Controls;

/// <summary>
/// An HSV colour picker: a saturation (left to right) and brightness (top to bottom) field for the
/// current hue, a hue strip (0..360 degrees, left to right), a preview and a hex entry.
/// </summary>
public class HsvColorPicker : ContentView
{
    private readonly SKCanvasView _fieldCanvas = new() { HeightRequest = 160 };
    private readonly SKCanvasView _hueCanvas = new() { HeightRequest = 16 };
    private readonly BoxView _preview = new() { WidthRequest = 32, HeightRequest = 32, CornerRadius = 4 };
    /// <summary>
    /// Seven characters fit a '#' followed by six hex digits.
    /// </summary>
    private readonly Entry _hexEntry = new() { MaxLength = 7, WidthRequest = 100, Placeholder = "#FF0000" };
    /// <summary>
    /// Hue 0 with full saturation and value matches the red start colour.
    /// </summary>
    private float _hue, _saturation = 1, _value = 1;
    private SKColor _selectedColor = SKColors.Red;

    public event EventHandler<Color>? ColorChanged;

    /// <summary>Setting it moves the picker to the colour and raises ColorChanged.</summary>
    public SKColor SelectedColor
    {
        get => _selectedColor;
        set
        {
            // ToHsv reports saturation and value on a 0..100 scale, so they are divided down to
            // fractions; for example, #808080 gives saturation 0 and value about 50, stored as 0
            // and about 0.5.
            value.ToHsv(out _hue, out var s, out var v);
            _saturation = s / 100;
            _value = v / 100;
            Select(value);
        }
    }

    public HsvColorPicker()
    {
        SemanticProperties.SetDescription(_fieldCanvas, AppResources.Acc_ColorSaturationPicker);
        SemanticProperties.SetHint(_fieldCanvas, AppResources.Acc_HintColorArea);
        ToolTipProperties.SetText(_fieldCanvas, AppResources.Tooltip_ColorSatBrightness);
        SemanticProperties.SetDescription(_hueCanvas, AppResources.Acc_HueSlider);
        SemanticProperties.SetHint(_hueCanvas, AppResources.Acc_HintHueRange);
        ToolTipProperties.SetText(_hueCanvas, AppResources.Tooltip_DragHue);
        SemanticProperties.SetDescription(_preview, AppResources.Acc_ColorPreview);
        ToolTipProperties.SetText(_preview, AppResources.Tooltip_CurrentColor);
        SemanticProperties.SetDescription(_hexEntry, AppResources.Acc_HexColorCode);
        SemanticProperties.SetHint(_hexEntry, AppResources.Acc_HintHexFormat);
        ToolTipProperties.SetText(_hexEntry, AppResources.Tooltip_EnterHexCode);
        var apply = new Button { Text = AppResources.ColorPicker_Apply };
        SemanticProperties.SetDescription(apply, AppResources.Acc_ApplyColor);
        ToolTipProperties.SetText(apply, AppResources.Tooltip_ApplyHexColor);
        apply.Clicked += (_, _) => ApplyHex();
        _hexEntry.Completed += (_, _) => ApplyHex();

        AddDrag(_fieldCanvas, p =>
        {
            // Example: a press at (60, 40) on a 240 by 160 field gives saturation 0.25 and value 1
            // - 0.25 = 0.75, so the top edge is full brightness.
            _saturation = (float)Math.Clamp(p.X / _fieldCanvas.Width, 0, 1);
            _value = 1 - (float)Math.Clamp(p.Y / _fieldCanvas.Height, 0, 1);
        });
        // The X fraction maps onto 0..360, so a press halfway along the strip gives hue 180.
        AddDrag(_hueCanvas, p => _hue = (float)Math.Clamp(p.X / _hueCanvas.Width, 0, 1) * 360);
        ConnectCanvases();
        // A page that disconnects the canvases when it leaves gets them back when it shows the picker again.
        Loaded += (_, _) => ConnectCanvases();

        Content = new VerticalStackLayout
        {
            Spacing = 12,
            Children =
            {
                _fieldCanvas, _hueCanvas,
                new HorizontalStackLayout { Spacing = 8, Children = { _preview, _hexEntry, apply } }
            }
        };
        // Fills the preview and hex text for the starting red; ColorChanged has no subscribers yet
        // at this point.
        Select(_selectedColor);
    }

    /// <summary>Detaches the canvases' painting, so a page that goes away does not keep them drawing.</summary>
    public void DisconnectCanvases()
    {
        _fieldCanvas.PaintSurface -= OnPaintField;
        _hueCanvas.PaintSurface -= OnPaintHue;
    }

    private void ConnectCanvases()
    {
        // Detaching first means repeated calls, from the constructor and then each Loaded, never
        // attach a paint handler twice.
        DisconnectCanvases();
        _fieldCanvas.PaintSurface += OnPaintField;
        _hueCanvas.PaintSurface += OnPaintHue;
        _fieldCanvas.InvalidateSurface();
        _hueCanvas.InvalidateSurface();
    }

    /// <summary>Pressing or dragging on the canvas moves the HSV values there and selects the colour.</summary>
    private void AddDrag(SKCanvasView canvas, Action<Point> move)
    {
        var dragging = false;
        void Pick(Point? position)
        {
            // Checked before move runs, so the divisions by Width and Height in the move actions
            // never see zero.
            if (position is not { } p || canvas.Width <= 0 || canvas.Height <= 0)
                return;
            move(p);
            // The colour is rebuilt from all three stored parts, so dragging the hue keeps the
            // current saturation and value.
            Select(SKColor.FromHsv(_hue, _saturation * 100, _value * 100));
        }
        var pointer = new PointerGestureRecognizer();
        pointer.PointerPressed += (_, e) => { dragging = true; Pick(e.GetPosition(canvas)); };
        pointer.PointerMoved += (_, e) => { if (dragging) Pick(e.GetPosition(canvas)); };
        pointer.PointerReleased += (_, _) => dragging = false;
        pointer.PointerExited += (_, _) => dragging = false;
        canvas.GestureRecognizers.Add(pointer);
    }

    private void ApplyHex()
    {
        // Text that does not parse leaves everything unchanged, and any alpha in the text is
        // replaced with fully opaque.
        if (SKColor.TryParse(_hexEntry.Text, out var color))
            SelectedColor = color.WithAlpha(255);
    }

    private void Select(SKColor color)
    {
        _selectedColor = color;
        _preview.Color = color.ToMauiColor();
        // Written as six uppercase hex digits without alpha. Setting Text here does not apply it
        // again, because ApplyHex runs only on Completed or the button.
        _hexEntry.Text = $"#{color.Red:X2}{color.Green:X2}{color.Blue:X2}";
        _fieldCanvas.InvalidateSurface();
        _hueCanvas.InvalidateSurface();
        ColorChanged?.Invoke(this, color.ToMauiColor());
    }

    private void OnPaintField(object? sender, SKPaintSurfaceEventArgs e)
    {
        var canvas = e.Surface.Canvas;
        float w = e.Info.Width, h = e.Info.Height;
        // White to the pure hue across, then transparent to black downwards.
        using (var saturation = new SKPaint { Shader = SKShader.CreateLinearGradient(new SKPoint(0, 0), new SKPoint(w, 0), [SKColors.White, SKColor.FromHsv(_hue, 100, 100)], SKShaderTileMode.Clamp) })
            canvas.DrawRect(0, 0, w, h, saturation);
        using (var value = new SKPaint { Shader = SKShader.CreateLinearGradient(new SKPoint(0, 0), new SKPoint(0, h), [SKColors.Transparent, SKColors.Black], SKShaderTileMode.Clamp) })
            canvas.DrawRect(0, 0, w, h, value);
        // The inverse of the drag mapping: value 1 places the ring at the top and saturation 0 at
        // the left.
        DrawRing(canvas, _saturation * w, (1 - _value) * h, h);
    }

    private void OnPaintHue(object? sender, SKPaintSurfaceEventArgs e)
    {
        var canvas = e.Surface.Canvas;
        float w = e.Info.Width, h = e.Info.Height;
        // Stops at 0, 60, ..., 300 and then 360 % 360 = 0, so the strip starts and ends on red.
        var hues = Enumerable.Range(0, 7).Select(i => SKColor.FromHsv(i * 60 % 360, 100, 100)).ToArray();
        using (var paint = new SKPaint { Shader = SKShader.CreateLinearGradient(new SKPoint(0, 0), new SKPoint(w, 0), hues, SKShaderTileMode.Clamp) })
            canvas.DrawRect(0, 0, w, h, paint);
        DrawRing(canvas, _hue / 360 * w, h / 2, h);
    }

    private static void DrawRing(SKCanvas canvas, float x, float y, float height)
    {
        // The radius is capped at 8 pixels or half the canvas height; drawing at radius - 1 with a
        // 2-pixel stroke keeps the ring within that radius.
        var radius = Math.Min(8, height / 2);
        using var ring = new SKPaint { Style = SKPaintStyle.Stroke, StrokeWidth = 2, Color = SKColors.White, IsAntialias = true };
        canvas.DrawCircle(x, y, radius - 1, ring);
    }
}
