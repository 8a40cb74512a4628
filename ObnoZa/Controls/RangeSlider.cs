/*
 * Builds a two-thumb range control from four BoxViews stacked in one Grid: a grey track, a
 * coloured fill and two round thumbs placed by TranslationX. Drags on either thumb and taps on the
 * control both go through SetThumbValue, which clamps the requested value against Minimum, Maximum
 * and the other thumb using MinimumRange and MaximumRange. Assigning LowerValue or UpperValue runs
 * its changed callback, which calls Redraw to map values to pixel offsets and then raises the
 * matching event. Changing Minimum or Maximum re-clamps both values, and size changes redraw once
 * a real width exists.
 */
namespace ObnoZa.Controls;

/// <summary>
/// A two-thumb horizontal slider that lets the user pick a
/// <c>LowerValue</c>…<c>UpperValue</c> range, which can be pulled apart by
/// at most <c>MaximumRange</c> and kept at least <c>MinimumRange</c> apart.
/// </summary>
public class RangeSlider : ContentView
{
    /// <summary>
    /// ThumbSize feeds the control height, the track inset, TrackWidth and the fill offset, so
    /// changing it keeps all of them in step.
    /// </summary>
    private const double ThumbSize = 18;
    private const double TrackHeight = 3;

    private readonly BoxView _track;
    private readonly BoxView _fill;
    private readonly BoxView _lowerThumb;
    private readonly BoxView _upperThumb;
    // The value the thumb had when the current drag started, so the pan
    // gesture's cumulative TotalX can be applied as a delta without
    // compounding.
    private double _panStartValue;

    #region Bindable properties

    public static readonly BindableProperty MinimumProperty =
        BindableProperty.Create(nameof(Minimum), typeof(double), typeof(RangeSlider), 0.0d,
            BindingMode.OneWay, propertyChanged: OnRangeChanged);

    public double Minimum
    {
        get => (double)GetValue(MinimumProperty);
        set => SetValue(MinimumProperty, value);
    }

    public static readonly BindableProperty MaximumProperty =
        BindableProperty.Create(nameof(Maximum), typeof(double), typeof(RangeSlider), 1.0d,
            BindingMode.OneWay, propertyChanged: OnRangeChanged);

    public double Maximum
    {
        get => (double)GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
    }

    public static readonly BindableProperty LowerValueProperty =
        BindableProperty.Create(nameof(LowerValue), typeof(double), typeof(RangeSlider), 0.0d,
            BindingMode.TwoWay, propertyChanged: OnLowerChanged);

    public double LowerValue
    {
        get => (double)GetValue(LowerValueProperty);
        set => SetValue(LowerValueProperty, value);
    }

    public static readonly BindableProperty UpperValueProperty =
        BindableProperty.Create(nameof(UpperValue), typeof(double), typeof(RangeSlider), 1.0d,
            BindingMode.TwoWay, propertyChanged: OnUpperChanged);

    public double UpperValue
    {
        get => (double)GetValue(UpperValueProperty);
        set => SetValue(UpperValueProperty, value);
    }

    public static readonly BindableProperty MinimumRangeProperty =
        BindableProperty.Create(nameof(MinimumRange), typeof(double), typeof(RangeSlider), 0.0d,
            BindingMode.OneWay);

    public double MinimumRange
    {
        get => (double)GetValue(MinimumRangeProperty);
        set => SetValue(MinimumRangeProperty, value);
    }

    public static readonly BindableProperty MaximumRangeProperty =
        BindableProperty.Create(nameof(MaximumRange), typeof(double), typeof(RangeSlider),
            double.MaxValue, BindingMode.OneWay);

    public double MaximumRange
    {
        get => (double)GetValue(MaximumRangeProperty);
        set => SetValue(MaximumRangeProperty, value);
    }

    #endregion

    public event EventHandler<double>? LowerValueChanged;
    public event EventHandler<double>? UpperValueChanged;

