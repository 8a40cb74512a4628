/*
 * Builds a color chooser from a hue slider and a two-dimensional picker, and derives an LED
 * preview color from them. Moving the slider samples the slider's gradient at the thumb position,
 * tints the thumb and makes that color the first of the picker's two base colors, with white
 * second. Moving the picker ring recomputes LedColor and raises ColorChanged with the picked
 * color. Setting SelectedColor rebuilds the picker's base colors and moves its ring to X=1, Y=0.
 * UpdateLedColor reads the picker's first base color and ring position, so it must run after those
 * are set.
 */
using Microsoft.Maui.Graphics.Converters;
using SkiaSharp;
using SkiaSharp.Views.Maui;

namespace ObnoZa.Controls;

public partial class ColorChooser : ContentView
{
    public static readonly BindableProperty SliderValueProperty = BindableProperty.Create(nameof(SliderValue), typeof(float), typeof(ColorChooser), 0f, defaultBindingMode: BindingMode.TwoWay);
    public float SliderValue
    {
        get => (float)GetValue(SliderValueProperty);
        set => SetValue(SliderValueProperty, value);
    }

    public static readonly BindableProperty PointerRingPositionXProperty = BindableProperty.Create(nameof(PointerRingPositionX), typeof(double), typeof(ColorChooser), 0.5, BindingMode.TwoWay);
    public double PointerRingPositionX
    {
        get => (double)GetValue(PointerRingPositionXProperty);
        set => SetValue(PointerRingPositionXProperty,value);
    }
    
    public static readonly BindableProperty PointerRingPositionYProperty = BindableProperty.Create(nameof(PointerRingPositionY), typeof(double), typeof(ColorChooser), 0.5, BindingMode.OneWay);
    public double PointerRingPositionY
    {
        get => (double)GetValue(PointerRingPositionYProperty);
        set => SetValue(PointerRingPositionYProperty, value);
    }
    
    /// <summary>
    /// Changes go through OnSelectedColorChanged, which rewrites the picker's base colors.
    /// </summary>
    public static readonly BindableProperty SelectedColorProperty = BindableProperty.Create(nameof(SelectedColor), typeof(SKColor), typeof(ColorChooser), SKColors.White, BindingMode.TwoWay, propertyChanged: OnSelectedColorChanged);
    public SKColor SelectedColor
    {
        get => (SKColor)GetValue(SelectedColorProperty);
        set => SetValue(SelectedColorProperty, value);
    }

    public static readonly BindableProperty LedColorProperty = BindableProperty.Create(nameof(LedColor), typeof(Color), typeof(ColorChooser), Colors.White, BindingMode.OneWay);
    public Color LedColor
    {
        get => (Color)GetValue(LedColorProperty);
        private set => SetValue(LedColorProperty, value);
    }

    public event EventHandler<Color>? ColorChanged; 
    
    private readonly List<SKColor> _baseColorList;
    private bool _isDragging;
    private Point _lastPosition;

    public ColorChooser()
    {
        InitializeComponent();

        var colorConverter = new ColorTypeConverter();
        // Turns the slider's base colors into SKColors by converting each entry's string form;
        // entries whose conversion gives null are dropped.
        _baseColorList = SliderColorPicker.BaseColorList.Cast<object>()
            .Select(color => colorConverter.ConvertFromInvariantString(color?.ToString() ?? string.Empty))
            .Where(color => color != null)
            .Cast<Color>()
            .Select(color => color.ToSKColor())
            .ToList();
    }

    private static void OnSelectedColorChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var colorChooser = (ColorChooser)bindable;
        var newColor = (SKColor)newValue;
        colorChooser.ColorPicker.BaseColorList = new[] { newColor.ToMauiColor().ToRgbaHex(), "#ffffff" };
        
        // Under UpdateLedColor's formula, X=1 and Y=0 give exactly the new base color.
        colorChooser.ColorPicker.PointerRingPositionXUnits = 1;
        colorChooser.ColorPicker.PointerRingPositionYUnits = 0;
    }

    private void OnPickedColorChanged(object? sender, PickedColorChangedEventArgs e)
    {
        UpdateLedColor();
        ColorChanged?.Invoke(this,  e.NewPickedColorValue);
    }

    private void OnSliderValueChanged(object? sender, ValueChangedEventArgs e)
    {
        var x = e.NewValue;
        // The slider value is a 0–1 fraction, scaled by the slider width to the pixel column
        // sampled from the gradient.
        var thumbColor =
            Utils.GradientColorPicker.ColorFromShader(
                new SKPoint((float)(SliderColorPicker.Width * x), 0),
                (float)SliderColorPicker.Width,
                _baseColorList);

        var mauiThumbColor = thumbColor.ToMauiColor();
        Slider.ThumbColor = mauiThumbColor;
        
        // Rebuilding the list before UpdateLedColor makes the LED use this thumb color as its
        // base.
        ColorPicker.BaseColorList = new [] { mauiThumbColor.ToRgbaHex(), "#ffffff" };
        
        UpdateLedColor();
    }

    private void OnLoadedColorPicker(object? sender, EventArgs e)
    {
        // Copies the bound positions into the picker once it has loaded.
        ColorPicker.PointerRingPositionXUnits = PointerRingPositionX;
        ColorPicker.PointerRingPositionYUnits = PointerRingPositionY;
    }

    private void UpdateLedColor()
    {
        // Hue fallback: SliderValue in 0–1 is scaled to 0–360 degrees; it stays in use when the
        // picker has no first entry or that entry fails to parse, since the catch below ignores
        // the error.
        var baseColor = Color.FromHsv(SliderValue * 360, 1, 1);

        try
        {
            if (ColorPicker.BaseColorList is not null)
            {
                var firstColorEnum = ColorPicker.BaseColorList.GetEnumerator();
                if (firstColorEnum.MoveNext())
                {
                    var firstColorString = firstColorEnum.Current;
                    if (firstColorString is not null)
                        baseColor = Color.FromArgb(firstColorString.ToString());
                }
            }
        }
        catch
        {
        }
        
        var bR = baseColor.Red;
        var bG = baseColor.Green;
        var bB = baseColor.Blue;

        var x = (float)ColorPicker.PointerRingPositionXUnits;
        var y = (float)ColorPicker.PointerRingPositionYUnits;

        // Интерполяция к (1,1,1) вдоль Y
        var r = bR + (1 - bR) * y;
        var g = bG + (1 - bG) * y;
        var b = bB + (1 - bB) * y;

        // Умножение всех каналов на X
        var finalR = r * x;
        var finalG = g * x;
        var finalB = b * x;

        var newLedColor = new Color(finalR, finalG, finalB);
        LedColor = newLedColor;
    }

}
