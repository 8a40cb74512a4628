/*
 * Wraps a WifiAccessPoint with display strings taken from AppResources: a blank SSID shows the
 * hidden-network label, an open network shows the open label and any other shows the raw AuthMode.
 */
using ObnoZa.Lib.Util;
using ObnoZa.Resources.Strings;

namespace ObnoZa.Model.DataModel;

public class WiFiNetworkItem
{
    public WiFiNetworkItem(WifiAccessPoint ap)
    {
        AccessPoint = ap;
    }

    public WifiAccessPoint AccessPoint { get; }

    public string Ssid => string.IsNullOrWhiteSpace(AccessPoint.Ssid)
        ? AppResources.WiFiSettings_HiddenNetwork
        : AccessPoint.Ssid;

    public string AuthDescription => AccessPoint.IsOpen
        ? AppResources.WiFiSettings_AuthOpen
        : AccessPoint.AuthMode;

    /// <summary>
    /// The RSSI value fills the resource string's format placeholder.
    /// </summary>
    public string SignalDescription => string.Format(AppResources.WiFiSettings_SignalDbm, AccessPoint.Rssi);
}
