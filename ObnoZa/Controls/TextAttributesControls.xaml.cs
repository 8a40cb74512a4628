using ObnoZa.Model.Enum;

namespace ObnoZa.Controls;

/// <summary>
///     Interaction logic for TextAttributesControls.xaml
/// </summary>
public partial class TextAttributesControls
{
    /// <summary>
    ///     Initializes a new instance of the <see cref="TextAttributesControls"/> class.
    /// </summary>
    public TextAttributesControls()
    {
        InitializeComponent();
        // The control is its own binding context, so the XAML bindings on IsBold, IsItalic and
        // IsUnderline resolve against this instance, matching the x:DataType declared in the
        // markup.
        BindingContext = this;
    }

    /// <summary>
    ///     Occurs when [text sk font style changed].
    /// </summary>
    public event EventHandler<TextAttributesEnum> TextSkFontStyleChanged;

    /// <summary>
    ///     The is bold property
    /// </summary>
    public static readonly BindableProperty IsBoldProperty = BindableProperty.Create
    (
        nameof (IsBold),
        typeof (bool),
        typeof (TextAttributesControls),
        propertyChanged: OnBoldChanged,
        defaultBindingMode: BindingMode.TwoWay
    );

    /// <summary>
    ///     Gets a value indicating whether this instance is bold.
    /// </summary>
    /// <value><c>true</c> if this instance is bold; otherwise, <c>false</c>.</value>
    public bool IsBold
    {
        get => (bool) GetValue (IsBoldProperty);
        set => SetValue (IsBoldProperty, value);
    }

    /// <summary>
    ///     The is italic property
    /// </summary>
    public static readonly BindableProperty IsItalicProperty = BindableProperty.Create
    (
        nameof (IsItalic),
        typeof (bool),
        typeof (TextAttributesControls),
        propertyChanged: OnItalicChanged,
        defaultBindingMode: BindingMode.TwoWay
    );

    /// <summary>
    ///     Gets a value indicating whether this instance is italic.
    /// </summary>
    /// <value><c>true</c> if this instance is italic; otherwise, <c>false</c>.</value>
    public bool IsItalic
    {
        get => (bool) GetValue (IsItalicProperty);
        set => SetValue (IsItalicProperty, value);
    }

    /// <summary>
    ///     The is underline property
    /// </summary>
    public static readonly BindableProperty IsUnderlineProperty = BindableProperty.Create
    (
        nameof (IsUnderline),
        typeof (bool),
        typeof (TextAttributesControls),
        propertyChanged: OnUnderlineChanged,
        defaultBindingMode: BindingMode.TwoWay
    );

    /// <summary>
    ///     Gets a value indicating whether this instance is underline.
    /// </summary>
    /// <value><c>true</c> if this instance is underline; otherwise, <c>false</c>.</value>
    public bool IsUnderline
    {
        get => (bool) GetValue (IsUnderlineProperty);
        set => SetValue (IsUnderlineProperty, value);
    }

    /// <summary>
    ///     Called when [bold changed].
    /// </summary>
    /// <param name="bindable">The bindable.</param>
    /// <param name="oldvalue">The oldvalue.</param>
    /// <param name="newvalue">The newvalue.</param>
    private static void OnBoldChanged (BindableObject bindable, object oldvalue, object newvalue)
    {
        // The pattern guard ignores anything that is not this control type or whose new value is
        // not a bool.
        if (bindable is TextAttributesControls self && newvalue is bool value)
        {
            self.IsBold = value;
        }
    }

    /// <summary>
    ///     Called when [italic changed].
    /// </summary>
    /// <param name="bindable">The bindable.</param>
    /// <param name="oldvalue">The oldvalue.</param>
    /// <param name="newvalue">The newvalue.</param>
    private static void OnItalicChanged (BindableObject bindable, object oldvalue, object newvalue)
    {
        if (bindable is TextAttributesControls self && newvalue is bool value)
        {
            self.IsItalic = value;
        }
    }

    /// <summary>
    ///     Called when [underline changed].
    /// </summary>
    /// <param name="bindable">The bindable.</param>
    /// <param name="oldvalue">The oldvalue.</param>
    /// <param name="newvalue">The newvalue.</param>
    private static void OnUnderlineChanged (BindableObject bindable, object? oldvalue, object? newvalue)
    {
        if (bindable is TextAttributesControls self && newvalue is bool value)
        {
            self.IsUnderline = value;
        }
    }

    /// <summary>
    ///     Called when [image button clicked].
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
    private void OnImageButtonClicked (object? sender, EventArgs e)
    {
        // The style starts as Normal and each active flag is OR-ed in. For example, bold and
        // underline on gives Bold | Underline, and with all three off Normal is reported.
        var fontStyle = TextAttributesEnum.Normal;

        // A sender that is not an ImageButton returns early, so no style is reported for it.
        if (sender is not ImageButton button)
        {
            return;
        }

        // One handler serves all three buttons, so the sender is compared by reference to the
        // named buttons. A sender that matches none toggles nothing but still reports the current
        // combined style.
        switch (button)
        {
            case { } when button == BoldImageButton:
                // Flipping the property updates the button's bound background colour and also
                // pushes the value out through the two-way binding.
                IsBold = !IsBold;

                break;

            case { } when button == ItalicImageButton:
                IsItalic = !IsItalic;

                break;

            case { } when button == UnderlineImageButton:
                IsUnderline = !IsUnderline;

                break;
        }

        if (IsBold)
        {
            fontStyle |= TextAttributesEnum.Bold;
        }

        if (IsItalic)
        {
            fontStyle |= TextAttributesEnum.Italic;
        }

        if (IsUnderline)
        {
            fontStyle |= TextAttributesEnum.Underline;
        }

        // The event is raised only after the toggle, so subscribers receive the new state. With no
        // subscribers nothing happens.
        TextSkFontStyleChanged?.Invoke (this, fontStyle);
    }
}
