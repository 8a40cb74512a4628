/*
 * Renders a seven-LED display whose lit segments come from the low seven bits of a byte, tinted
 * and dimmed by bindable color and brightness values, and lets a pointer pick and toggle single
 * LEDs. Any change to LedByte, Color, LedBrightness or SelectedLed rebuilds LedColors as a new
 * seven-entry list. Pointer movement turns the cursor's angle around the view center into the
 * nearest of seven fixed positions and sets SelectedLed; a press flips that LED's bit and then
 * runs Command. A separate path derives ActualScaleFactor from the available, parent or own width
 * against a 310-unit base, refreshed on load, on size changes and when AvailableWidth changes.
 */
using System.Runtime.CompilerServices;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using SkiaSharp;
using SkiaSharp.Views.Maui;

namespace ObnoZa.Components;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class ObnoZaDisplay : ContentView
{
    // Bindable properties
    public static readonly BindableProperty ControlHeightProperty =
        BindableProperty.Create(nameof(ControlHeight), typeof(double), typeof(ObnoZaSmallDisplay), default(double), BindingMode.TwoWay);

    public static readonly BindableProperty DesiredImageWidthProperty =
        BindableProperty.Create(nameof(DesiredImageWidth), typeof(double), typeof(ObnoZaDisplay), 240.0, BindingMode.TwoWay);

    public static readonly BindableProperty DesiredImageHeightProperty =
        BindableProperty.Create(nameof(DesiredImageHeight), typeof(double), typeof(ObnoZaDisplay), 280.0, BindingMode.TwoWay);

    public static readonly BindableProperty ActualScaleFactorProperty =
        BindableProperty.Create(nameof(ActualScaleFactor), typeof(double), typeof(ObnoZaDisplay), 1.0, BindingMode.TwoWay, propertyChanged: null, defaultValueCreator: null, coerceValue: null);

    public static readonly BindableProperty AvailableWidthProperty =
        BindableProperty.Create(nameof(AvailableWidth), typeof(double), typeof(ObnoZaDisplay), double.NaN, BindingMode.TwoWay, propertyChanged: OnAvailableWidthChanged);

    public static readonly BindableProperty CommandProperty =
        BindableProperty.Create(nameof(Command), typeof(System.Windows.Input.ICommand), typeof(ObnoZaDisplay), propertyChanged: null, defaultValueCreator: null, coerceValue: null);

    public static readonly BindableProperty LedBrightnessProperty =
        BindableProperty.Create(nameof(LedBrightness), typeof(double), typeof(ObnoZaDisplay), defaultBindingMode: BindingMode.TwoWay, propertyChanged: LedPropertiesChanged);

    public static readonly BindableProperty DisplayBrightnessProperty =
        BindableProperty.Create(nameof(DisplayBrightness), typeof(double), typeof(ObnoZaDisplay), defaultBindingMode: BindingMode.TwoWay);

    public static readonly BindableProperty ColorProperty =
        BindableProperty.Create(nameof(Color), typeof(Color), typeof(ObnoZaDisplay), defaultBindingMode: BindingMode.TwoWay, propertyChanged: LedPropertiesChanged);

    public static readonly BindableProperty ImageSourceProperty =
        BindableProperty.Create(nameof(ImageSource), typeof(ImageSource), typeof(ObnoZaDisplay), defaultBindingMode: BindingMode.TwoWay);

    /// <summary>
    /// Bit i of this byte decides whether LED i is lit; only bits 0 to 6 are read.
    /// </summary>
    public static readonly BindableProperty LedByteProperty =
        BindableProperty.Create(nameof(LedByte), typeof(byte), typeof(ObnoZaDisplay), defaultBindingMode: BindingMode.TwoWay, propertyChanged: LedPropertiesChanged);

    // Properties
    public double ControlHeight
    {
        get => (double)(GetValue(ControlHeightProperty) ?? default(double));
        set => SetValue(ControlHeightProperty, value);
    }

    public double DesiredImageWidth
    {
        get => (double)GetValue(DesiredImageWidthProperty);
        set => SetValue(DesiredImageWidthProperty, value);
    }

    public double DesiredImageHeight
    {
        get => (double)GetValue(DesiredImageHeightProperty);
        set => SetValue(DesiredImageHeightProperty, value);
    }

    public double ActualScaleFactor
    {
        get => (double)GetValue(ActualScaleFactorProperty);
        set => SetValue(ActualScaleFactorProperty, value);
    }

    public double AvailableWidth
    {
        get => (double)GetValue(AvailableWidthProperty);
        set => SetValue(AvailableWidthProperty, value);
    }

    public System.Windows.Input.ICommand Command
    {
        get => (System.Windows.Input.ICommand)GetValue(CommandProperty);
        set => SetValue(CommandProperty, value);
    }

