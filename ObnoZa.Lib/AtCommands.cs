namespace ObnoZa.Lib;

/// <summary>
/// The AT command set that <see cref="ObnoZaDevice"/> speaks over USB serial, in one place; the device
/// stand-in (stubs/Device) answers the same table.
///
/// A command is one line "AT+XX", "AT+XX=args" or "AT+XX?" ended by CR LF. The device answers with
/// zero or more "+XX: value" lines, then "OK" or "ERROR". Lines starting with "+" may also come
/// unasked (the Push* entries). The first group keeps the names and replies the app already uses;
/// the second group is this library's own.
/// </summary>
public static class AtCommands
{
    public const string Ok = "OK";
    public const string Error = "ERROR";

    /// <summary>"AT": answers OK; the port scan's probe.</summary>
    public const string Attention = "AT";

    // ---- Commands named by the app ----

    /// <summary>"AT+GDN" → "+DN: name".</summary>
    public const string GetDeviceName = "AT+GDN";
    /// <summary>"AT+GID" → "+ID: id".</summary>
    public const string GetDeviceId = "AT+GID";
    /// <summary>"AT+GFV" → "+FV: major.minor.patch".</summary>
    public const string GetFirmwareVersion = "AT+GFV";
    /// <summary>"AT+GTSS" → "+TSS: total storage in bytes".</summary>
    public const string GetTotalStorage = "AT+GTSS";
    /// <summary>"AT+GFSS" → "+FSS: free storage in bytes".</summary>
    public const string GetFreeStorage = "AT+GFSS";
    /// <summary>"AT+DF=name": deletes a file from storage.</summary>
    public const string DeleteFile = "AT+DF";
    /// <summary>"AT+FR": factory reset of all settings.</summary>
    public const string FactoryReset = "AT+FR";
    /// <summary>"AT+DB=0..100" / "AT+DB?" → "+DB: n": display brightness.</summary>
    public const string DisplayBrightness = "AT+DB";
    /// <summary>"AT+SAD=1": firmware before 0.8 applies a firmware file as soon as its upload ends.</summary>
    public const string ApplyAfterDownload = "AT+SAD";
    /// <summary>"AT+CPD=+CP:bits,rrggbb,speed,delay\r\n+CP:…": custom pattern; the separator is the four
    /// literal characters backslash r backslash n.</summary>
    public const string CustomPattern = "AT+CPD";
    /// <summary>"AT+PP=0|1,loops": stops or plays the custom pattern (255 loops = forever).</summary>
    public const string PlayPattern = "AT+PP";
    /// <summary>"AT+SM=0|1" / "AT+SM?" → "+SM: n": status messages overlay.</summary>
    public const string StatusMessages = "AT+SM";
    /// <summary>"AT+TB=0|1" / "AT+TB?" → "+TB: n": top toolbar.</summary>
    public const string TopToolbar = "AT+TB";
    /// <summary>"AT+TBI=id,enabled,side" / "AT+TBI?" → one "+TBI: id, enabled, side" line per item
    /// (0 Wi-Fi, 1 temperature, 2 clock; side 0 left, 1 right).</summary>
    public const string ToolbarItem = "AT+TBI";
    /// <summary>"AT+TBR=0|1" / "AT+TBR?" → "+TBR: n": Wi-Fi signal on the toolbar.</summary>
    public const string ToolbarRssi = "AT+TBR";
    /// <summary>"AT+BO=0..100" / "AT+BO?" → "+BO: n": bar opacity.</summary>
    public const string BarOpacity = "AT+BO";

    // ---- Commands of this library ----

    /// <summary>"AT+GHV" → "+HV: hardware version".</summary>
    public const string GetHardwareVersion = "AT+GHV";
    /// <summary>"AT+UFS=size,name": starts a file upload; ERROR when storage lacks room.</summary>
    public const string UploadStart = "AT+UFS";
    /// <summary>"AT+UFD=n" followed by n raw bytes → OK. When the announced size is reached the device
    /// pushes "+WIS: 1", stores the file, then pushes "+WIS: 0".</summary>
    public const string UploadData = "AT+UFD";
    /// <summary>"AT+UFC=1|0": cancels the upload, deleting (1) or keeping (0) the part received.</summary>
    public const string UploadCancel = "AT+UFC";
    /// <summary>"AT+FL?" → one "+FL: size,name" line per stored file.</summary>
    public const string FileList = "AT+FL";
    /// <summary>"AT+SP=name" → "+SP: name" once shown, ERROR when no such file; "AT+SP?" → "+SP: name".</summary>
    public const string ShowPicture = "AT+SP";
    /// <summary>"AT+SC=bits,rrggbb" sets the LEDs to a solid colour; "AT+SC?" → "+SC: bits,rrggbb".</summary>
    public const string SolidColor = "AT+SC";
    /// <summary>"AT+AFSS": rescans storage; a firmware image (*.bin) found there is applied, with
    /// "+FWU:"/"+FWE:" pushes and a restart.</summary>
    public const string ActivateFileStorageScan = "AT+AFSS";
    /// <summary>"AT+FMT": deletes every stored file.</summary>
    public const string Format = "AT+FMT";
    /// <summary>"AT+RST": restarts the device (the serial link drops).</summary>
    public const string Restart = "AT+RST";
    /// <summary>"AT+WM=0..3" / "AT+WM?" → "+WM: n" (WifiMode); a device without Wi-Fi answers ERROR.</summary>
    public const string WifiMode = "AT+WM";
    /// <summary>"AT+WS?" → "+WS: enabled,connected,rssi,ip,ssid".</summary>
    public const string WifiStationStatus = "AT+WS";
    /// <summary>"AT+WC=\"ssid\",\"password\"" (\" and \\ escaped): stores the station credentials and
    /// connects; the result comes as a "+WCC:" push.</summary>
    public const string WifiCredentials = "AT+WC";
    /// <summary>"AT+WD": disconnects the station and forgets its credentials.</summary>
    public const string WifiDisconnect = "AT+WD";
    /// <summary>"AT+WSC": starts a Wi-Fi scan.</summary>
    public const string WifiScan = "AT+WSC";
    /// <summary>"AT+WSR?" → one "+WSR: rssi,auth,ssid" line per network found by the last scan (auth
    /// "OPEN" for an open network); none while the scan runs.</summary>
    public const string WifiScanResults = "AT+WSR";

    // ---- Lines the device sends unasked ----

    /// <summary>"+WIS: 1|0": writing an uploaded file to storage started / finished.</summary>
    public const string PushWritingInStorage = "+WIS:";
    /// <summary>"+FWU: percent": firmware update progress.</summary>
    public const string PushFirmwareUpdateStatus = "+FWU:";
    /// <summary>"+FWE: message": firmware update failed.</summary>
    public const string PushFirmwareUpdateError = "+FWE:";
    /// <summary>"+WCC: 0|1,ip,ssid": the station connected or failed to.</summary>
    public const string PushWifiConnection = "+WCC:";

    /// <summary>The reply prefix of a command: "AT+SM" → "+SM:", "AT+GDN" → "+DN:".</summary>
    public static string ReplyOf(string command) =>
        (command.StartsWith("AT+G") ? "+" + command[4..] : command[2..]) + ":";

    /// <summary>An AT string argument: quoted, with \ and " escaped.</summary>
    public static string Quote(string value) => "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
}
