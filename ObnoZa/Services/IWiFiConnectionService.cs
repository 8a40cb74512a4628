namespace ObnoZa.Services;

/// <summary>
/// Service for managing Wi-Fi connections on desktop platforms.
/// </summary>
public interface IWiFiConnectionService
{
    /// <summary>
    /// Connects to a Wi-Fi network with the specified credentials.
    /// </summary>
    /// <param name="ssid">The network SSID (name)</param>
    /// <param name="password">The network password</param>
    /// <param name="securityType">Security type (WPA, WPA2, WPA3, or Open)</param>
    /// <returns>Result of the connection attempt</returns>
    Task<WiFiConnectionResult> ConnectToWiFiAsync(string ssid, string password, string securityType = "WPA");

    /// <summary>
    /// Gets the currently connected Wi-Fi SSID.
    /// </summary>
    string GetCurrentSSID();

    /// <summary>
    /// Checks if connected to a specific Wi-Fi network.
    /// </summary>
    /// <param name="ssid">The SSID to check</param>
    /// <returns>True if connected to the specified network</returns>
    bool IsConnectedToSSID(string ssid);

    /// <summary>
    /// Disconnects from the current Wi-Fi network.
    /// </summary>
    void Disconnect();
}
