/*
 * Renders a tappable MAUI control that raises ButtonClicked and recolors MainBorder to reflect its
 * pointer state. The pointer handlers set the hover and pressed flags, and UpdateVisualState turns
 * those flags plus IsEnabled into one background and stroke pair. Any change to a color property
 * or to IsEnabled also reruns that method, so the border always shows the current values. The
 * constructor replaces the transparent defaults with colors from application resources.
 */
using ObnoZa.Resources.Strings;

namespace ObnoZa.Controls;

public partial class PopupPicker
{
    /// <summary>
    /// Title binds two-way by default, so a binding on it writes changes back to its source without
    /// declaring a mode.
    /// </summary>
    public static readonly BindableProperty TitleProperty =
        BindableProperty.Create(
            nameof(Title),
            typeof(string),
            typeof(PopupPicker),
            string.Empty,
            BindingMode.TwoWay
        );

    /// <summary>
    /// Every color property shares OnVisualPropertyChanged, so setting any of them immediately
    /// repaints the border.
    /// </summary>
    public static readonly BindableProperty NormalBackgroundColorProperty =
        BindableProperty.Create(
            nameof(NormalBackgroundColor),
            typeof(Color),
            typeof(PopupPicker),
            Colors.Transparent,
            propertyChanged: OnVisualPropertyChanged
        );

    public static readonly BindableProperty HoverBackgroundColorProperty =
        BindableProperty.Create(
            nameof(HoverBackgroundColor),
            typeof(Color),
            typeof(PopupPicker),
            Colors.Transparent,
            propertyChanged: OnVisualPropertyChanged
        );

    public static readonly BindableProperty NormalStrokeColorProperty =
        BindableProperty.Create(
            nameof(NormalStrokeColor),
            typeof(Color),
            typeof(PopupPicker),
            Colors.Transparent,
            propertyChanged: OnVisualPropertyChanged
        );

    public static readonly BindableProperty HoverStrokeColorProperty =
        BindableProperty.Create(
            nameof(HoverStrokeColor),
            typeof(Color),
            typeof(PopupPicker),
            Colors.Transparent,
            propertyChanged: OnVisualPropertyChanged
        );

    public static readonly BindableProperty PressedStrokeColorProperty =
        BindableProperty.Create(
            nameof(PressedStrokeColor),
            typeof(Color),
            typeof(PopupPicker),
            Colors.Transparent,
            propertyChanged: OnVisualPropertyChanged
        );

    public event EventHandler? ButtonClicked;

    /// <summary>
    /// The two flags are independent, so the pointer can be over the control and pressing at the
    /// same time.
    /// </summary>
    private bool _isPointerOver;
    private bool _isPressed;

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public Color NormalBackgroundColor
    {
        get => (Color)GetValue(NormalBackgroundColorProperty);
        set => SetValue(NormalBackgroundColorProperty, value);
    }

    public Color HoverBackgroundColor
    {
        get => (Color)GetValue(HoverBackgroundColorProperty);
        set => SetValue(HoverBackgroundColorProperty, value);
    }

    public Color NormalStrokeColor
    {
        get => (Color)GetValue(NormalStrokeColorProperty);
        set => SetValue(NormalStrokeColorProperty, value);
    }

    public Color HoverStrokeColor
    {
        get => (Color)GetValue(HoverStrokeColorProperty);
        set => SetValue(HoverStrokeColorProperty, value);
    }

    public Color PressedStrokeColor
    {
        get => (Color)GetValue(PressedStrokeColorProperty);
        set => SetValue(PressedStrokeColorProperty, value);
    }

    public PopupPicker()
    {
        InitializeComponent();

        // This block runs only after InitializeComponent, because each setter here triggers
        // UpdateVisualState, which writes to MainBorder. Each resource key must hold a Color for
        // its cast to succeed.
        if (Application.Current != null)
        {
            NormalBackgroundColor =
                (Color)Application.Current.Resources["White100"];
            HoverBackgroundColor =
                (Color)Application.Current.Resources["White300"];
            NormalStrokeColor =
                (Color)Application.Current.Resources["White500"];
            HoverStrokeColor =
                (Color)Application.Current.Resources["Gray300"];
            PressedStrokeColor =
                (Color)Application.Current.Resources["PrimaryPurple500"];
        }

        // This call covers the case where no application is running or every resource color equals
        // its transparent default, since no property change fires then.
        UpdateVisualState();
    }

    private static void OnVisualPropertyChanged(
        BindableObject bindable,
        object oldValue,
        object newValue)
    {
        if (bindable is PopupPicker control)
            control.UpdateVisualState();
    }

    private void OnTapped(object? sender, EventArgs e)
    {
        if (!IsEnabled)
            return;

        // A tap on a disabled control is ignored, so subscribers never see a click while IsEnabled
        // is false.
        ButtonClicked?.Invoke(this, EventArgs.Empty);
    }

    private void OnPointerPressed(object? sender, PointerEventArgs e)
    {
        if (!IsEnabled)
            return;

        _isPressed = true;
        UpdateVisualState();
    }

    private void OnPointerEntered(object? sender, PointerEventArgs e)
    {
        if (!IsEnabled)
            return;

        _isPointerOver = true;
        UpdateVisualState();
    }

    /// <summary>
    /// Exiting skips the IsEnabled check, so leaving the control always clears both flags,
    /// including a press that was never released over it.
    /// </summary>
    private void OnPointerExited(object? sender, PointerEventArgs e)
    {
        _isPointerOver = false;
        _isPressed = false;
        UpdateVisualState();
    }

    /// <summary>
    /// While disabled, a release returns early and can leave _isPressed set. UpdateVisualState
    /// still shows normal colors then, because it checks IsEnabled first.
    /// </summary>
    private void OnPointerReleased(object? sender, PointerEventArgs e)
    {
        if (!IsEnabled)
            return;

        _isPressed = false;
        UpdateVisualState();
    }

    /// <summary>
    /// The checks run in priority order: disabled, pressed, hover, then normal. For example, when
    /// hovered and pressed together, the background is HoverBackgroundColor and the stroke is
    /// PressedStrokeColor, because the pressed branch returns before the hover branch runs.
    /// </summary>
    private void UpdateVisualState()
    {
        if (!IsEnabled)
        {
            MainBorder.BackgroundColor = NormalBackgroundColor;
            MainBorder.Stroke = NormalStrokeColor;
            return;
        }

        if (_isPressed)
        {
            MainBorder.BackgroundColor = HoverBackgroundColor;
            MainBorder.Stroke = PressedStrokeColor;
            return;
        }

        if (_isPointerOver)
        {
            MainBorder.BackgroundColor = HoverBackgroundColor;
            MainBorder.Stroke = HoverStrokeColor;
            return;
        }

        MainBorder.BackgroundColor = NormalBackgroundColor;
        MainBorder.Stroke = NormalStrokeColor;
    }

    /// <summary>
    /// IsEnabled is an inherited property and has no OnVisualPropertyChanged callback, so this
    /// override is the only place where enabling or disabling the control repaints it.
    /// </summary>
    protected override void OnPropertyChanged(string? propertyName = null)
    {
        base.OnPropertyChanged(propertyName);

        if (propertyName == nameof(IsEnabled))
        {
            UpdateVisualState();
        }
    }
}