    public RangeSlider()
    {
        // The extra 10 units give vertical room around the thumbs.
        HeightRequest = ThumbSize + 10;

        var rangeColor = GetResourceColor("PrimaryPurple500", Colors.MediumPurple);

        _track = new BoxView
        {
            HeightRequest = TrackHeight,
            CornerRadius = TrackHeight / 2,
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Fill,
            // Inset by half the thumb so the track aligns with the thumb
            // centres at the minimum and maximum values.
            Margin = new Thickness(ThumbSize / 2, 0)
        };
        _track.SetAppThemeColor(BoxView.ColorProperty,
            GetResourceColor("Gray300", Colors.LightGray),
            GetResourceColor("Gray600", Colors.DimGray));

        // The fill starts at the left edge with zero width. Redraw sets its offset and width, and
        // InputTransparent keeps it from taking touches.
        _fill = new BoxView
        {
            HeightRequest = TrackHeight,
            CornerRadius = TrackHeight / 2,
            Color = rangeColor,
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Start,
            WidthRequest = 0,
            InputTransparent = true
        };

        _lowerThumb = CreateThumb(rangeColor);
        _upperThumb = CreateThumb(rangeColor);

        // Later children draw on top, so the thumbs sit above the fill and the fill above the
        // track. All four share the single cell, and horizontal position comes only from
        // TranslationX.
        Content = new Grid { Children = { _track, _fill, _lowerThumb, _upperThumb } };

        AttachThumbPan(_lowerThumb, isLower: true);
        AttachThumbPan(_upperThumb, isLower: false);

        var trackTap = new TapGestureRecognizer();
        trackTap.Tapped += OnTrackTapped;
        GestureRecognizers.Add(trackTap);

        // Redraw returns early while the width is zero, so this handler produces the first correct
        // layout.
        SizeChanged += (_, _) => Redraw();
    }

    private static BoxView CreateThumb(Color color) => new()
    {
        WidthRequest = ThumbSize,
        HeightRequest = ThumbSize,
        CornerRadius = ThumbSize / 2,
        Color = color,
        VerticalOptions = LayoutOptions.Center,
        HorizontalOptions = LayoutOptions.Start
    };

    private void AttachThumbPan(BoxView thumb, bool isLower)
    {
        var pan = new PanGestureRecognizer();
        pan.PanUpdated += (_, e) =>
        {
            switch (e.StatusType)
            {
                case GestureStatus.Started:
                    // TotalX is cumulative from the start of the gesture, so each update is
                    // applied to this saved value rather than to the current one.
                    _panStartValue = isLower ? LowerValue : UpperValue;
                    break;
                case GestureStatus.Running:
                    var width = TrackWidth;
                    if (width <= 0)
                    {
                        return;
                    }
                    // Example: TrackWidth 200 on a 0..1 range with TotalX 50 gives a delta of
                    // 0.25, so a drag that started at 0.2 requests 0.45. SetThumbValue then clamps
                    // the result.
                    var deltaValue = e.TotalX / width * (Maximum - Minimum);
                    SetThumbValue(isLower, _panStartValue + deltaValue);
                    break;
            }
        };
        thumb.GestureRecognizers.Add(pan);
    }

    private void OnTrackTapped(object? sender, TappedEventArgs e)
    {
        var position = e.GetPosition(this);
        var width = TrackWidth;
        if (position == null || width <= 0)
        {
            return;
        }

        // Half the thumb is subtracted because the track starts ThumbSize/2 in. Example: a control
        // 218 wide has TrackWidth 200, so a tap at X 109 maps to (109 - 9) / 200 = 0.5 on a 0..1
        // range. The target is not bounded here; SetThumbValue clamps it.
        var target = Minimum + ((position.Value.X - ThumbSize / 2) / width) * (Maximum - Minimum);
        // On a tie, including when both thumbs sit on the same value, the lower thumb moves.
        var isLower = Math.Abs(target - LowerValue) <= Math.Abs(target - UpperValue);
        SetThumbValue(isLower, target);
    }

