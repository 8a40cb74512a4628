namespace ObnoZa.Utils;

public static class ApiConfig
{
    /// <summary>Hosted cloud API base URL. Here and in BridgeWsUrl, OBNOZA_SERVER_URL (for example
    /// http://127.0.0.1:5080), when set, takes the place of the scheme and host (ws/wss for the bridge).</summary>
    public static readonly string CloudApiBaseUrl = OnServer("https://iot.statuscloud.example/api/v1");
    public static readonly string BridgeWsUrl = OnServer("wss://iot.statuscloud.example/realtime/ws");
    /// <summary>The device firmware versioning feed: api/{productId}/latest and download/{productId}/{version}/{file}.</summary>
    public static readonly string FirmwareVersioningBaseUrl = OnServer("https://api.vendor.example/versioning");

    /// <summary>The web server on the device's own access point, or OBNOZA_DEVICE_AP (host:port) when set.</summary>
    public static readonly (string Host, int Port) DeviceAp =
        Environment.GetEnvironmentVariable("OBNOZA_DEVICE_AP")?.Split(':') is [var host, var port] ? (host, int.Parse(port)) : ("192.168.4.1", 80);

    /// <summary>Crash reports go to OBNOZA_SERVER_URL when it is set; unset, there is no DSN or
    /// connection string and nothing is sent.</summary>
    public static readonly string? SentryDsn = Server is { } server ? $"{server.Scheme}://obnoza@{server.Authority}/1" : null;
    public static readonly string? AppInsightsConnectionString = Server is { } server
        ? $"InstrumentationKey=00000000-0000-0000-0000-000000000000;IngestionEndpoint={server}" : null;

    private static Uri? Server => Environment.GetEnvironmentVariable("OBNOZA_SERVER_URL") is { Length: > 0 } url ? new Uri(url) : null;

    /// <summary>The address with OBNOZA_SERVER_URL in place of its scheme and host, when that is set.</summary>
    public static string OnServer(string url)
    {
        var server = Environment.GetEnvironmentVariable("OBNOZA_SERVER_URL")?.TrimEnd('/');
        if (string.IsNullOrEmpty(server))
            return url;
        if (url.StartsWith("ws"))
            server = "ws" + server[4..]; // http → ws, https → wss
        return server + new Uri(url).PathAndQuery;
    }

    /// <summary>The gallery's image library: categories, their images, search and the download count.</summary>
    public static string GalleryApiBaseUrl => $"{CloudApiBaseUrl}/gallery";

    /// <summary>Klipy's GIF search. Its app key is a part of the path, read from OBNOZA_KLIPY_KEY: no key
    /// is written into the code.</summary>
    public static readonly string KlipyApiBaseUrl =
        OnServer("https://api.klipy.com/api/v1") + "/" + Environment.GetEnvironmentVariable("OBNOZA_KLIPY_KEY");

    public static string GetUploadUrl(string deviceId, string fileName)
    {
        return $"{CloudApiBaseUrl}/uploads/{deviceId}/{fileName}";
    }

    /// <summary>Image preview URL served via /api/v1/img/{filename} with a device_id query param.</summary>
    public static string GetDeviceImageUrl(string deviceId, string fileName)
    {
        // Both parts are escaped, so a file named "a b.png" is sent as "a%20b.png".
        return $"{CloudApiBaseUrl}/img/" + Uri.EscapeDataString(fileName) + "?device_id=" + Uri.EscapeDataString(deviceId);
    }

    /// <summary>Convert http:// URLs to https:// for cloud communication.</summary>
    public static string EnsureHttps(string url)
    {
        if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            return "https://" + url[7..]; // strip "http://"
        return url;
    }

    public static string SharedDesignsBaseUrl
    {
        get => $"{CloudApiBaseUrl}/designs";
    }

    /// <summary>Device-key registration endpoint under the cloud API.</summary>
    public static string DeviceRegisterKeyUrl
    {
        get => $"{CloudApiBaseUrl}/devices/register-key";
    }

    /// <summary>MQTT controller-presence management endpoint for a specific device.</summary>
    public static string DeviceControllersUrl(string deviceId)
    {
        // The device id is escaped here, and the pairing-token and claim URLs build on this one.
        return $"{CloudApiBaseUrl}/devices/{Uri.EscapeDataString(deviceId)}/controllers";
    }

    /// <summary>Create pairing token endpoint for adding a new MQTT controller on a specific device.</summary>
    public static string DeviceControllerPairingTokensUrl(string deviceId)
    {
        return DeviceControllersUrl(deviceId) + "/pairing-tokens";
    }

    /// <summary>Claim pairing token endpoint for a specific device.</summary>
    public static string DeviceControllerClaimUrl(string deviceId)
    {
        return DeviceControllersUrl(deviceId) + "/claim";
    }
}
