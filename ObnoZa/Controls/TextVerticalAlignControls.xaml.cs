/*
 * A content view whose three image buttons let the user choose top, middle or bottom vertical text
 * alignment. The choice is held in a two-way bindable property and is also reported through an
 * event after each click.
 */
using System.Diagnostics.CodeAnalysis;
using ObnoZa.Model.Enum;
using ObnoZa.Resources.Strings;

namespace ObnoZa.Controls;

public partial class TextVerticalAlignControls: ContentView
{
    public TextVerticalAlignControls()
    {
        InitializeComponent();
        // The control is its own binding context, so the XAML binds to this control's properties.
        BindingContext = this;
    }

    #region VerticalAlign property
    /// <summary>
    /// Two-way mode makes a click-driven change flow back to whatever the property is bound to.
    /// </summary>
    public static readonly BindableProperty VerticalAlignProperty =
        BindableProperty.Create(
            nameof(VerticalAlign),
            typeof(TextVerticalAlign),
            typeof(TextVerticalAlignControls),
            defaultValue: null,
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanged: OnVerticalAlignChanged
        );

    public TextVerticalAlign VerticalAlign
    {
        get => (TextVerticalAlign)GetValue(VerticalAlignProperty);
        set => SetValue(VerticalAlignProperty, value);
    }

    public event EventHandler<TextVerticalAlign>? TextVerticalAlignChanged;

    static void OnVerticalAlignChanged(BindableObject bindable, object oldvalue, object newvalue)
    {
        if (bindable is TextVerticalAlignControls control)
        {
            if (newvalue is TextVerticalAlign align)
            {
                control.VerticalAlign = align;
            }
        }
    }
    #endregion

    void OnImageButtonClicked(object? sender, EventArgs e)
    {
        if (sender is not ImageButton button)
        {
            return;
        }

        // Buttons are matched by reference to the named XAML buttons. Any other ImageButton leaves
        // VerticalAlign unchanged.
        if (button == TopImageButton)
        {
            VerticalAlign = TextVerticalAlign.Top;
        }
        else if (button == MiddleImageButton)
        {
            VerticalAlign = TextVerticalAlign.Middle;
        }
        else if (button == BottomImageButton)
        {
            VerticalAlign = TextVerticalAlign.Bottom;
        }

        // The event fires on every click, even when the alignment did not change.
        TextVerticalAlignChanged?.Invoke(this, VerticalAlign);
    }
}
