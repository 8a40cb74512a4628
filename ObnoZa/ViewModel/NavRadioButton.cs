/*
 * A MAUI radio button that shows an icon and a label as its content. The icon is the selected or
 * inactive image path, chosen by the checked state. The content is rebuilt whenever the checked
 * state changes and when the button gets a parent. DefName supplies both the label text and the
 * button's tooltip.
 */
using Microsoft.Maui.Layouts;

namespace ObnoZa.ViewModel;

public class NavRadioButton : RadioButton
{
    private static readonly BindableProperty DefNameProperty = BindableProperty.Create(
        "DefName", typeof(string), typeof(NavRadioButton), string.Empty);

    private static readonly BindableProperty ImageSourceSelectedProperty = BindableProperty.Create(
        "ImageSourceSelected", typeof(string), typeof(NavRadioButton), string.Empty);

    private static readonly BindableProperty ImageSourceInactiveProperty = BindableProperty.Create(
        "ImageSourceInactive", typeof(string), typeof(NavRadioButton), string.Empty);

    public NavRadioButton()
    {
        CheckedChanged += OnMenuItemChanged;
        
        // The constructor runs before any property setter, so this first build uses the default
        // values until OnParentSet rebuilds the content.
        UpdateUi(IsChecked);
    }

    public string DefName
    {
        get => (string)GetValue(DefNameProperty);
        set => SetValue(DefNameProperty, value);
    }

    public string ImageSourceSelected
    {
        get => (string)GetValue(ImageSourceSelectedProperty);
        set => SetValue(ImageSourceSelectedProperty, value);
    }

    public string ImageSourceInactive
    {
        get => (string)GetValue(ImageSourceInactiveProperty);
        set => SetValue(ImageSourceInactiveProperty, value);
    }

    protected override void OnParentSet()
    {
        base.OnParentSet();
        // Rebuilds the content so it picks up property values assigned before the button was
        // attached to a parent.
        UpdateUi(IsChecked);
    }

    private void OnMenuItemChanged(object sender, CheckedChangedEventArgs e)
    {
        if (sender == null) return;
        var menuItem = (RadioButton)sender;
        
        // The handler is subscribed only on this instance, so the sender is this button, and
        // e.Value is the new checked state.
        menuItem.Content = CustomContent(e.Value ? ImageSourceSelected : ImageSourceInactive);
    }

    private void UpdateUi(bool selected)
    {
        Content = CustomContent(selected ? ImageSourceSelected : ImageSourceInactive);
    }

    /// <summary>
    /// Each call builds new views and sets the tooltip on the button as a side effect.
    /// </summary>
    private HorizontalStackLayout CustomContent(string imageName)
    {
        var style = new HorizontalStackLayout
            {
                VerticalOptions = LayoutOptions.Center,
                Padding = new Thickness(8, 0),
                WidthRequest = 250,
            };

        var image = new Image
        {
            Source = imageName,
        };
        style.Add(image);
        
        var text = DefName;

        // The resource lookup needs a Color stored under "MainMenuTextColor"; a missing key or
        // another type throws here.
        var label = new Label
        {
            Text = text,
            Margin = new Thickness(8, 0),
            FontFamily = "OpenSansSemiBold",
            FontSize = 14,
            VerticalTextAlignment = TextAlignment.Center,
            HeightRequest = 44,
            TextColor = (Color)Application.Current.Resources["MainMenuTextColor"],
        };
        style.Add(label);
        
        ToolTipProperties.SetText(this, text);
        
        return style;
    }
}
