using System;
using System.Text.Json.Serialization;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;

namespace ObnoZa.Utils.Diagnostics;

/// <summary>
/// Crash record saved as JSON in a .crashlog file. Its property names must stay stable so older
/// files still load.
/// </summary>
public class CrashInfo
{
    [JsonPropertyName("message")]
    public string Message { get; set; }

    [JsonPropertyName("stackTrace")]
    public string StackTrace { get; set; }

    [JsonPropertyName("typeName")]
    public string TypeName { get; set; }

    [JsonPropertyName("innerException")]
    public string InnerException { get; set; }

    [JsonPropertyName("timestamp")]
    public DateTimeOffset Timestamp { get; set; }
    
    [JsonPropertyName("sessionId")]
    public string SessionId { get; set; }
    
    /// <summary>
    /// These three take the device and app values when the record is created, so a record loaded
    /// later reports the version that crashed. They are read back from JSON when a saved record loads.
    /// </summary>
    [JsonPropertyName("appVersion")]
    public string AppVersion { get; set; } = AppInfo.VersionString;
    
    [JsonPropertyName("deviceModel")]
    public string DeviceModel { get; set; } = DeviceInfo.Model;
    
    [JsonPropertyName("platform")]
    public string Platform { get; set; } = DeviceInfo.Platform.ToString();
}
