/*
 * Validates a pasted design link and passes it to the callback only once the popup has closed.
 * Pressing enter in the entry and tapping the import button share one validation path, and typing
 * hides the error label again.
 */
using CommunityToolkit.Maui.Views;
using ObnoZa.Resources.Strings;
using ObnoZa.Services;

namespace ObnoZa.Popups;

public partial class ImportDesignLinkPopup : Popup
{
    private readonly Action<string> _linkAccepted;
    public ImportDesignLinkPopup(Action<string> linkAccepted)
	{
		InitializeComponent();

        _linkAccepted = linkAccepted;
    }

    void OnClickedCloseButton(object sender, EventArgs e)
    {
        CloseAsync();
    }

    void OnEntryTextChanged(object sender, TextChangedEventArgs e)
    {
        ErrorLabel.Opacity = 0;
    }

    void OnEntryCompleted(object sender, EventArgs e)
    {
        TryImport();
    }

    void ImportButtonOnClicked(object sender, EventArgs e)
    {
        TryImport();
    }

    private void TryImport()
    {
        var link = LinkEntry.Text?.Trim();

        Uri? uri;
        // Rejects empty text, relative or malformed URIs, and links that TryParseDeepLink maps to
        // null.
        if (string.IsNullOrEmpty(link) ||
            !Uri.TryCreate(link, UriKind.Absolute, out uri) ||
            DesignBundleService.TryParseDeepLink(uri) == null)
        {
            ErrorLabel.Opacity = 1;
            return;
        }

        EventHandler? handler = null;
        // This one-shot Closed handler removes itself before invoking the callback, so the
        // callback runs after closing and only once.
        handler = (_, _) =>
        {
            Closed -= handler;
            _linkAccepted(link);
        };
        Closed += handler;

        CloseAsync();
    }
}
