// Stand-in for the platform's pointer and keyboard input, with no renderer to hit-test: a view is found
// by what a person reads on it (shown text, SemanticProperties.Description, AutomationId, x:Name or the
// image file), in the open popups first, then the page and the Shell flyout, and gets what a click,
// typing, a value change or a mouse drag raises there. The lists' item views are created from their
// templates, as the platform's list does.
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls.Internals;

namespace MauiHost;

public sealed partial class HostRunner
{
    private const BindingFlags Internal = BindingFlags.Instance | BindingFlags.NonPublic;
    private static readonly MethodInfo NameOf = typeof(NameScope).GetMethod("NameOf", Internal)!;
    private static readonly MethodInfo SendTapped = typeof(TapGestureRecognizer).GetMethod("SendTapped", Internal)!;
    private static readonly MethodInfo SendDragStarting = typeof(DragGestureRecognizer).GetMethod("SendDragStarting", Internal)!;
    private static readonly MethodInfo SendDrop = typeof(DropGestureRecognizer).GetMethod("SendDrop", Internal)!;
    private static readonly MethodInfo SendDropCompleted = typeof(DragGestureRecognizer).GetMethod("SendDropCompleted", Internal)!;
    private readonly ConditionalWeakTable<ItemsView, Dictionary<object, View>> _itemViews = new();
    private IView? _focused;
    private MenuFlyout? _menu;

    /// <summary>What the screen shows, front first, one line each (what '?' prints), then the further windows.</summary>
    public IReadOnlyList<string> Read() => OnMain(() =>
        Screen(out var flyout).Select(Line).Concat(flyout.Count > 0 ? ["FLYOUT"] : []).Concat(flyout.Select(Line))
            .Concat(((Application)Application).Windows.Where(w => w != Window && w.Page != null)
                .SelectMany(w => Walk(w.Page!).Select(Line).Prepend($"WINDOW {w.Page!.GetType().Name}")))
            .OfType<string>().ToList());

    /// <summary>
    /// Clicks the first visible match, as a person would: the click reaches the match or the nearest
    /// view around it that takes one.
    /// </summary>
    public void Tap(string what) => OnMain(() =>
    {
        Focus(null);
        var tapped = false;
        var found = Find(what);
        // A click anywhere closes the open context menu.
        _menu = null;
        for (var e = found; e is not null and not Page; e = e.Parent)
        {
            if (e is VisualElement { IsEnabled: false })
                throw new InvalidOperationException($"{what} is disabled");
            switch (tapped ? null : e)
            {
                case IButtonController button:
                    button.SendPressed();
                    button.SendReleased();
                    button.SendClicked();
                    return true;
                case RadioButton radio:
                    radio.IsChecked = true;
                    return true;
                case CheckBox check:
                    check.IsChecked = !check.IsChecked;
                    return true;
                case Switch toggle:
                    toggle.IsToggled = !toggle.IsToggled;
                    return true;
                case MenuItem item:
                    ((IMenuItemController)item).Activate();
                    return true;
                case BaseShellItem item:
                    ((IShellController)Shell.Current).OnFlyoutItemSelected(item);
                    return true;
                case View view when Taps(view).ToList() is { Count: > 0 } taps:
                    // A desktop click also presses and releases the pointer on the view.
                    foreach (var pointer in view.GestureRecognizers.OfType<PointerGestureRecognizer>())
                    {
                        SendPointer(pointer, view, "SendPointerPressed");
                        SendPointer(pointer, view, "SendPointerReleased");
                    }
                    taps.ForEach(tap => SendTapped.Invoke(tap, [view, null]));
                    tapped = true;
                    break;
            }
            if (IsItem(e) && e.Parent is SelectableItemsView { SelectionMode: not SelectionMode.None } list)
            {
                if (list.SelectionMode == SelectionMode.Single)
                    list.SelectedItem = e.BindingContext;
                else if (!list.SelectedItems.Remove(e.BindingContext))
                    list.SelectedItems.Add(e.BindingContext);
                return true;
            }
        }
        return tapped ? true : throw new InvalidOperationException($"{what} takes no tap");
    });

    /// <summary>A click beside the newest popup: it closes the popup when the popup allows that.</summary>
    public void TapOutside() => OnMain(() =>
    {
        var popup = Popup.OpenPopups.LastOrDefault() ?? throw new InvalidOperationException("no popup is open");
        if (popup.CanBeDismissedByTappingOutsideOfPopup)
            popup.Close();
        return true;
    });

