// Stands in for CommunityToolkit.Maui.Extensions.PopupExtensions (the CommunityToolkit.Maui 12 location
// of ShowPopup/ShowPopupAsync). Non-generic, so that files importing both namespaces pick the generic
// CommunityToolkit.Maui.Views overloads without ambiguity.
using CommunityToolkit.Maui.Views;

namespace CommunityToolkit.Maui.Extensions;

public static class PopupExtensions
{
    public static void ShowPopup(this Page page, Popup popup) => _ = popup.Show(page);

    public static Task<object?> ShowPopupAsync(this Page page, Popup popup) => popup.Show(page);
}
