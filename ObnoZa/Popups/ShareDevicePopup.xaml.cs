/*
 * Obtains a time-limited pairing token for one device from the cloud bridge and shows it as a
 * share link and QR code. The constructor fills the labels, shows the busy state and starts
 * MintAndShowAsync without awaiting it. That method ends in either the active state or the error
 * state. If the first mint returns null, it registers the device key, falls back to rebinding, and
 * then retries the mint once. The copy button uses the link that ShowActive stores, so copying
 * does nothing until a mint succeeds.
 */
using ObnoZa.Cloud.Bridge;
using ObnoZa.Model.DataModel;
using ObnoZa.Resources.Strings;
using ObnoZa.Services;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Devices;
using QRCoder;
using SkiaSharp;
using static ObnoZa.Cloud.Bridge.BridgeRegistrationClient;

namespace ObnoZa.Popups;

public partial class ShareDevicePopup : Popup
{
    /// <summary>
    /// 3600 seconds (one hour), passed to both mint calls.
    /// </summary>
    private const int ShareLinkTtlSeconds = 60 * 60;

    private readonly DeviceModel _device;
    private string _shareUrl;

    public ShareDevicePopup(DeviceModel device)
    {
        InitializeComponent();
        _device = device;
        DeviceNameLabel.Text = device.Name;
        DeviceIdLabel.Text = $"ID: {device.DeviceId}";
        // The assignment inside the condition sets the notice's visibility. Firmware 2.5 shows it
        // and adds 120 to the minimum height, while 0 or 3.0 hides it.
        if (BridgeNoticeBorder.IsVisible = device.FirmwareVersionFloat > 0 && device.FirmwareVersionFloat < 3f)
            BodyContainer.MinimumHeightRequest += 120d;

        ShowBusy();
        // Fire-and-forget: MintAndShowAsync catches its own exceptions and reports them through
        // ShowError.
        _ = MintAndShowAsync();
    }

    private void ShowBusy()
    {
        BusyState.IsVisible = true;
        ActiveState.IsVisible = false;
        ErrorState.IsVisible = false;
    }

    private void ShowActive(string shareUrl, DateTimeOffset expiresAt)
    {
        _shareUrl = shareUrl;
        // Clearing first keeps the container to a single QR image if this runs again.
        QrCodeContainer.Children.Clear();
        RenderQrCode(shareUrl);
        ExpiryLabel.Text = string.Format(AppResources.ShareDevice_LinkExpires, expiresAt.LocalDateTime);
        BusyState.IsVisible = false;
        ErrorState.IsVisible = false;
        ActiveState.IsVisible = true;
    }

    private void ShowError(string message)
    {
        ErrorLabel.Text = message;
        BusyState.IsVisible = false;
        ActiveState.IsVisible = false;
        ErrorState.IsVisible = true;
    }

    private async Task MintAndShowAsync()
    {
        // Without a device id no token can be requested, so this fails before any network or
        // key-store work.
        if (string.IsNullOrEmpty(_device.DeviceId))
        {
            ShowError(AppResources.ShareDevice_NoPermission);
            return;
        }

        try
        {
            var keyStore = new SecureBridgeKeyStore();
            var (controllerIdHex, controllerSigner) = await keyStore.GetOrCreateControllerKeyAsync();
            using var client = new BridgeRegistrationClient(ObnoZa.Utils.ApiConfig.CloudApiBaseUrl, null);

            var result = await client.MintPairingTokenAsync(_device.DeviceId, controllerSigner, false, controllerIdHex, ShareLinkTtlSeconds);

            // A null mint is followed by registering the device key, then rebinding if
            // registration is refused, and then one retry.
            if (result is null)
            {
                var deviceSigner = await keyStore.GetOrCreateDeviceKeyAsync(_device.DeviceId);
                var controllerName = DeviceInfo.Current.Name;
                var controller = new ControllerPair(controllerIdHex, controllerSigner.PublicKey, controllerName);
                var registered = await client.RegisterDeviceKeyAsync(
                    _device.DeviceId, deviceSigner.PublicKey, "bridged", _device.Name, _device.FirmwareVersion, controller, _device.DeviceId);
                if (!registered)
                {
                    // Rebinding reuses the same device key and also passes the device signer.
                    registered = await client.RebindDeviceKeyAsync(
                        _device.DeviceId, deviceSigner.PublicKey, deviceSigner, "bridged", controller, _device.DeviceId);
                }

                if (registered)
                    result = await client.MintPairingTokenAsync(_device.DeviceId, controllerSigner, false, controllerIdHex, ShareLinkTtlSeconds);
            }

            // Still null after the fallback means no link can be offered.
            if (result is null)
            {
                ShowError(AppResources.ShareDevice_NoPermission);
                return;
            }

            var shareUrl = BuildShareUrl(_device, result.Token);
            ShowActive(shareUrl, result.ExpiresAt);
        }
        catch (Exception)
        {
            // Any exception from the key store or client ends here.
            ShowError(AppResources.ShareDevice_MintFailed);
        }
    }

    private static string BuildShareUrl(DeviceModel device, string token)
    {
        var id = Uri.EscapeDataString(device.DeviceId ?? string.Empty);
        // The name falls back to the id, then to empty. Escaping keeps spaces or '&' from breaking
        // the query: "Living Room" becomes "Living%20Room".
        var name = Uri.EscapeDataString(device.Name ?? device.DeviceId ?? string.Empty);
        var manufacturer = Uri.EscapeDataString(device.Manufacturer ?? "Sample Device Maker");
        var t = Uri.EscapeDataString(token);
        return $"https://iot.devshare.example/sd?v=2&id={id}&n={name}&m={manufacturer}&t={t}";
    }

    private void RenderQrCode(string url)
    {
        // A rendering failure leaves the container empty while the active state and copy button
        // still work.
        try
        {
            using var generator = new QRCodeGenerator();
            using var qrCodeData = generator.CreateQrCode(url, QRCodeGenerator.ECCLevel.Q);
            using var qrCode = new PngByteQRCode(qrCodeData);
            // Ten pixels per module with quiet zones included, using error-correction level Q.
            var bytes = qrCode.GetGraphic(10, drawQuietZones: true);

            var image = new Image
            {
                Source = ImageSource.FromStream(() => new MemoryStream(bytes)),
                WidthRequest = 240,
                HeightRequest = 240
            };
            QrCodeContainer.Children.Add(image);
        }
        catch (Exception)
        {
        }
    }

    private async void OnCopyLinkClicked(object sender, EventArgs e)
    {
        try
        {
            if (string.IsNullOrEmpty(_shareUrl))
                return;

            await Clipboard.Default.SetTextAsync(_shareUrl);

            // The alert goes to the first window's page. With none, the link is copied silently.
            var page = Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault()?.Page;
            if (page is not null)
            {
                await page.DisplayAlertAsync(AppResources.Common_Success, AppResources.ShareDevice_LinkCopied, AppResources.Button_OK);
            }
        }
        catch (Exception)
        {
        }
    }

    private void OnCloseButtonClicked(object sender, EventArgs e)
    {
        // Closing is not awaited.
        _ = CloseAsync();
    }
}
