using CommunityToolkit.Maui.Views;

namespace ObnoZa.Popups;

/// <summary>
/// Popup that shows information messages.
/// </summary>
public partial class InfoPopup : Popup
{
    public event EventHandler ActionButtonClicked;

    /// <summary>
    /// Constructor for the <see cref="InfoPopup"/> class.
    /// </summary>
    /// <param name="message">Information message.</param>
    /// <param name="actionButtonText">Text to display in the action button.</param>
    public InfoPopup(string message = "", string actionButtonText = null)
    {
        InitializeComponent();
        Message.Text = message;
        // Only null hides the button; an empty string still shows an empty, clickable button.
        if (actionButtonText != null)
        {
            ActionButton.Text      = actionButtonText;
            ActionButton.IsVisible = true;
        }
    }

    /// <summary>
    /// Method to execute when the action button is clicked.
    /// </summary>
    /// <param name="sender">Who dispatched the event.</param>
    /// <param name="e">Event parameters.</param>
    private void ActionButton_OnClicked(object sender, EventArgs e)
    {
        // Listeners run before the popup closes, so they can still read its state; the event is
        // raised even when nobody has subscribed.
        ActionButtonClicked?.Invoke(this, EventArgs.Empty);
        // The returned task is not awaited, so the handler returns before the close finishes.
        CloseAsync();
    }
}
