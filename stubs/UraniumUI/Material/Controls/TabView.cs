// Stands in for UraniumUI.Material.Controls.TabView: a row of headers made from TabHeaderItemTemplate
// (each bound to its TabItem) above the selected tab's Content. The first tab added is selected at once.
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace UraniumUI.Material.Controls;

[ContentProperty(nameof(Items))]
public class TabView : Grid
{
    public static readonly BindableProperty TabHeaderItemTemplateProperty =
        BindableProperty.Create(nameof(TabHeaderItemTemplate), typeof(DataTemplate), typeof(TabView));

    readonly HorizontalStackLayout headers = [];
    readonly ContentView body = new();

    public TabView()
    {
        RowDefinitions = [new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star)];
        Add(headers);
        this.Add(body, 0, 1);
        var items = new ObservableCollection<TabItem>();
        items.CollectionChanged += OnItemsChanged;
        Items = items;
    }

    public event EventHandler<TabItem>? SelectedTabChanged;

    public IList<TabItem> Items { get; }

    public DataTemplate TabHeaderItemTemplate
    {
        get => (DataTemplate)GetValue(TabHeaderItemTemplateProperty);
        set => SetValue(TabHeaderItemTemplateProperty, value);
    }

    internal TabItem? SelectedTab { get; private set; }

    void OnItemsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        foreach (TabItem tab in e.NewItems ?? Array.Empty<TabItem>())
        {
            tab.TabView = this;
            var header = (View)TabHeaderItemTemplate.CreateContent();
            header.BindingContext = tab;
            headers.Add(header);
            if (SelectedTab is null)
                Select(tab);
        }
    }

    internal void Select(TabItem tab)
    {
        SelectedTab = tab;
        foreach (var item in Items)
            item.NotifyIsSelectedChanged();
        tab.Content ??= (View)tab.ContentTemplate.CreateContent();
        body.Content = tab.Content;
        SelectedTabChanged?.Invoke(this, tab);
    }
}
