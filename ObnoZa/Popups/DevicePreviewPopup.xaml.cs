using ObnoZa.Model.DataModel;
using CommunityToolkit.Maui.Views;
using ObnoZa.Resources.Strings;

namespace ObnoZa.Popups;

/// <summary>
/// Popup that shows a read-only visual preview of a device: its image, LED
/// display, and connection status.
/// </summary>
public partial class DevicePreviewPopup
{
    /// <summary>
    /// Initializes a new instance of the <see cref="DevicePreviewPopup"/> class
    /// populated with the specified device information.
    /// </summary>
    /// <param name="device">The device whose information should be displayed.</param>
    public DevicePreviewPopup(DeviceModel device)
    {
        // Must run first: the named elements below are created here and are null until it returns.
        InitializeComponent();

        DeviceNameLabel.Text = device.Name;
        ConnectionImage.Source = device.ConnectionImageSource;
        ConnectionLabel.Text = device.ConnectionText;
        // The signal icon and label start hidden in the XAML and are only shown here, so devices
        // without Wi-Fi signal data display connection status alone.
        if (device.WifiSignalAvailable)
        {
            SignalIcon.Source = device.WifiSignalIcon;
            SignalIcon.IsVisible = true;
            SignalLabel.Text = device.WifiRssiText;
            SignalLabel.IsVisible = true;
        }

        DeviceDisplay.LedBrightness = device.LedBrightness;
        DeviceDisplay.Color = device.Color;
        DeviceDisplay.DisplayBrightness = device.DisplayBrightness;
        // A null LedBits is shown as 0; the cast keeps only the low 8 bits, so larger values are
        // truncated.
        DeviceDisplay.LedByte = (byte)(device.LedBits ?? 0);
        DeviceDisplay.ImageSource = device.ImageSource;
    }

    /// <summary>
    /// Event handler for the close button. Dismisses the popup.
    /// </summary>
    private void OnCloseButtonClicked(object? sender, EventArgs e)
        => _ = CloseAsync();
}
