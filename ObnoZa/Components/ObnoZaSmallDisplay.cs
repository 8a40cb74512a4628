/*
 * Computes the colors of seven LEDs drawn on the LedCanvas surface. Each LED's color comes from
 * one bit of LedByte, the Color and LedBrightness properties, and an optional SelectedLed
 * highlight. Input changes call RecalculateLeds, which builds a fresh list and assigns it to
 * LedColors so that property-change notification fires. ForceRedraw also invalidates the canvas.
 * The canvas SizeChanged handler is attached on Loaded and removed on Unloaded or
 * DisconnectCanvas, and every size change runs ForceRedraw.
 */
namespace ObnoZa.Components;

using System;
using System.Collections.Generic;
using System.Windows.Input;
using Microsoft.Maui.Controls;
using SkiaSharp;
using SkiaSharp.Views.Maui;
using ObnoZa.Resources.Strings;

public partial class ObnoZaSmallDisplay : ContentView
{
    public static readonly BindableProperty ControlHeightProperty = BindableProperty.Create(nameof(ControlHeight), typeof(double), typeof(ObnoZaSmallDisplay));
    public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(ObnoZaSmallDisplay), null, BindingMode.TwoWay);
    public static readonly BindableProperty LedBrightnessProperty = BindableProperty.Create(nameof(LedBrightness), typeof(double), typeof(ObnoZaSmallDisplay), null, BindingMode.OneWay, null, LedPropertiesChanged);
    public static readonly BindableProperty DisplayBrightnessProperty = BindableProperty.Create(nameof(DisplayBrightness), typeof(double), typeof(ObnoZaSmallDisplay));
    public static readonly BindableProperty ColorProperty = BindableProperty.Create(nameof(Color), typeof(Color), typeof(ObnoZaSmallDisplay), null, BindingMode.OneWay, null, LedPropertiesChanged);
    public static readonly BindableProperty ImageSourceProperty = BindableProperty.Create(nameof(ImageSource), typeof(ImageSource), typeof(ObnoZaSmallDisplay), null, BindingMode.TwoWay);
    public static readonly BindableProperty LedByteProperty = BindableProperty.Create(nameof(LedByte), typeof(byte), typeof(ObnoZaSmallDisplay), null, BindingMode.OneWay, null, LedPropertiesChanged);
    public static readonly BindableProperty ShowGlowProperty = BindableProperty.Create(nameof(ShowGlow), typeof(bool), typeof(ObnoZaSmallDisplay), false, BindingMode.TwoWay);

    public double ControlHeight
    {
        get => (double)GetValue(ControlHeightProperty);
        set => SetValue(ControlHeightProperty, value);
    }

    public ICommand Command
    {
        get => (ICommand)GetValue(CommandProperty);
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
        get => (byte)GetValue(LedByteProperty);
        set => SetValue(LedByteProperty, value);
    }

    public bool ShowGlow
    {
        get => (bool)GetValue(ShowGlowProperty);
        set => SetValue(ShowGlowProperty, value);
    }

    /// <summary>
    /// The setter replaces the whole list rather than mutating it, so each recalculation raises
    /// PropertyChanged with a new instance.
    /// </summary>
    private List<SKColor> _ledColors = new();
    public List<SKColor> LedColors
    {
        get => _ledColors;
        set
        {
            _ledColors = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// The value -1 matches no index from 0 to 6, so by default no LED is highlighted.
    /// </summary>
    private int _selectedLed = -1;
    public int SelectedLed
    {
        get => _selectedLed;
        set
        {
            _selectedLed = value;
            OnPropertyChanged();
            // This recomputes the colors but does not invalidate the canvas. ForceRedraw does
            // both.
            RecalculateLeds();
        }
    }

    public ObnoZaSmallDisplay()
    {
        // Seeds seven entries, one per LED, before the XAML is loaded.
        for (int i = 0; i < 7; i++)
        {
            _ledColors.Add((this.LedByte & i) == 1 ? SKColors.Red : SKColors.Transparent);
        }

        InitializeComponent();

        Loaded += OnControlLoaded;
        Unloaded += OnControlUnloaded;
    }

    private void OnControlLoaded(object sender, EventArgs e)
    {
        // Removing the handler first keeps a repeated Loaded event from attaching it twice.
        LedCanvas.SizeChanged -= OnCanvasRedrawNeeded;
        LedCanvas.SizeChanged += OnCanvasRedrawNeeded;
        ForceRedraw();
    }

    private void OnControlUnloaded(object sender, EventArgs e)
    {
        LedCanvas.SizeChanged -= OnCanvasRedrawNeeded;
    }

    private void OnCanvasRedrawNeeded(object sender, EventArgs e)
    {
        ForceRedraw();
    }

    public void DisconnectCanvas()
    {
        LedCanvas.SizeChanged -= OnCanvasRedrawNeeded;

        // Disconnect native handler if not already done
        LedCanvas?.Handler?.DisconnectHandler();
    }

    /// <summary>
    /// Registered only for LedBrightness, Color and LedByte. It recalculates colors but leaves the
    /// redraw to ForceRedraw or a size change.
    /// </summary>
    private static void LedPropertiesChanged(BindableObject bindable, object oldValue, object newValue)
        => (bindable as ObnoZaSmallDisplay)?.RecalculateLeds();

    public void ForceRedraw()
    {
        RecalculateLeds();
        // The null-conditional call lets colors be recalculated even when no canvas is present.
        LedCanvas?.InvalidateSurface();
    }

    public void RecalculateLeds()
    {
        List<SKColor> ledColors = new List<SKColor>();

        // A null Color, or a near-black one with every channel under 0.01, gives transparent LEDs.
        // Otherwise the alpha follows a quarter-circle curve of LedBrightness: 100 gives 255 and 0
        // gives 0. For 50, 1 minus (0.5 - 1) squared is 0.75, whose square root is about 0.866,
        // and times 255 that is about 220.
        SKColor onColor = Color is not null && Color.Red < 0.01 && Color.Green < 0.01 && Color.Blue < 0.01
            ? SKColors.Transparent
            : Color?.ToSKColor().WithAlpha((byte)(Math.Sqrt(1 - Math.Pow(LedBrightness / 100 - 1, 2)) * 255)) ?? SKColors.Transparent;

        for (int i = 0; i < 7; i++)
        {
            if (i == SelectedLed)
            {
                // A lit selected LED is opaque white, while an unlit selected LED stays visible as
                // white at alpha 120.
                ledColors.Add((LedByte >> i & 1) == 1 ? SKColors.White : SKColors.White.WithAlpha((byte)120));
            }
            else
            {
                // Bit i of LedByte decides LED i. For example, LedByte 5 (binary 101) lights LEDs
                // 0 and 2. Unlit LEDs keep the on color but with alpha 0.
                ledColors.Add((LedByte >> i & 1) == 1 ? onColor : onColor.WithAlpha((byte)0));
            }
        }

        LedColors = ledColors;
    }
}