    /// <summary>A secondary-button click: it reaches the nearest view around the match with a gesture for it.</summary>
    public void RightClick(string what) => OnMain(() =>
    {
        for (var e = Find(what); e is not null and not Page; e = e.Parent)
        {
            if (e is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().Where(t => t.Buttons.HasFlag(ButtonsMask.Secondary)).ToList() is { Count: > 0 } taps)
            {
                taps.ForEach(tap => SendTapped.Invoke(tap, [view, null]));
                return true;
            }
        }
        throw new InvalidOperationException($"{what} takes no right click");
    });

    /// <summary>Types the text into the entry, editor or search bar, which takes the focus.</summary>
    public void Type(string what, string text) => OnMain(() =>
    {
        var input = Find<InputView>(what);
        Focus(input);
        input.Text = text;
        return true;
    });

    /// <summary>Presses Enter in the entry or editor, or the search key of a search bar.</summary>
    public void Enter(string what) => OnMain(() =>
    {
        switch (Find<InputView>(what))
        {
            case Entry entry: entry.SendCompleted(); break;
            case Editor editor: editor.SendCompleted(); break;
            case SearchBar search: search.OnSearchButtonPressed(); break;
        }
        return true;
    });

    /// <summary>Sets a switch, check box, radio button, slider (dragged), stepper or picker (by item text or index).</summary>
    public void Set(string what, string value) => OnMain(() =>
    {
        Focus(null);
        switch (Find<View>(what, v => v is Switch or CheckBox or RadioButton or Slider or Stepper or Picker))
        {
            case Switch toggle: toggle.IsToggled = bool.Parse(value); break;
            case CheckBox check: check.IsChecked = bool.Parse(value); break;
            case RadioButton radio: radio.IsChecked = bool.Parse(value); break;
            case Stepper stepper: stepper.Value = double.Parse(value, CultureInfo.InvariantCulture); break;
            case Slider slider:
                ((ISlider)slider).DragStarted();
                slider.Value = double.Parse(value, CultureInfo.InvariantCulture);
                ((ISlider)slider).DragCompleted();
                break;
            case Picker picker:
                var index = picker.Items.ToList().FindIndex(i => string.Equals(i, value, StringComparison.OrdinalIgnoreCase));
                picker.SelectedIndex = index >= 0 ? index
                    : int.TryParse(value, out var n) && n < picker.Items.Count ? n
                    : throw new InvalidOperationException($"{what} has no item {value}");
                break;
        }
        return true;
    });

    /// <summary>Drags the first view onto the second with the mouse: DragStarting, DragOver, Drop and DropCompleted.</summary>
    public void Drag(string from, string to) => Invoke(async () =>
    {
        var (source, drag) = Gesture<DragGestureRecognizer>(from, g => g.CanDrag);
        var (_, drop) = Gesture<DropGestureRecognizer>(to, g => g.AllowDrop);
        var start = (DragStartingEventArgs)SendDragStarting.Invoke(drag, [source, null, null])!;
        if (start.Cancel)
            return;
        var over = new DragEventArgs(start.Data);
        drop.SendDragOver(over);
        if (over.AcceptedOperation != DataPackageOperation.None)
            await (Task)SendDrop.Invoke(drop, [new DropEventArgs(start.Data.View)])!;
        SendDropCompleted.Invoke(drag, [new DropCompletedEventArgs()]);
    }).GetAwaiter().GetResult();

    /// <summary>Right-clicks the first visible match: the context menu of the nearest view around it opens.</summary>
    public void Menu(string what) => OnMain(() =>
    {
        for (var e = Find(what); e != null; e = e.Parent)
            if (FlyoutBase.GetContextFlyout(e) is MenuFlyout menu)
                return _menu = menu;
        throw new InvalidOperationException($"{what} has no context menu");
    });

    private T OnMain<T>(Func<T> func) =>
        _dispatcher.IsDispatchRequired ? Invoke(() => Task.FromResult(func())).GetAwaiter().GetResult() : func();

    private void Focus(IView? view)
    {
        if (_focused == view)
            return;
        if (_focused != null)
            _focused.IsFocused = false;
        _focused = view;
        if (view != null)
            view.IsFocused = true;
    }

