namespace ObnoZa.Services;

/// <summary>The outcome of <see cref="IWiFiConnectionService.ConnectToWiFiAsync"/>.</summary>
public class WiFiConnectionResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
}