    public double LedBrightness
    {
        get => (double)GetValue(LedBrightnessProperty);
        set => SetValue(LedBrightnessProperty, value);
    }

    public double DisplayBrightness
    {
        get => (double)GetValue(DisplayBrightnessProperty);
        set => SetValue(DisplayBrightnessProperty, value);
    }

    public Color Color
    {
        get => (Color)GetValue(ColorProperty);
        set => SetValue(ColorProperty, value);
    }

    public ImageSource ImageSource
    {
        get => (ImageSource)GetValue(ImageSourceProperty);
        set => SetValue(ImageSourceProperty, value);
    }

    public byte LedByte
    {
        get => (byte)GetValue(LedByteProperty)!;
        set => SetValue(LedByteProperty, value);
    }

    /// <summary>
    /// Last cursor angle as a 0 to 1 fraction; -1 means none yet, so the next pointer event is
    /// never filtered out.
    /// </summary>
    private float _lastDistance = -1f;
    private List<SKColor> _ledColors = new();
    private int _selectedLed = -1;

    public List<SKColor> LedColors
    {
        get => _ledColors;
        // A new list is assigned rather than the old one changed, so bindings get a new reference
        // and redraw; OnPropertyChanged reports the name "LedColors" through its caller-name
        // parameter.
        set
        {
            _ledColors = value;
            OnPropertyChanged();
        }
    }

    public int SelectedLed
    {
        get => _selectedLed;
        // Setting this also recolors the LEDs, so the hover highlight follows the selection, and
        // -1 clears it.
        set
        {
            _selectedLed = value;
            OnPropertyChanged();
            RecalculateLeds();
        }
    }

    public ObnoZaDisplay()
    {
        for (var i = 0; i < 7; i++)
        {
            LedColors.Add((LedByte & i) == 1 ? SKColors.Red : SKColors.Transparent);
        }

        InitializeComponent();
        Loaded += OnControlLoaded;
        Unloaded += OnControlUnloaded;
    }

    private void OnControlLoaded(object? sender, EventArgs e)
    {
        // Subscribe to SizeChanged
        SizeChanged -= OnSizeChanged;
        SizeChanged += OnSizeChanged;

        // Initial calculation
        UpdateScaleBasedOnActualSize();
    }

    private void OnControlUnloaded(object? sender, EventArgs e)
    {
        // Clean up event handler
        SizeChanged -= OnSizeChanged;
    }

    public void DisconnectCanvas()
    {
        SizeChanged -= OnSizeChanged;
        // Also disconnects the canvas's platform handler, so this is for when the control is being
        // torn down.
        LedCanvas?.Handler?.DisconnectHandler();
    }

    private void OnSizeChanged(object? sender, EventArgs e)
    {
        // Recalculate scale when size changes
        UpdateScaleBasedOnActualSize();
    }

    private void UpdateScaleBasedOnActualSize()
    {
        // Use AvailableWidth if available
        if (!double.IsNaN(AvailableWidth) && AvailableWidth > 0)
        {
            UpdateScaleFactor();
            return;
        }

        // First try to get width from parent
        if (Parent is View parent && parent.Width > 0)
        {
            var parentWidth = parent.Width;
            // Adjust for the fact that our base width is 310, not 240
            if (parentWidth < 310)
            {
                // For example, a parent 248 wide gives 248 / 310 = 0.8, and any width of 310 or
                // more stays at 1.0.
                ActualScaleFactor = parentWidth / 310.0;
            }
            else
            {
                ActualScaleFactor = 1.0;
            }
        }
        else if (Width > 0)
        {
            var currentWidth = Width;
            // Adjust for the fact that our base width is 310, not 240
            if (currentWidth < 310)
            {
                ActualScaleFactor = currentWidth / 310.0;
            }
            else
            {
                ActualScaleFactor = 1.0;
            }
        }
    }

    private static void OnAvailableWidthChanged(BindableObject bindable, object oldValue, object? newValue)
    {
        if (bindable is ObnoZaDisplay display)
        {
            // When the new value is NaN or not positive, UpdateScaleFactor resets the scale to 1.0
            // instead of falling back to parent or own width.
            display.UpdateScaleFactor();
        }
    }

    private void UpdateScaleFactor()
    {
        if (!double.IsNaN(AvailableWidth) && AvailableWidth > 0)
        {
            var maxUnscaledWidth = 310;
            ActualScaleFactor = AvailableWidth < maxUnscaledWidth ? AvailableWidth / maxUnscaledWidth : 1.0;
        }
        else
        {
            ActualScaleFactor = 1.0;
        }
    }

    /// <summary>
    /// Sets the scale directly; a later load, size change or AvailableWidth change can overwrite
    /// it.
    /// </summary>
    public void SetScale(double scaleFactor)
    {
        ActualScaleFactor = scaleFactor;
    }

