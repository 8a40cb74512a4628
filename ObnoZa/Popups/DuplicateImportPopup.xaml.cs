/*
 * Asks the user how to handle a design import flagged as a duplicate and records the answer. The
 * constructor fills in the prompt and can hide the apply-to-all row. Each button handler stores
 * its choice and the checkbox state in Result, then closes the popup.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Maui.Views;
using ObnoZa.Resources.Strings;

namespace ObnoZa.Popups;

[SuppressMessage("Style", "IDE0051:Remove unused private members", Justification = "Hides 'unused' IntelliSense warnings due to the XAML-code-behind relationship.")]
[SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "Hides 'unused' IntelliSense warnings due to the XAML-code-behind relationship.")]
public partial class DuplicateImportPopup : Popup
{
    /// <summary>
    /// Only the two button handlers set this, so it keeps its default if the popup closes any other
    /// way.
    /// </summary>
    public DuplicateImportResult Result { get; private set; }

    public DuplicateImportPopup(string designName, bool showApplyToAll)
    {
        InitializeComponent();

        // designName fills the placeholder in the localized message.
        ContentText.Text = string.Format(
            AppResources.Designs_Import_DuplicatePrompt_Message,
            designName);

        // Both handlers still read the checkbox when this row is hidden.
        ApplyToAllRow.IsVisible = showApplyToAll;
    }

    [SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Cannot use underscores in method names due to IntelliSense warnings")]
    private async void OnSkipClicked(object sender, EventArgs e)
    {
        Result = new DuplicateImportResult
        {
            Choice = DuplicateImportChoice.Skip,
            ApplyToAll = ApplyToAllCheckBox.IsChecked
        };
        // Result is assigned first, so it is already set when the popup closes.
        await CloseAsync();
    }

    [SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Cannot use underscores in method names due to IntelliSense warnings")]
    private async void OnImportAnywayClicked(object sender, EventArgs e)
    {
        Result = new DuplicateImportResult
        {
            Choice = DuplicateImportChoice.ImportAnyway,
            ApplyToAll = ApplyToAllCheckBox.IsChecked
        };
        await CloseAsync();
    }

    [SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Cannot use underscores in method names due to IntelliSense warnings")]
    private void OnApplyToAllLabelTapped(object sender, EventArgs e)
    {
        // Tapping the label toggles the checkbox, just as tapping the box does.
        ApplyToAllCheckBox.IsChecked = !ApplyToAllCheckBox.IsChecked;
    }
}