    /// <summary>The popups (newest first) and the page; the flyout's header and items when the flyout shows.</summary>
    private List<Element> Screen(out List<Element> flyout)
    {
        var roots = (_menu?.OfType<Element>() ?? []).Concat(Popup.OpenPopups.Reverse()).ToList();
        flyout = [];
        if (Shell.Current is not { } shell)
            return roots.SelectMany(Walk).ToList();
        if (shell.CurrentPage != null)
            roots.Add(shell.CurrentPage);
        if (((IFlyoutView)shell).FlyoutBehavior == FlyoutBehavior.Locked || shell.FlyoutIsPresented)
        {
            if (shell.FlyoutHeader is Element header)
                flyout.AddRange(Walk(header));
            flyout.AddRange(((IShellController)shell).GenerateFlyoutGrouping().SelectMany(g => g).Where(Shell.GetFlyoutItemIsVisible));
        }
        return roots.SelectMany(Walk).ToList();
    }

    private IEnumerable<Element> Walk(Element element)
    {
        if (element is VisualElement { IsVisible: false })
            yield break;
        yield return element;
        IEnumerable<Element> children = element switch
        {
            ItemsView list => ItemViews(list),
            Page page => [.. page.ToolbarItems, .. Children(page)],
            _ => Children(element),
        };
        foreach (var child in children.ToList())
            foreach (var e in Walk(child))
                yield return e;
    }

    private static IEnumerable<Element> Children(Element element) =>
        ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>().Where(c => c is not Popup);

    /// <summary>The list's item views, made from its template for each item and kept while the item stays.</summary>
    private List<Element> ItemViews(ItemsView list)
    {
        var views = _itemViews.GetOrCreateValue(list);
        var items = list.ItemsSource?.Cast<object>().Where(i => i != null).ToList() ?? [];
        foreach (var gone in views.Keys.Except(items).ToList())
        {
            list.RemoveLogicalChild(views[gone]);
            views.Remove(gone);
        }
        return items.Select(item => views.TryGetValue(item, out var view) ? view : views[item] = Realize(list, item))
            .ToList<Element>();
    }

    private static View Realize(ItemsView list, object item)
    {
        var template = list.ItemTemplate is DataTemplateSelector selector ? selector.SelectTemplate(item, list) : list.ItemTemplate;
        var view = template?.CreateContent() as View ?? new Label { Text = item.ToString() };
        view.BindingContext = item;
        list.AddLogicalChild(view);
        return view;
    }

    private static void SendPointer(PointerGestureRecognizer pointer, View view, string name)
    {
        var send = typeof(PointerGestureRecognizer).GetMethod(name, Internal)!;
        send.Invoke(pointer, send.GetParameters().Select((p, i) => i == 0 ? view : p.HasDefaultValue ? p.DefaultValue : null).ToArray());
    }

    private static bool IsItem(Element e) =>
        e.Parent is ItemsView || (e.Parent is Layout layout && BindableLayout.GetItemsSource(layout) != null);

    private static IEnumerable<TapGestureRecognizer> Taps(View view) =>
        view.GestureRecognizers.OfType<TapGestureRecognizer>().Where(t => t.NumberOfTapsRequired == 1 && t.Buttons.HasFlag(ButtonsMask.Primary));

    /// <summary>The names by which a person finds the element.</summary>
    private static IEnumerable<string> Names(Element e)
    {
        var shown = e switch
        {
            Label label => label.Text ?? label.FormattedText?.ToString(),
            Button button => button.Text,
            RadioButton radio => radio.Content as string,
            InputView input => input.Placeholder,
            Picker picker => picker.Title,
            Page page => page.Title,
            BaseShellItem item => item.Title,
            MenuItem item => item.Text,
            _ => null,
        };
        var image = e switch { Image i => i.Source, ImageButton b => b.Source, _ => null } as FileImageSource;
        string?[] names = [shown, SemanticProperties.GetDescription(e), e.AutomationId, XName(e), image?.File];
        return names.Where(n => !string.IsNullOrWhiteSpace(n)).Distinct().Cast<string>();
    }

    private static string? XName(Element e)
    {
        for (var scope = e; scope != null; scope = scope.Parent)
            if (NameScope.GetNameScope(scope) is NameScope names && NameOf.Invoke(names, [e]) is string name)
                return name;
        return null;
    }

