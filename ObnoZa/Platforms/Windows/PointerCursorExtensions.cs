/*
 * Sets the system hand cursor on WinUI elements by appending a step to the mappings of several
 * MAUI handlers. Buttons, pickers, check boxes, switches, radio buttons and sliders always get it.
 * Labels, borders, images and layouts get it only with a tap gesture, and collection views only
 * when selection is enabled. Scroll bars inside collection views, scroll views and list views are
 * found by walking the visual tree once the element has loaded. If the template has not yet
 * produced a scroll bar, the walk is retried on each layout pass.
 */
using Microsoft.Maui.Controls.Handlers.Compatibility;
using Microsoft.Maui.Controls.Handlers.Items;
using Microsoft.Maui.Handlers;
using Microsoft.UI.Xaml;
using System.Reflection;
using MauiApp = Microsoft.Maui.Controls.Application;
using UiApp = Microsoft.UI.Xaml.Application;
using UiFrameworkElement = Microsoft.UI.Xaml.FrameworkElement;
using UiScrollBar = Microsoft.UI.Xaml.Controls.Primitives.ScrollBar;
using UiVisualTreeHelper = Microsoft.UI.Xaml.Media.VisualTreeHelper;

namespace ObnoZa.Platforms.Windows;

/// <summary>
/// Shows the system hand cursor over interactive controls, tappable views,
/// selectable collection views and scroll bars.
/// </summary>
internal static class PointerCursorExtensions
{
    const string MapperKey = "ObnoZaHandCursor";

    /// <summary>
    /// UIElement.ProtectedCursor can only be assigned by derived classes,
    /// so it is set through reflection.
    /// </summary>
    private static readonly PropertyInfo ProtectedCursorProperty =
        typeof(UIElement).GetProperty(
            "ProtectedCursor",
            BindingFlags.Instance | BindingFlags.NonPublic)!;

    public static void UseHandCursorOnInteractiveControls()
    {
        ButtonHandler.Mapper.AppendToMapping(MapperKey, (handler, _) =>
            SetHandCursor(handler.PlatformView));

        ImageButtonHandler.Mapper.AppendToMapping(MapperKey, (handler, _) =>
            SetHandCursor(handler.PlatformView));

        PickerHandler.Mapper.AppendToMapping(MapperKey, (handler, _) =>
            SetHandCursor(handler.PlatformView));

        CheckBoxHandler.Mapper.AppendToMapping(MapperKey, (handler, _) =>
            SetHandCursor(handler.PlatformView));

        SwitchHandler.Mapper.AppendToMapping(MapperKey, (handler, _) =>
            SetHandCursor(handler.PlatformView));

        RadioButtonHandler.Mapper.AppendToMapping(MapperKey, (handler, _) =>
            SetHandCursor(handler.PlatformView));

        SliderHandler.Mapper.AppendToMapping(MapperKey, (handler, _) =>
            SetHandCursor(handler.PlatformView));

        LabelHandler.Mapper.AppendToMapping(
            MapperKey,
            (handler, view) => SetHandCursorIfTappable(handler.PlatformView, view));

        BorderHandler.Mapper.AppendToMapping(
            MapperKey,
            (handler, view) => SetHandCursorIfTappable(handler.PlatformView, view));

        ImageHandler.Mapper.AppendToMapping(
            MapperKey,
            (handler, view) => SetHandCursorIfTappable(handler.PlatformView, view));

        LayoutHandler.Mapper.AppendToMapping(
            MapperKey,
            (handler, view) => SetHandCursorIfTappable(handler.PlatformView, view));

        // Collection views that allow selection show the hand cursor over
        // their whole list.
        CollectionViewHandler.Mapper.AppendToMapping(
            MapperKey,
            (handler, view) =>
            {
                // Any selection mode other than None counts, so both single and multiple selection
                // show the hand over the whole list.
                if (view is Microsoft.Maui.Controls.CollectionView { SelectionMode: not Microsoft.Maui.Controls.SelectionMode.None })
                    SetHandCursor(handler.PlatformView);

                SetScrollBarCursorWhenLoaded(handler.PlatformView);
            });

        ScrollViewHandler.Mapper.AppendToMapping(
            MapperKey,
            (handler, _) => SetScrollBarCursorWhenLoaded(handler.PlatformView));

        // The compatibility renderer is passed itself because it is the WinUI element whose visual
        // tree holds the scroll bars.
        ListViewRenderer.Mapper.AppendToMapping(
            MapperKey,
            (handler, _) => SetScrollBarCursorWhenLoaded(handler));
    }

    static void SetScrollBarCursorWhenLoaded(UiFrameworkElement element)
    {
        if (element is null)
            return;

        if (element.IsLoaded)
        {
            ApplyScrollBarCursorWhenAvailable(element);
            return;
        }

        // Before load the control template is usually not applied, so the visual tree is walked
        // only after Loaded fires.
        element.Loaded += (_, _) => ApplyScrollBarCursorWhenAvailable(element);
    }

    static void ApplyScrollBarCursorWhenAvailable(UiFrameworkElement element)
    {
        if (ApplyScrollBarCursor(element))
            return;

        // The handler is kept in a variable so it can unsubscribe itself; it stays attached to
        // LayoutUpdated until a walk finds at least one scroll bar.
        EventHandler<object>? retry = null;
        retry = (_, _) =>
        {
            if (ApplyScrollBarCursor(element))
                element.LayoutUpdated -= retry;
        };
        element.LayoutUpdated += retry;
    }

    /// <summary>
    /// Walks the tree depth first and stops descending at each scroll bar it finds. It returns true
    /// if any branch held one, so two scroll bars in different branches both get the cursor.
    /// </summary>
    static bool ApplyScrollBarCursor(DependencyObject root)
    {
        var applied = false;
        var count = UiVisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = UiVisualTreeHelper.GetChild(root, i);
            if (child is UiScrollBar scrollBar)
            {
                SetHandCursor(scrollBar);
                applied = true;
            }
            else
            {
                // The bitwise-or assignment still visits the remaining children after a match, so
                // every scroll bar is reached rather than only the first.
                applied |= ApplyScrollBarCursor(child);
            }
        }

        return applied;
    }

    static void SetHandCursorIfTappable(UiFrameworkElement element, object view)
    {
        // Only tap recognizers count, and they are checked only when this mapping runs, so
        // gestures added later take effect only if the mapping runs again.
        if (view is Microsoft.Maui.Controls.View mauiView
            && mauiView.GestureRecognizers.Any(g => g is Microsoft.Maui.Controls.TapGestureRecognizer))
            SetHandCursor(element);
    }

    static void SetHandCursor(UiFrameworkElement element)
    {
        if (element is null)
            return;

        // A new system hand cursor object is created for each element and assigned through the
        // reflected non-public setter.
        ProtectedCursorProperty?.SetValue(
            element,
            Microsoft.UI.Input.InputSystemCursor.Create(
                Microsoft.UI.Input.InputSystemCursorShape.Hand));
    }
}
