/*
 * A tab control that keeps its tabs in a bindable collection and shows one tab's content at a time
 * inside a shared container. Picking a header, or the header's first load, sets SelectedTab. Its
 * change callback updates the IsSelected flags, then on the dispatcher hides all content already
 * added, builds the new tab's content from its template if needed, shows it and raises
 * SelectedTabChanged. Built content stays in the container, so switching back to a tab only
 * toggles visibility.
 */
using System.Collections.ObjectModel;

namespace ObnoZa.Controls
{
    public partial class CustomTabView : ContentView
    {
        public ObservableCollection<TabItemView> Tabs
        {
            get => (ObservableCollection<TabItemView>)GetValue(TabsProperty);
            set => SetValue(TabsProperty, value);
        }

        public TabItemView SelectedTab
        {
            get => (TabItemView)GetValue(SelectedTabProperty);
            set => SetValue(SelectedTabProperty, value);
        }

        /// <summary>
        /// Null when no tab is selected or the selected tab's content has not been built yet.
        /// </summary>
        public View? CurrentTabContent => SelectedTab?.TabContent;


        public CustomTabView()
        {
            // Each instance gets its own collection, because the bindable default for Tabs is
            // null.
            Tabs = new ObservableCollection<TabItemView>();
            InitializeComponent();
            // The control is its own binding context, so its XAML binds straight to Tabs and
            // SelectedTab.
            BindingContext = this;
        }

        public event EventHandler<TabItemView>? SelectedTabChanged;


        private static void OnSelectedTabChanged(BindableObject bindable, object? oldValue, object? newValue)
        {
            if (bindable is CustomTabView tabView)
            {
                if (oldValue is TabItemView oldTab)
                    oldTab.IsSelected = false;

                if (newValue is TabItemView newTab)
                {
                    newTab.IsSelected = true;

                    // The visual switch is queued on the dispatcher, so the content is not yet
                    // shown when this callback returns.
                    tabView.Dispatcher.Dispatch(async () =>
                    {
                        // True only when the content still has to be built from the template,
                        // which is the case that shows the overlay.
                        var loadingContent = newTab.TabContent == null && newTab.ContentTemplate != null;
                        if (loadingContent)
                        {
                            tabView.LoadingOverlay.IsVisible = true;
                        }


                        // Every tab whose content is in the container is hidden, not just the old
                        // one, so at most the new tab's content ends up visible.
                        foreach (var tab in tabView.Tabs)
                        {
                            if (tab.TabContent != null && tabView.ContentContainer.Children.Contains(tab.TabContent))
                            {
                                tab.TabContent.IsVisible = false;
                            }
                        }

                        if (loadingContent)
                        {
                            // Waiting here lets the overlay show before the content is built.
                            await Task.Delay(50);
                        }

                        tabView.EnsureTabContentLoaded(newTab);

                        if (newTab.TabContent != null)
                        {
                            newTab.TabContent.IsVisible = true;
                        }

                        // The overlay is hidden even if no content could be built, and listeners
                        // are told only after the new content is visible.
                        tabView.LoadingOverlay.IsVisible = false;
                        tabView.SelectedTabChanged?.Invoke(tabView, newTab);
                    });
                }
            }
        }

        private void EnsureTabContentLoaded(TabItemView tab)
        {
            // The template runs at most once per tab, and later selections reuse the stored view.
            if (tab.TabContent == null && tab.ContentTemplate != null)
            {
                // If the template does not produce a View, the cast gives null, so nothing is
                // added or shown.
                var content = tab.ContentTemplate.CreateContent() as View;
                tab.TabContent = content;
            }

            // The Contains check keeps a reused view from being added to the container twice.
            if (tab.TabContent != null && !ContentContainer.Children.Contains(tab.TabContent))
            {
                ContentContainer.Children.Add(tab.TabContent);
            }
        }

        private void OnTabHeaderSizeChanged(object? sender, EventArgs e)
        {
            if (TabHeader.Width > 0 && Tabs.Count > 0)
            {
                // With a 400-wide header and 4 tabs, each item gets 400 / 4 - 2 = 98.
                var tabWidth = (TabHeader.Width / Tabs.Count) - 2;
                foreach (var item in TabHeader.ItemsSource)
                {
                    if (item is TabItemView tabItem)
                        tabItem.TabWidth = tabWidth;
                }
            }
        }

        private void OnTabHeaderLoaded(object? sender, EventArgs e)
        {
            var tabs = Tabs;

            // _firstLoad limits the default pick of the first tab to one time, so a later header
            // load does not override the current selection.
            if (tabs.Count > 0 && _firstLoad)
            {
                SelectedTab = tabs[0];
                _firstLoad = false;
            }
        }

        private void OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            // An empty selection is ignored, so SelectedTab keeps the last tab.
            if (e.CurrentSelection.Count > 0 && e.CurrentSelection[0] is TabItemView selectedTab)
            {
                SelectedTab = selectedTab;
            }
        }

        public static readonly BindableProperty TabsProperty =
            BindableProperty.Create(nameof(Tabs), typeof(ObservableCollection<TabItemView>), typeof(CustomTabView), null,
                propertyChanging: null, propertyChanged: null, validateValue: null, coerceValue: null, defaultValueCreator: null, defaultBindingMode: Microsoft.Maui.Controls.BindingMode.TwoWay);

        public static readonly BindableProperty SelectedTabProperty =
            BindableProperty.Create(nameof(SelectedTab), typeof(TabItemView), typeof(CustomTabView), null, Microsoft.Maui.Controls.BindingMode.TwoWay, null, OnSelectedTabChanged, null, null, null);

        private bool _firstLoad = true;
    }
}
