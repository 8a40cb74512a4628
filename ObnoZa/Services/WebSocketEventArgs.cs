/*
 * Event argument classes for device and connection notifications, plus payload objects that the
 * realtime bridge's device events carry. The first four classes use required init properties, so
 * callers must set those values in an object initializer. The payload classes use settable
 * properties, and a key missing from JSON leaves its default value in place.
 */
using System.Text.Json.Serialization;

namespace ObnoZa.Services;

/// <summary>
/// WasOnline and IsOnline hold the state before and after the change, so handlers can tell a real
/// transition from a repeated report.
/// </summary>
public class DeviceStatusChangedEventArgs : EventArgs
{
    public required string DeviceId { get; init; }
    public required string DeviceName { get; init; }
    public required bool WasOnline { get; init; }
    public required bool IsOnline { get; init; }
    public string? LastSeen { get; init; }
}

public class WebSocketConnectionStateEventArgs : EventArgs
{
    public required bool IsConnected { get; init; }
    public string? Reason { get; init; }
}

public class DeviceDownloadStateEventArgs : EventArgs
{
    public required string DeviceId { get; init; }
    public required bool IsDownloading { get; init; }
    public string? Filename { get; init; }
    /// <summary>
    /// Size has no required modifier, so it stays 0 when the sender leaves it out.
    /// </summary>
    public int Size { get; init; }
}

public class DevicePictureShownEventArgs : EventArgs
{
    public required string DeviceId { get; init; }
    public string? Filename { get; init; }
}

// The realtime bridge's events in the shape the older WebSocket path delivered them; the device
// events carry these JSON payloads.
public class CommandCreatedEventArgs(CommandCreatedData data) : EventArgs
{
    public CommandCreatedData Data { get; } = data;
}

public class CommandCreatedData
{
    /// <summary>
    /// Because of the string.Empty defaults, a payload that lacks these keys yields empty strings
    /// rather than null.
    /// </summary>
    public string CommandId { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
}

public class CommandUpdatedEventArgs(CommandUpdatedData data) : EventArgs
{
    public CommandUpdatedData Data { get; } = data;
}

public class CommandUpdatedData
{
    public string CommandId { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string? Response { get; set; }
    /// <summary>
    /// Success stays false when the payload omits it.
    /// </summary>
    public bool Success { get; set; }
}

public class DeviceEventCreatedEventArgs(DeviceEventData data) : EventArgs
{
    public DeviceEventData Data { get; } = data;
}

public class DeviceEventData
{
    public string DeviceId { get; set; } = string.Empty;
    public string EventType { get; set; } = string.Empty;
    public string? EventData { get; set; }
}

public class DeviceUpdateEventArgs(DeviceUpdateData data) : EventArgs
{
    public DeviceUpdateData Data { get; } = data;
}

public class DeviceUpdateData
{
    /// <summary>
    /// Only this class and ImageUploadedData map snake_case JSON keys explicitly, and renaming an
    /// attribute value breaks binding for that key.
    /// </summary>
    [JsonPropertyName("device_id")] public string DeviceId { get; set; } = string.Empty;
    [JsonPropertyName("online")] public bool Online { get; set; }
    /// <summary>0 when not reported.</summary>
    [JsonPropertyName("brightness")] public int Brightness { get; set; }
    /// <summary>
    /// LedBits is nullable, so an absent value stays distinguishable from zero, which Brightness
    /// cannot do.
    /// </summary>
    [JsonPropertyName("led_bits")] public int? LedBits { get; set; }
    /// <summary>"rrggbb"</summary>
    [JsonPropertyName("led_color")] public string? LedColor { get; set; }
    [JsonPropertyName("current_image")] public string? CurrentImage { get; set; }
    [JsonPropertyName("last_seen")] public string? LastSeen { get; set; }
}

public class ImageUploadedEventArgs(ImageUploadedData data) : EventArgs
{
    public ImageUploadedData Data { get; } = data;
}

public class ImageUploadedData
{
    [JsonPropertyName("device_id")] public string DeviceId { get; set; } = string.Empty;
    [JsonPropertyName("filename")] public string Filename { get; set; } = string.Empty;
    [JsonPropertyName("hash")] public string? Hash { get; set; }
}
