/*
 * Shows a title and message in a popup, then reports the choice through DeleteEvent: true from the
 * delete button, false from close.
 */
using CommunityToolkit.Maui.Views;

namespace ObnoZa.Popups;

public partial class CustomAlertPopup : Popup
{
    public event EventHandler<bool> DeleteEvent;

    public CustomAlertPopup(string title, string contentText)
    {
        InitializeComponent();
        PopupTitle.Text = title;
        ContentText.Text = contentText;
    }

    private void OnClickedCloseButton(object sender, EventArgs e)
    {
        // Subscribers hear the choice before closing starts; with none attached, the popup just
        // closes.
        DeleteEvent?.Invoke(this, false);
        CloseAsync();
    }

    private void DeleteButtonOnClicked(object sender, EventArgs e)
    {
        DeleteEvent?.Invoke(this, true);
        CloseAsync();
    }
}
