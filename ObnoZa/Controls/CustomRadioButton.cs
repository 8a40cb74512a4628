/*
 * Draws a radio-style row from two bindable properties. A change to either runs one shared
 * callback that refreshes both the image and the label.
 */
using ObnoZa.Model.DataModel;
using ObnoZa.Resources.Strings;

namespace ObnoZa.Controls;

/// <summary>
/// A list row with a radio-button image for IsSelected and the Text beside it. Left unset, the two
/// follow the IsSelected and Name of the row's item (a DefaultPatternListItem).
/// </summary>
public class CustomRadioButton : ContentView
{
    public static readonly BindableProperty IsSelectedProperty =
        BindableProperty.Create(nameof(IsSelected), typeof(bool), typeof(CustomRadioButton), false, propertyChanged: OnChanged);

    public static readonly BindableProperty TextProperty =
        BindableProperty.Create(nameof(Text), typeof(string), typeof(CustomRadioButton), string.Empty, propertyChanged: OnChanged);

    private readonly Image _image = new() { HeightRequest = 24, WidthRequest = 24 };
    private readonly Label _label = new() { VerticalTextAlignment = TextAlignment.Center, FontSize = 14, Margin = new Thickness(8, 0) };

    public CustomRadioButton()
    {
        // These bindings name no source, so by default each row reads IsSelected and Name from the
        // BindingContext it is given.
        SetBinding(IsSelectedProperty, new Binding(nameof(DefaultPatternListItem.IsSelected)));
        SetBinding(TextProperty, new Binding(nameof(DefaultPatternListItem.Name)));
        Content = new HorizontalStackLayout { Padding = new Thickness(8, 0), HeightRequest = 44, Children = { _image, _label } };
        SemanticProperties.SetHint(this, AppResources.Acc_HintRadioButton);
        // Called once here because change callbacks do not fire for the defaults (false and
        // empty), and the image would otherwise stay blank until the first change.
        Update();
    }

    public bool IsSelected
    {
        get => (bool)GetValue(IsSelectedProperty);
        set => SetValue(IsSelectedProperty, value);
    }

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    private static void OnChanged(BindableObject bindable, object oldValue, object newValue) =>
        ((CustomRadioButton)bindable).Update();

    private void Update()
    {
        _image.Source = IsSelected ? "radio_button_active.png" : "radio_button_inactive.png";
        _label.Text = Text;
    }
}
