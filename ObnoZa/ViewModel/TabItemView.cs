/*
 * Adds a two-way bindable string ImageSource to UraniumUI's TabItem; the CLR property reads and
 * writes through the BindableProperty, so bindings and styles see each change.
 */
using Microsoft.Maui.Controls;
using UraniumUI.Material.Controls;

namespace ObnoZa.ViewModel;

public class TabItemView : TabItem
{
    public static readonly BindableProperty ImageSourceProperty =
        BindableProperty.Create(
            nameof(ImageSource),
            typeof(string)!,
            typeof(TabItemView),
            default(string)!,
            BindingMode.TwoWay
            );

    public string ImageSource
    {
        get => (string)GetValue(ImageSourceProperty);
        set => SetValue(ImageSourceProperty, value);
    }
}
