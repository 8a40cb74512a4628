namespace ObnoZa.Lib.Util;

/// <summary>The device's Wi-Fi mode, sent as its number.</summary>
public enum WifiMode
{
    Off = 0,
    Station = 1,
    AccessPoint = 2,
    StationPlusAp = 3,
}
