namespace ObnoZa.Lib.Util.DevEventArgs;

/// <summary>The result of a station connect that the device reports on its own.</summary>
public sealed class WifiConnectionEventArgs(bool connected, string? ssid, string? ipAddress) : EventArgs
{
    public bool Connected { get; } = connected;
    public string? Ssid { get; } = ssid;
    public string? IpAddress { get; } = ipAddress;
}
