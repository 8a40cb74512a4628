// Stands in for CommunityToolkit.Maui.Views.Popup. With no renderer, showing a popup attaches it to the
// page's logical tree (so it inherits the page's BindingContext and dispatcher) and lists it in
// OpenPopups, where the host finds it; closing detaches it, raises Closed and ends the show task.
using System.Collections.ObjectModel;

namespace CommunityToolkit.Maui.Views;

public class Popup : ContentView
{
    static readonly ObservableCollection<Popup> open = [];

    /// <summary>The popups on screen, oldest first. The host watches it to show and answer them.</summary>
    public static ReadOnlyObservableCollection<Popup> OpenPopups { get; } = new(open);

    Page? page;
    TaskCompletionSource<object?>? shown;

    public event EventHandler? Opened;
    public event EventHandler? Closed;

    public bool CanBeDismissedByTappingOutsideOfPopup { get; set; } = true;

    internal Task<object?> Show(Page page)
    {
        this.page = page;
        shown = new();
        page.AddLogicalChild(this);
        open.Add(this);
        Opened?.Invoke(this, EventArgs.Empty);
        return shown.Task;
    }

    public void Close(object? result = null) => Dismiss(result);

    public Task CloseAsync(CancellationToken token = default)
    {
        Dismiss(null);
        return Task.CompletedTask;
    }

    void Dismiss(object? result)
    {
        if (page is null)
            return;
        page.RemoveLogicalChild(this);
        page = null;
        open.Remove(this);
        Closed?.Invoke(this, EventArgs.Empty);
        shown!.TrySetResult(result);
    }
}
