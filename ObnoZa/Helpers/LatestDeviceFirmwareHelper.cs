using ObnoZa.Utils;

namespace ObnoZa.Helpers;

/// <summary>The latest device firmware from the versioning feed (ApiConfig.FirmwareVersioningBaseUrl).</summary>
public static class LatestDeviceFirmwareHelper
{
    private static readonly HttpClient HttpClient = new();

    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
        { PropertyNameCaseInsensitive = true };

    /// <summary>Each firmware major version is its own product line in the feed, so devices update independently.</summary>
    public static string GetProductId(string firmwareVersion)
    {
        return Version.TryParse(firmwareVersion, out var version) && version.Major >= 1 ? $"obnoza-v{version.Major}" : "obnoza";
    }

    /// <summary>The latest version for the device's product line and the feed's message; (null, message) when the feed has none.</summary>
    public static async Task<(string? Version, string? Message)> GetLatestFirmwareVersionAsync(string currentVersion, CancellationToken ct = default)
    {
        try
        {
            var json = await HttpClient.GetStringAsync($"{ApiConfig.FirmwareVersioningBaseUrl}/api/{GetProductId(currentVersion)}/latest", ct);
            var response = System.Text.Json.JsonSerializer.Deserialize<FirmwareResponse>(json, JsonOptions);
            return (response?.Message == "Successfully got latest version" ? response.Version : null, response?.Message);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return (null, ex.Message);
        }
    }

    private class FirmwareResponse
    {
        public string? Message { get; init; }
        public string? Version { get; init; }
    }
}
