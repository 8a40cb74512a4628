/*
 * A popup for editing one text value: it shows a title, subtitle and prefilled entry, hands the
 * entry text to subscribers when Save is clicked, and lets them show progress or warning messages
 * in the popup while they handle it.
 */
using ObnoZa.Resources.Strings;
using CommunityToolkit.Maui.Views;

namespace ObnoZa.Popups;

public partial class EditTextFieldPopup : Popup
{
	/// <summary>
	/// Carries the entry text as it is at the moment Save is clicked; the popup stays open after
	/// raising it.
	/// </summary>
	public event EventHandler<string> SaveNewEntryTextEvent;

	public EditTextFieldPopup(string title, string subtitle, string entryText, string placeholder)
    {
        InitializeComponent();
        PopupTitle.Text = title;
        PopupSubtitle.Text = subtitle;
        PopupEntry.Text = entryText;
        PopupEntry.Placeholder = placeholder;
    }

	private void OnClickedCloseButton(object sender, EventArgs args)
	{
		CloseAsync();
	}

	private void OnEntryTextChanged(object sender, TextChangedEventArgs e)
    {

    }

    private void OnEntryCompleted(object sender, EventArgs e)
    {

    }

	private void SaveButtonOnClicked(object sender, EventArgs e)
	{
		// With no subscriber attached, clicking Save has no effect.
		SaveNewEntryTextEvent?.Invoke(this, PopupEntry.Text);
	}

	public void SetProgressMessage(string message)
	{
		ProgressStatusView.SetProgressMessage(message, true, true);
	}

	public void SetProgressMessageVisibility(bool visible)
	{
		ProgressStatusView.SetProgressVisibility(visible);
	}

	public void SetWarningMessage(string message)
	{
		ProgressStatusView.SetWarningMessage(message, true, false);
	}
}
