namespace ObnoZa.Lib.Util;

/// <summary>A network found by the device's Wi-Fi scan. AuthMode is "OPEN" for an open network.</summary>
public sealed class WifiAccessPoint(string ssid, string authMode, int rssi)
{
    public string Ssid { get; } = ssid;
    public string AuthMode { get; } = authMode;
    public int Rssi { get; } = rssi;
    public bool IsOpen => AuthMode == "OPEN";
}
