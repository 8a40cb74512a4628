namespace ObnoZa.Lib;

/// <summary>
/// The HTTP API the device serves on its own access point during set-up (192.168.4.1:80), in one
/// place: <see cref="ObnoZaHttpClient"/> calls it and the device stand-in (stubs/Device) serves it.
/// Bodies are JSON (camelCase) unless said otherwise. When the device has an auth token, every request
/// but <see cref="Token"/> carries "Authorization: Bearer token"; a missing or wrong one is answered 401.
/// </summary>
public static class DeviceHttpApi
{
    /// <summary>GET → {"token":"…"}; 404 when the device has no token.</summary>
    public const string Token = "/api/token";
    /// <summary>GET → 200 while the device answers.</summary>
    public const string Ping = "/api/ping";
    /// <summary>GET: scans, then → [{"ssid","authMode","rssi"}]; 503 while another scan runs.</summary>
    public const string WifiScan = "/api/wifi/scan";
    /// <summary>POST {"ssid","password"}: stores the station credentials → 200, or 400.</summary>
    public const string WifiStation = "/api/wifi/station";
    /// <summary>POST {"mode": n} (<see cref="Util.WifiMode"/>) → 200, or 400.</summary>
    public const string WifiMode = "/api/wifi/mode";
    /// <summary>POST one AT command as text → the device's reply lines as text, the last OK or ERROR.</summary>
    public const string AtCommand = "/api/at";
}
