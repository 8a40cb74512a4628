// Stands in for UraniumUI.Material.Controls.TabItem: one tab of a TabView. Its Content is made from
// ContentTemplate when the tab is first selected; Command (bound by the header) selects it.
using System.Windows.Input;

namespace UraniumUI.Material.Controls;

public class TabItem : BindableObject
{
    public static readonly BindableProperty TitleProperty =
        BindableProperty.Create(nameof(Title), typeof(string), typeof(TabItem));

    public static readonly BindableProperty ContentTemplateProperty =
        BindableProperty.Create(nameof(ContentTemplate), typeof(DataTemplate), typeof(TabItem));

    internal TabView? TabView;

    public TabItem() => Command = new Command(() => TabView?.Select(this));

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public DataTemplate ContentTemplate
    {
        get => (DataTemplate)GetValue(ContentTemplateProperty);
        set => SetValue(ContentTemplateProperty, value);
    }

    public View? Content { get; set; }

    public ICommand Command { get; }

    public bool IsSelected => TabView?.SelectedTab == this;

    internal void NotifyIsSelectedChanged() => OnPropertyChanged(nameof(IsSelected));
}
