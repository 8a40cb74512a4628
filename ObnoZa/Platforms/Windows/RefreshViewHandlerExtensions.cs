/*
 * Collapses the RefreshVisualizer of each WinUI RefreshContainer by appending a step to the
 * RefreshView handler mapping. The collapse runs immediately and again on the container's Loaded
 * event, because the visualizer may not exist before the template is applied.
 */
using Microsoft.Maui.Handlers;
using DispatcherQueue = Microsoft.UI.Dispatching.DispatcherQueue;
using DispatcherQueuePriority = Microsoft.UI.Dispatching.DispatcherQueuePriority;
using MauiApp = Microsoft.Maui.Controls.Application;
using RefreshContainer = Microsoft.UI.Xaml.Controls.RefreshContainer;
using RefreshVisualizer = Microsoft.UI.Xaml.Controls.RefreshVisualizer;
using UiApp = Microsoft.UI.Xaml.Application;
using UiVisibility = Microsoft.UI.Xaml.Visibility;

namespace ObnoZa.Platforms.Windows;

/// <summary>
/// Hides the RefreshVisualizer that WinUI shows at the top of a refreshing
/// list, right after MAUI configures it and again when the container loads.
/// </summary>
internal static class RefreshViewHandlerExtensions
{
    const string MapperKey = "ObnoZaHideRefreshVisualizer";

    public static void HideRefreshVisualizer()
    {
        RefreshViewHandler.Mapper.AppendToMapping(MapperKey, (handler, _) =>
        {
            if (handler.PlatformView is not { } container)
                return;

            CollapseVisualizer(container);
            // Removing the handler before adding it keeps exactly one subscription when the
            // mapping runs repeatedly for the same container.
            container.Loaded -= OnRefreshContainerLoaded;
            container.Loaded += OnRefreshContainerLoaded;
        });
    }

    static void OnRefreshContainerLoaded(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        if (sender is RefreshContainer container)
            CollapseVisualizer(container);
    }

    static void CollapseVisualizer(RefreshContainer container)
    {
        // A null visualizer is skipped; the Loaded handler retries once the container is in the
        // tree.
        if (container.Visualizer is { } visualizer)
            visualizer.Visibility = UiVisibility.Collapsed;
    }
}
