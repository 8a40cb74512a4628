using System.Runtime.CompilerServices;

using ObnoZa.Model.DataModel;

using Microsoft.Maui.Controls.Shapes;

namespace ObnoZa.Components.DesignTemplatesItemContainer;

/// <summary>
/// A ContentView that displays a single design template as an image card with a name overlay.
/// The card shows a hover border via pointer events.
/// </summary>
public partial class DesignTemplatesItemTemplate : ContentView
{
    public DesignTemplatesItemTemplate()
    {
        InitializeComponent();
    }

    // ── Hover support ──

    private void OnPointerEntered(object? sender, PointerEventArgs e)
    {
        // Both resource keys must be in the application resources with these types; otherwise the
        // lookup or the cast throws when the pointer enters.
        if (sender is Border border)
        {
            // Use SolidColorBrush for Stroke
            border.Stroke = new SolidColorBrush((Color)Application.Current!.Resources["PrimaryPurple700"]);
            // Set StrokeThickness individually
            border.StrokeThickness = (double)Application.Current!.Resources["CardBorderHoverStrokeThickness"];
        }
    }

    private void OnPointerExited(object? sender, PointerEventArgs e)
    {
        if (sender is Border border)
        {
            // This resets to Transparent rather than clearing the stroke, so the card matches its
            // default XAML stroke when not hovered.
            border.Stroke = new SolidColorBrush(Colors.Transparent);
            // Set StrokeThickness individually
            border.StrokeThickness = (double)Application.Current!.Resources["CardBorderDefaultStrokeThickness"];
        }
    }
}

public class DesignTemplatesItemTemplateSelector : DataTemplateSelector
{
    public DataTemplate? RegularTemplate { get; set; }
    public DataTemplate? AddTemplate { get; set; }

    protected override DataTemplate? OnSelectTemplate(object item, BindableObject container)
    {
        if (item is ObnoZaImageModel design)
        {
            // The item marked IsFirstItem gets the add card. Every other design gets the regular
            // card. Anything that isn't a ObnoZaImageModel gets no template.
            return design.IsFirstItem ? AddTemplate : RegularTemplate;
        }
        return null;
    }
}
