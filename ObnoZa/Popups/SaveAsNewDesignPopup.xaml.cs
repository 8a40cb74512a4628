/*
 * Collects a color and a name from the user, then closes; Save stores both in Result, while Close
 * and Skip leave it null. Callers read Result once the popup has closed to tell a save from a
 * dismissal.
 */
using ObnoZa.Controls;
using ObnoZa.Resources.Strings;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls.Shapes;
using SkiaSharp;

namespace ObnoZa.Popups;

public partial class SaveAsNewDesignPopup : Popup
{
    public SaveAsNewDesignPopupResult Result { get; private set; }

    public SaveAsNewDesignPopup() => InitializeComponent();

    /// <summary>
    /// Chains to the parameterless constructor so the XAML controls exist before they are preset.
    /// </summary>
    public SaveAsNewDesignPopup(SKColor initialColor, string initialName = "") : this()
    {
        this.ColorPicker.SelectedColor = initialColor;
        this.NameEntry.Text = initialName;
    }

    private async void OnCloseClicked(object sender, EventArgs e)
    {
        this.Result = null;
        await this.CloseAsync();
    }

    private async void OnSkipClicked(object sender, EventArgs e)
    {
        this.Result = null;
        await this.CloseAsync();
    }

    private async void OnSaveClicked(object sender, EventArgs e)
    {
        // A null entry text becomes an empty string, so a saved result never carries a null name.
        this.Result = new SaveAsNewDesignPopupResult(
            this.ColorPicker.SelectedColor,
            this.NameEntry.Text ?? string.Empty);
        await this.CloseAsync();
    }
}