    private static void LedPropertiesChanged(BindableObject bindable, object oldValue, object? newValue)
    {
        (bindable as ObnoZaDisplay)?.RecalculateLeds();
    }

    public void RecalculateLeds()
    {
        // Each entry matches the bit of the same index, so the list always holds seven colors.
        var colorList = new List<SKColor>();

        // A color whose channels are all below 0.01 counts as black and gives transparent LEDs;
        // otherwise alpha follows a quarter-circle curve of brightness, 0 at 0 and 255 at 100, and
        // 50 gives sqrt(0.75) * 255 which becomes 220.
        var fillColor = Color != null && Color.Red < 0.01 && Color.Green < 0.01 &&
                        Color.Blue < 0.01
            ? SKColors.Transparent
            : Color?.ToSKColor().WithAlpha((byte)(Math.Sqrt(1 - Math.Pow(LedBrightness / 100 - 1, 2)) * 255)) ??
              SKColors.Transparent;
        for (var i = 0; i < 7; i++)
        {
            if (i == SelectedLed)
            {
                var white = SKColors.White.WithAlpha(120);
                // The hovered LED shows solid white when lit and translucent white (alpha 120)
                // when unlit, so it stays visible either way.
                colorList.Add((LedByte >> i & 1) == 1 ? SKColors.White : white);
            }
            else
            {
                // Shift binds tighter than the AND, so this reads bit i; with LedByte 5 (binary
                // 101), LEDs 0 and 2 get the fill color and the rest get it with alpha 0.
                colorList.Add((LedByte >> i & 1) == 1 ? fillColor : fillColor.WithAlpha(0));
            }
        }

        LedColors = colorList;
    }

    private void OnPointerEntered(object? sender, PointerEventArgs e)
    {
        if (sender is not View view)
        {
            return;
        }

        var cursorPosition = e.GetPosition(view);
        if (cursorPosition == null)
        {
            return;
        }

        // The angle is taken around the center of the view that raised the event, in that view's
        // coordinates.
        var center = new Point(view.Width / 2, view.Height / 2);
        CalculateClosestLed(cursorPosition.Value, center);
    }

    private void OnPointerExited(object? sender, PointerEventArgs e)
    {
        SelectedLed = -1;
        // Resetting the angle makes the next entry always re-evaluate instead of being skipped as
        // a small move.
        _lastDistance = -1;
    }

    private void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        if (sender is not View view)
        {
            return;
        }

        var cursorPosition = e.GetPosition(view);
        if (cursorPosition == null)
        {
            return;
        }

        var center = new Point(view.Width / 2, view.Height / 2);
        CalculateClosestLed(cursorPosition.Value, center);
    }

    private void CalculateClosestLed(Point cursorPosition, Point centerPosition)
    {
        // Atan2 in degrees plus 270, taken modulo 360, gives 0 straight below the center, 0.25 to
        // the left, 0.5 above and 0.75 to the right; the sum is never negative, since atan2 is at
        // least -180.
        var relativeDistance = Math.Round(
            ((Math.Atan2(cursorPosition.Y - centerPosition.Y,
                         cursorPosition.X - centerPosition.X) * (180 / Math.PI)) + 270) % 360 / 360, 2, MidpointRounding.ToEven);
        // Moves smaller than 0.025 of a full turn are ignored, which avoids re-selecting on every
        // pixel.
        if (Math.Abs(relativeDistance - _lastDistance) < 0.025)
        {
            return;
        }

        _lastDistance = (float)relativeDistance;

        // Fixed angular fractions of the seven LEDs; they leave a gap around 0 and 1 at the
        // bottom, so 0.99 maps to index 6 and 0.01 to index 0.
        var distances = new[] { 0.15f, 0.3f, 0.4f, 0.5f, 0.6f, 0.7f, 0.85f };
        var closestLedIndex = -1;
        // Every angle lies within 0.85 of some entry, so with a starting bound of 1 an index is
        // always found; for example 0.33 is nearest 0.3, which is index 1.
        var closestDistance = 1f;

        for (var i = 0; i < distances.Length; i++)
        {
            var distance = (float)Math.Abs(distances[i] - relativeDistance);

            if (distance >= closestDistance)
            {
                continue;
            }

            closestDistance = distance;
            closestLedIndex = i;
        }

        // Skipping an unchanged index avoids rebuilding LedColors needlessly.
        if (closestLedIndex == SelectedLed)
        {
            return;
        }

        SelectedLed = closestLedIndex;
    }

    private void OnPointerPressed(object? sender, PointerEventArgs e)
    {
        if (SelectedLed == -1)
        {
            return;
        }

        // XOR flips only the selected bit, so selecting LED 3 turns LedByte 5 into 13; the
        // property change recolors the LEDs before Command runs with a null parameter.
        LedByte ^= (byte)(1 << SelectedLed);
        Command?.Execute(null);
    }
}
