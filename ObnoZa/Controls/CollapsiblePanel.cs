/*
 * Builds a bordered, collapsible section entirely in code, binding the inner header and body views
 * back to the control's own bindable properties. Setting Title, TitleImage, PanelContent or
 * IsPanelVisible from XAML or a binding therefore updates the inner views. A tap on the header
 * flips IsPanelVisible, which drives both the body's visibility and the arrow's rotation. Because
 * ContentProperty names PanelContent, child markup placed inside the element becomes the body and
 * does not replace the whole Content tree.
 */
using ObnoZa.Resources.Strings;

namespace ObnoZa.Controls;

/// <summary>
/// A bordered section: a header with an icon and a title, and below it the panel content, which a
/// tap on the header shows or hides.
/// </summary>
[ContentProperty(nameof(PanelContent))]
public class CollapsiblePanel : ContentView
{
    public static readonly BindableProperty TitleProperty = BindableProperty.Create(nameof(Title), typeof(string), typeof(CollapsiblePanel));
    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public static readonly BindableProperty TitleImageProperty = BindableProperty.Create(nameof(TitleImage), typeof(ImageSource), typeof(CollapsiblePanel));
    public ImageSource TitleImage
    {
        get => (ImageSource)GetValue(TitleImageProperty);
        set => SetValue(TitleImageProperty, value);
    }

    public static readonly BindableProperty PanelContentProperty = BindableProperty.Create(nameof(PanelContent), typeof(View), typeof(CollapsiblePanel));
    public View PanelContent
    {
        get => (View)GetValue(PanelContentProperty);
        set => SetValue(PanelContentProperty, value);
    }

    /// <summary>
    /// Defaults to true (open) and binds two-way, so a header tap is written back to any bound view
    /// model. The change callback does not run for the default value, so _arrow starts at Rotation
    /// 180 to match the open default.
    /// </summary>
    public static readonly BindableProperty IsPanelVisibleProperty = BindableProperty.Create(nameof(IsPanelVisible), typeof(bool), typeof(CollapsiblePanel), true, BindingMode.TwoWay,
        propertyChanged: (b, _, n) => ((CollapsiblePanel)b)._arrow.Rotation = (bool)n ? 180 : 0);
    public bool IsPanelVisible
    {
        get => (bool)GetValue(IsPanelVisibleProperty);
        set => SetValue(IsPanelVisibleProperty, value);
    }

    // Points down while the panel is closed, up while it is open.
    private readonly Image _arrow = new() { Source = "arrow_down.png", WidthRequest = 24, HeightRequest = 24, VerticalOptions = LayoutOptions.Center, Rotation = 180 };

    public CollapsiblePanel()
    {
        var icon = new Image { WidthRequest = 24, HeightRequest = 24, VerticalOptions = LayoutOptions.Center };
        // Bindings here use source: this, so they read the panel's own properties whatever
        // BindingContext the page gives the panel.
        icon.SetBinding(Image.SourceProperty, new Binding(nameof(TitleImage), source: this));
        var title = new Label { VerticalOptions = LayoutOptions.Center };
        title.SetDynamicResource(StyleProperty, "SliceTitleText");
        title.SetBinding(Label.TextProperty, new Binding(nameof(Title), source: this));

        var header = new Grid { ColumnDefinitions = { new(GridLength.Auto), new(GridLength.Star), new(GridLength.Auto) }, ColumnSpacing = 12, Padding = 16 };
        header.Add(icon, 0);
        header.Add(title, 1);
        header.Add(_arrow, 2);
        SemanticProperties.SetHint(header, AppResources.Acc_HintExpandCollapse);
        var tap = new TapGestureRecognizer();
        tap.Tapped += (_, _) => IsPanelVisible = !IsPanelVisible;
        header.GestureRecognizers.Add(tap);

        // The body has its own wrapper, so hiding it hides whatever PanelContent holds while the
        // header row stays visible.
        var panel = new ContentView();
        panel.SetBinding(ContentView.ContentProperty, new Binding(nameof(PanelContent), source: this));
        panel.SetBinding(IsVisibleProperty, new Binding(nameof(IsPanelVisible), source: this));

        var border = new Border { Content = new VerticalStackLayout { Children = { header, panel } } };
        border.SetDynamicResource(StyleProperty, "RoundedBorder");
        Content = border;
    }
}
