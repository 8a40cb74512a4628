namespace ObnoZa.Utils;

public static class ApiConfig
{
    /// <summary>Hosted cloud API base URL.</summary>
    public const string CloudApiBaseUrl = "https://iot.statuscloud.example/api/v1";
    public const string BridgeWsUrl = "wss://iot.statuscloud.example/realtime/ws";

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
