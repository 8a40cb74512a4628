// Stands in for CommunityToolkit.Maui.Views.PopupExtensions (the CommunityToolkit.Maui 11 location of
// ShowPopup/ShowPopupAsync). The task ends when the popup closes, with the value given to Close.
namespace CommunityToolkit.Maui.Views;

public static class PopupExtensions
{
    public static void ShowPopup<TPopup>(this Page page, TPopup popup) where TPopup : Popup
        => _ = popup.Show(page);

    public static Task<object?> ShowPopupAsync<TPopup>(this Page page, TPopup popup) where TPopup : Popup
        => popup.Show(page);
}
