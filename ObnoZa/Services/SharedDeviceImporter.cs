using System.Web;
using ObnoZa.Cloud.Bridge;
using ObnoZa.Model.DataModel;
using ObnoZa.Model.Enum;
using ObnoZa.Utils;

namespace ObnoZa.Services;

/// <summary>
/// Adds a device someone shared with this app: reads the link ShareDevicePopup builds
/// (https://…/sd?v=2&amp;id=&amp;n=&amp;m=&amp;t=, or obnoza://share?…), claims its pairing token with this
/// controller's key, and lists the device as a cloud device.
/// </summary>
public static class SharedDeviceImporter
{
    /// <summary>Links before version 2 carry no pairing token.</summary>
    private const int CurrentShareVersion = 2;

    public enum ImportResult { Added, AlreadyExists, Invalid, OutdatedShareLink, Unauthorized }

    public sealed class ParsedShare
    {
        public int Version { get; init; }
        public string DeviceId { get; init; } = string.Empty;
        public string DeviceName { get; init; } = string.Empty;
        public string Manufacturer { get; init; } = string.Empty;
        public string Token { get; init; } = string.Empty;
    }

    /// <summary>True for an https link on the /sd path or an obnoza://share link; a missing version counts as 1.</summary>
    public static bool TryParseShareQr(string raw, out ParsedShare share)
    {
        share = null!;
        if (!Uri.TryCreate(raw?.Trim(), UriKind.Absolute, out var uri)
            || !(uri.Scheme == Uri.UriSchemeHttps && uri.AbsolutePath.TrimEnd('/').Equals("/sd", StringComparison.OrdinalIgnoreCase)
                 || uri.Scheme == "obnoza" && uri.Host.Equals("share", StringComparison.OrdinalIgnoreCase)))
            return false;

        var query = HttpUtility.ParseQueryString(uri.Query);
        share = new ParsedShare
        {
            Version = int.TryParse(query["v"], out var version) ? version : 1,
            DeviceId = query["id"] ?? string.Empty,
            DeviceName = query["n"] ?? string.Empty,
            Manufacturer = query["m"] ?? string.Empty,
            Token = query["t"] ?? string.Empty,
        };
        return true;
    }

    public static async Task<ImportResult> ImportAsync(ParsedShare share)
    {
        if (string.IsNullOrEmpty(share.DeviceId))
            return ImportResult.Invalid;
        var settings = UserSettings.Instance;
        if (settings.GetDeviceModel(share.DeviceId) != null)
            return ImportResult.AlreadyExists;
        if (share.Version < CurrentShareVersion)
            return ImportResult.OutdatedShareLink;

        var (controllerIdHex, controllerSigner) = await new SecureBridgeKeyStore().GetOrCreateControllerKeyAsync();
        var controller = new BridgeRegistrationClient.ControllerPair(controllerIdHex, controllerSigner.PublicKey, DeviceInfo.Current.Name);
        using (var client = new BridgeRegistrationClient(ApiConfig.CloudApiBaseUrl, null))
        {
            if (await client.ClaimControllerAsync(share.DeviceId, share.Token, controller, controllerSigner) != BridgeRegistrationClient.ClaimOutcome.Ok)
                return ImportResult.Unauthorized;
        }

        var name = string.IsNullOrEmpty(share.DeviceName) ? share.DeviceId : share.DeviceName;
        settings.DeviceList.Add(new DeviceModel(share.DeviceId, DeviceEnum.ObnoZaDevice, name, null, ConnectionTypeEnum.Cloud, "obnoza_device.png")
        {
            DeviceId = share.DeviceId,
            Manufacturer = string.IsNullOrEmpty(share.Manufacturer) ? null : share.Manufacturer,
        });
        if (settings.DeviceList.FirstOrDefault(d => d.Type == DeviceEnum.Default) is { } placeholder)
            settings.DeviceList.Remove(placeholder);
        settings.SaveDeviceList();

        // The bridge signs in again, now as a controller of this device too.
        await DeviceStatusService.Instance.RestartBridgeAsync();
        await DeviceStatusService.Instance.SubscribeToDeviceAsync(share.DeviceId);
        return ImportResult.Added;
    }
}
