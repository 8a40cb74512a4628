/*
 * Lets the user pick left, center or right text alignment with three image buttons. The choice is
 * stored in the two-way bindable Align property and also reported through TextAlignChanged, which
 * is raised after Align is set.
 */
using SkiaSharp;

namespace ObnoZa.Controls;

public partial class TextAlignControls: ContentView
{
    /// <summary>
    /// TwoWay by default, so a parent's bound value receives the alignment set by a button click.
    /// </summary>
    public static readonly BindableProperty AlignProperty = BindableProperty.Create(
        nameof(Align),
        typeof(SKTextAlign),
        typeof(TextAlignControls),
        propertyChanged: OnAlignChanged,
        defaultBindingMode: BindingMode.TwoWay);

    public SKTextAlign Align
    {
        get => (SKTextAlign) GetValue(AlignProperty);
        set => SetValue(AlignProperty, value);
    }

    public event EventHandler<SKTextAlign>? TextAlignChanged;

    private static void OnAlignChanged(BindableObject bindable, object? oldvalue, object? newvalue)
    {
        if (bindable is TextAlignControls control && newvalue is SKTextAlign si)
        {
            control.Align = si;
        }
    }

    public TextAlignControls()
    {
        InitializeComponent();
        // XAML bindings resolve against this control's own properties, not an inherited context.
        BindingContext = this;
    }

    private void OnImageButtonClicked(object? sender, EventArgs? e)
    {
        if (sender is not ImageButton button)
        {
            return;
        }

        // Buttons are matched by reference; any other ImageButton leaves Align unchanged but still
        // raises the event with the current value.
        if (button == LeftImageButton)
        {
            Align = SKTextAlign.Left;
        }
        else if (button == CenterImageButton)
        {
            Align = SKTextAlign.Center;
        }
        else if (button == RightImageButton)
        {
            Align = SKTextAlign.Right;
        }

        TextAlignChanged?.Invoke(this, Align);
    }
}