    private void SetThumbValue(bool isLower, double value)
    {
        if (isLower)
        {
            // Example: with UpperValue 0.8, MaximumRange 0.5 and MinimumRange 0.1, the lower thumb
            // may go from 0.3 to 0.7. With the default MaximumRange of double.MaxValue, Minimum
            // always wins here.
            var lowest = Math.Max(Minimum, UpperValue - MaximumRange);
            // Math.Max keeps highest at or above lowest, because Math.Clamp throws when its
            // minimum exceeds its maximum.
            var highest = Math.Max(lowest, UpperValue - MinimumRange);
            LowerValue = Math.Clamp(value, lowest, highest);
        }
        else
        {
            // Mirror the lower thumb's bounds: UpperValue may stretch at
            // most MaximumRange above LowerValue, and keep at least
            // MinimumRange of breathing room above it. The upper bound
            // never exceeds the slider's Maximum.
            var highest = Math.Min(Maximum, LowerValue + MaximumRange);
            // Math.Min keeps lowest at or below highest for Math.Clamp. Example: with LowerValue
            // 0.2, MaximumRange 0.5 and MinimumRange 0.1, the upper thumb may go from 0.3 to 0.7.
            var lowest = Math.Min(highest, LowerValue + MinimumRange);
            UpperValue = Math.Clamp(value, lowest, highest);
        }
    }

    /// <summary>
    /// The width the two thumbs can actually travel across, i.e. the
    /// control's width minus the two thumbs' halves hanging off each end.
    /// </summary>
    private double TrackWidth => Width - ThumbSize;

    private static void OnRangeChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var slider = (RangeSlider)bindable;
        // Clamping is skipped when Minimum exceeds Maximum, since Math.Clamp would throw. This
        // re-clamp applies only the outer bounds, not MinimumRange or MaximumRange, and any value
        // it moves raises its own changed callback and event.
        if (slider.Minimum <= slider.Maximum)
        {
            slider.LowerValue = Math.Clamp(slider.LowerValue, slider.Minimum, slider.Maximum);
            slider.UpperValue = Math.Clamp(slider.UpperValue, slider.Minimum, slider.Maximum);
        }
        // Redraw runs even without clamping, because the value-to-pixel mapping has changed.
        slider.Redraw();
    }

    private static void OnLowerChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var slider = (RangeSlider)bindable;
        slider.Redraw();
        // The event fires for every change, including ones from bindings and code, not only for
        // gestures.
        slider.LowerValueChanged?.Invoke(slider, (double)newValue);
    }

    private static void OnUpperChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var slider = (RangeSlider)bindable;
        slider.Redraw();
        slider.UpperValueChanged?.Invoke(slider, (double)newValue);
    }

    private void Redraw()
    {
        var width = TrackWidth;
        var range = Maximum - Minimum;
        // A zero width before layout or an empty range would break the division, so the thumbs
        // keep their previous offsets.
        if (width <= 0 || range <= 0)
        {
            return;
        }

        // Example: on a 0..1 range with TrackWidth 200, a LowerValue of 0.25 places the lower
        // thumb's left edge at 50.
        var lowerX = (LowerValue - Minimum) / range * width;
        var upperX = (UpperValue - Minimum) / range * width;

        _lowerThumb.TranslationX = lowerX;
        _upperThumb.TranslationX = upperX;

        // The fill starts at the Grid's left edge, while the thumb centre sits at lowerX +
        // ThumbSize/2. Math.Max keeps the width from going negative if UpperValue is below
        // LowerValue.
        _fill.TranslationX = ThumbSize / 2 + lowerX;
        _fill.WidthRequest = Math.Max(0, upperX - lowerX);
    }

    /// <summary>
    /// Reads a color from the application's resource dictionary, falling
    /// back to the given color when the key is missing or not a color.
    /// </summary>
    private static Color GetResourceColor(string key, Color fallback)
    {
        // The comparison with true makes a null Application.Current fall through to the fallback
        // colour.
        if (Application.Current?.Resources.TryGetValue(key, out var value) == true
            && value is Color color)
        {
            return color;
        }
        return fallback;
    }
}
