namespace ObnoZa.Lib.Util;

/// <summary>The device's Wi-Fi station: on or off, connected, and to what. Rssi 0 means no reading.</summary>
public class WifiStationStatus
{
    public bool Enabled { get; set; }
    public bool Connected { get; set; }
    public string? Ssid { get; set; }
    public string? IpAddress { get; set; }
    public int Rssi { get; set; }
}
