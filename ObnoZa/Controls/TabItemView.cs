/*
 * Draws a tab header whose border background follows three states: selected, pointer-hovered and
 * normal. Changes to IsSelected or any of the three colour properties, and desktop pointer enter
 * and exit events, all end in UpdateBackgroundColor. That method picks one colour by a fixed
 * priority: selection first, then hover, then normal. The constructor seeds the colours from
 * application resources, which repaints the border at once.
 */
namespace ObnoZa.Controls;

public partial class TabItemView : ContentView
{
    public TabItemView()
    {
        // This must run before the colour assignments below, because each assignment fires
        // OnBackgroundColorChanged, which writes to MainBorder.
        InitializeComponent();

        // Установить значения по умолчанию для цветов
        if (Application.Current != null)
        {
            // The cast throws if a resource under this key is not a Color. When
            // Application.Current is null, the colours stay at their Transparent defaults.
            NormalBackgroundColor = (Color)Application.Current.Resources["White500"];
            HoverBackgroundColor = (Color)Application.Current.Resources["White300"];
            SelectedBackgroundColor = (Color)Application.Current.Resources["White100"];
        }

        // Подключаем события наведения только для Desktop
        if (DeviceInfo.Idiom == DeviceIdiom.Desktop)
        {
            // Hover tracking is attached only on desktop. On other devices _isPointerOver stays
            // false, so the hover colour never appears.
            var pointerGestureRecognizer = new PointerGestureRecognizer();
            pointerGestureRecognizer.PointerEntered += OnPointerEntered;
            pointerGestureRecognizer.PointerExited += OnPointerExited;
            MainBorder.GestureRecognizers.Add(pointerGestureRecognizer);
        }
    }

    /// <summary>
    /// Title and ImageSource default to an empty string, not null, so their getters return a string
    /// until something else is set.
    /// </summary>
    public static readonly BindableProperty TitleProperty = 
        BindableProperty.Create(nameof(Title), typeof(string), typeof(TabItemView), string.Empty);

    public static readonly BindableProperty ImageSourceProperty = 
        BindableProperty.Create(nameof(ImageSource), typeof(string), typeof(TabItemView), string.Empty);

    public static readonly BindableProperty ContentTemplateProperty = 
        BindableProperty.Create(nameof(ContentTemplate), typeof(DataTemplate), typeof(TabItemView), null);

    public static readonly BindableProperty TabContentProperty = 
        BindableProperty.Create(nameof(TabContent), typeof(View), typeof(TabItemView), null);

    /// <summary>
    /// Toggling selection recomputes the background right away, so a tab that loses selection while
    /// under the pointer falls back to the hover colour.
    /// </summary>
    public static readonly BindableProperty IsSelectedProperty = 
        BindableProperty.Create(nameof(IsSelected), typeof(bool), typeof(TabItemView), false, propertyChanged: OnIsSelectedChanged);

    public static readonly BindableProperty TabWidthProperty = 
        BindableProperty.Create(nameof(TabWidth), typeof(double), typeof(TabItemView), 100d);

    /// <summary>
    /// All three colour properties share one callback. Changing any of them repaints the border,
    /// even when that colour is not the one on screen.
    /// </summary>
    public static readonly BindableProperty NormalBackgroundColorProperty = 
        BindableProperty.Create(nameof(NormalBackgroundColor), typeof(Color), typeof(TabItemView), Colors.Transparent, propertyChanged: OnBackgroundColorChanged);

    public static readonly BindableProperty HoverBackgroundColorProperty = 
        BindableProperty.Create(nameof(HoverBackgroundColor), typeof(Color), typeof(TabItemView), Colors.Transparent, propertyChanged: OnBackgroundColorChanged);

    public static readonly BindableProperty SelectedBackgroundColorProperty = 
        BindableProperty.Create(nameof(SelectedBackgroundColor), typeof(Color), typeof(TabItemView), Colors.Transparent, propertyChanged: OnBackgroundColorChanged);

    /// <summary>
    /// Plain field rather than a bindable property. Only the pointer handlers change it, and it is
    /// read only by UpdateBackgroundColor.
    /// </summary>
    private bool _isPointerOver = false;

    private static void OnIsSelectedChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is TabItemView view)
        {
            view.UpdateBackgroundColor();
        }
    }

    private static void OnBackgroundColorChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is TabItemView view)
        {
            view.UpdateBackgroundColor();
        }
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string ImageSource
    {
        get => (string)GetValue(ImageSourceProperty);
        set => SetValue(ImageSourceProperty, value);
    }

    public DataTemplate? ContentTemplate
    {
        get => (DataTemplate?)GetValue(ContentTemplateProperty);
        set => SetValue(ContentTemplateProperty, value);
    }

    public View? TabContent
    {
        get => (View?)GetValue(TabContentProperty);
        set => SetValue(TabContentProperty, value);
    }

    public bool IsSelected
    {
        get => (bool)GetValue(IsSelectedProperty);
        set => SetValue(IsSelectedProperty, value);
    }

    public double TabWidth
    {
        get => (double)GetValue(TabWidthProperty);
        set => SetValue(TabWidthProperty, value);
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

    public Color SelectedBackgroundColor
    {
        get => (Color)GetValue(SelectedBackgroundColorProperty);
        set => SetValue(SelectedBackgroundColorProperty, value);
    }

    /// <summary>
    /// The field is set before the repaint so UpdateBackgroundColor sees the new hover state.
    /// </summary>
    private void OnPointerEntered(object? sender, PointerEventArgs e)
    {
        _isPointerOver = true;
        UpdateBackgroundColor();
    }

    private void OnPointerExited(object? sender, PointerEventArgs e)
    {
        _isPointerOver = false;
        UpdateBackgroundColor();
    }

    /// <summary>
    /// Selection wins over hover. A selected tab under the pointer shows SelectedBackgroundColor,
    /// and only an unselected, hovered tab shows HoverBackgroundColor.
    /// </summary>
    private void UpdateBackgroundColor()
    {
        if (IsSelected)
        {
            MainBorder.BackgroundColor = SelectedBackgroundColor;
        }
        else if (_isPointerOver)
        {
            MainBorder.BackgroundColor = HoverBackgroundColor;
        }
        else
        {
            MainBorder.BackgroundColor = NormalBackgroundColor;
        }
    }
}