    /// <summary>The element's names, or those of the first named view inside it.</summary>
    private string Label(Element e) =>
        string.Join(" | ", Walk(e).Select(Names).FirstOrDefault(n => n.Any()) ?? []);

    private string? Line(Element e)
    {
        var names = string.Join(" | ", Names(e));
        return e switch
        {
            Popup => "POPUP",
            _ when IsItem(e) => $"ITEM {Label(e)}",
            IButtonController or MenuItem or BaseShellItem => $"TAP {Label(e)}",
            View view when Taps(view).Any() => $"TAP {Label(e)}",
            InputView input => $"ENTRY {names}: {input.Text}",
            Switch toggle => $"SWITCH {names}: {toggle.IsToggled}",
            CheckBox check => $"CHECKBOX {names}: {check.IsChecked}",
            RadioButton radio => $"RADIO {names}: {radio.IsChecked}",
            Slider slider => $"SLIDER {names}: {slider.Value.ToString(CultureInfo.InvariantCulture)}",
            Stepper stepper => $"STEPPER {names}: {stepper.Value.ToString(CultureInfo.InvariantCulture)}",
            Picker picker => $"PICKER {names}: {picker.Items.ElementAtOrDefault(picker.SelectedIndex)} ({string.Join(" | ", picker.Items)})",
            Label label when (label.Text ?? label.FormattedText?.ToString()) is { Length: > 0 } text => $"TEXT {text}",
            Page { Title.Length: > 0 } page => $"TEXT {page.Title}",
            _ => null,
        };
    }

    private Element Find(string what)
    {
        IEnumerable<Element> scope = Screen(out var flyout).Concat(flyout);
        Element? found = null;
        // "A > B" finds B inside A.
        foreach (var part in what.Split(" > ", StringSplitOptions.TrimEntries))
        {
            found = scope.FirstOrDefault(e => Names(e).Contains(part, StringComparer.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException($"nothing shown is called {part}");
            scope = Walk(found).Skip(1);
        }
        return found!;
    }

    /// <summary>The match itself or the first visible one inside it that is a T.</summary>
    private T Find<T>(string what, Func<T, bool>? accepts = null) where T : Element =>
        Walk(Find(what)).OfType<T>().FirstOrDefault(accepts ?? (_ => true))
            ?? throw new InvalidOperationException($"{what} is no {typeof(T).Name}");

    private (View, T) Gesture<T>(string what, Func<T, bool> enabled) where T : GestureRecognizer
    {
        for (var e = Find(what); e is not null and not Page; e = e.Parent)
            if (e is View view && view.GestureRecognizers.OfType<T>().FirstOrDefault(enabled) is { } gesture)
                return (view, gesture);
        throw new InvalidOperationException($"{what} has no {typeof(T).Name}");
    }

    /// <summary>
    /// tap WHAT, tapoutside, type WHAT TEXT, enter WHAT, set WHAT VALUE, drag FROM TO; a WHAT with spaces is
    /// quoted, except as the last argument. Returns false for any other line.
    /// </summary>
    private bool Command(string line)
    {
        var verb = line.Split(' ', 2)[0];
        var (first, rest) = Argument(line[verb.Length..].Trim());
        switch (verb)
        {
            case "tap": Tap(Unquote(line[3..].Trim())); break;
            case "tapoutside": TapOutside(); break;
            case "rightclick": RightClick(Unquote(line[10..].Trim())); break;
            case "enter": Enter(Unquote(line[5..].Trim())); break;
            case "type": Type(first, Unquote(rest)); break;
            case "set": Set(first, Unquote(rest)); break;
            case "drag": Drag(first, Unquote(rest)); break;
            case "menu": Menu(Unquote(line[4..].Trim())); break;
            default: return false;
        }
        return true;
    }

    private static (string, string) Argument(string text)
    {
        var end = text.StartsWith('"') ? text.IndexOf('"', 1) : text.IndexOf(' ');
        return end < 0 ? (Unquote(text), "") : (Unquote(text[..(end + 1)].Trim()), text[(end + 1)..].Trim());
    }

    private static string Unquote(string text) =>
        text.Length >= 2 && text[0] == '"' && text[^1] == '"' ? text[1..^1] : text;
}
