namespace ObnoZa.Services;

public class DeviceStatusChangedEventArgs : EventArgs
{
    public required string DeviceId { get; init; }
    public required string DeviceName { get; init; }
    /// <summary>
    /// Both the previous and the new state are carried, so a listener can tell a real transition
    /// from a repeated report where WasOnline equals IsOnline.
    /// </summary>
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
    /// Size defaults to zero when the sender does not set it.
    /// </summary>
    public int Size { get; init; }
}

public class DevicePictureShownEventArgs : EventArgs
{
    public required string DeviceId { get; init; }
    public string? Filename { get; init; }
}
