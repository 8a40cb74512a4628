using System.Net.Http.Json;
using System.Text.Json;

namespace ObnoZa.Lib;

/// <summary>
/// The device cloud's REST API, for one device. Paths under the API base URL (…/api/v1), JSON in
/// snake_case:
///   GET  device/{id}/status              → <see cref="CloudDeviceStatus"/>; 404 for an unknown device
///   POST device/register {device_id, name, firmware_version}
///   PUT  uploads/{id}/{file name}, the image as body → {file_name}; it becomes the latest image
///   GET  device/{id}/image/latest        → <see cref="CloudImageInfo"/>, whose url serves the bytes
///   POST device/{id}/commands {command}  → {command_id, status, response}; while status is "pending",
///   GET  device/{id}/commands/{command_id} gives it again. "completed" means the device answered OK,
///   "failed" ERROR; response is the device's AT reply.
/// A request that fails or is refused ends with null, false or an unsuccessful result.
/// </summary>
public sealed class ObnoZaCloudClient : IDisposable
{
    private const string NoAnswer = "The cloud does not answer";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly string _base, _deviceId, _device;

    private sealed record CommandReply(string? CommandId, string? Status, string? Response);
    private sealed record UploadReply(string? FileName);

    public ObnoZaCloudClient(string apiBaseUrl, string deviceId)
    {
        _base = apiBaseUrl.TrimEnd('/');
        _deviceId = deviceId;
        _device = $"{_base}/device/{Uri.EscapeDataString(deviceId)}";
    }

    /// <summary>The device as the cloud knows it; null when unknown or the cloud does not answer.</summary>
    public async Task<CloudDeviceStatus?> GetDeviceStatusAsync() =>
        await ReadAsync<CloudDeviceStatus>(await SendAsync(HttpMethod.Get, $"{_device}/status"));

    /// <summary>The image last uploaded for the device; null when there is none.</summary>
    public async Task<CloudImageInfo?> GetLatestImageAsync() =>
        await ReadAsync<CloudImageInfo>(await SendAsync(HttpMethod.Get, $"{_device}/image/latest"));

    public async Task<byte[]?> DownloadImageAsync(string url) =>
        await SendAsync(HttpMethod.Get, url) is { IsSuccessStatusCode: true } reply ? await reply.Content.ReadAsByteArrayAsync() : null;

    public async Task<bool> RegisterDeviceAsync(string name, string firmwareVersion) =>
        (await SendAsync(HttpMethod.Post, $"{_base}/device/register", Body(new { DeviceId = _deviceId, Name = name, FirmwareVersion = firmwareVersion })))
            ?.IsSuccessStatusCode == true;

    /// <summary>True as soon as the cloud reports the device online; false when the timeout passes first.</summary>
    public async Task<bool> WaitForDeviceOnlineAsync(TimeSpan timeout, TimeSpan pollInterval)
    {
        var deadline = DateTime.UtcNow + timeout;
        while ((await GetDeviceStatusAsync())?.Online != true)
        {
            if (DateTime.UtcNow + pollInterval > deadline)
                return false;
            await Task.Delay(pollInterval);
        }
        return true;
    }

    /// <summary>
    /// Has the device run an AT command, asking again every <paramref name="pollSeconds"/> until it is
    /// answered or <paramref name="timeoutSeconds"/> pass. On success ErrorMessage holds the device's
    /// reply lines without the final OK ("+FV: 1.2.3").
    /// </summary>
    public async Task<CloudCommandResult> SendCustomCommandAsync(string atCommand, int timeoutSeconds = 10, int pollSeconds = 5)
    {
        var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
        var reply = await ReadAsync<CommandReply>(await SendAsync(HttpMethod.Post, $"{_device}/commands", Body(new { Command = atCommand })));
        while (reply is { Status: "pending" } && DateTime.UtcNow.AddSeconds(pollSeconds) <= deadline)
        {
            await Task.Delay(TimeSpan.FromSeconds(pollSeconds));
            reply = await ReadAsync<CommandReply>(await SendAsync(HttpMethod.Get, $"{_device}/commands/{reply.CommandId}")) ?? reply;
        }
        return reply switch
        {
            null => new CloudCommandResult { ErrorMessage = NoAnswer },
            { Status: "completed" } => new CloudCommandResult
            {
                Success = true,
                ErrorMessage = string.Join("\n", (reply.Response ?? "").Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries).Where(l => l != AtCommands.Ok)),
            },
            { Status: "pending" } => new CloudCommandResult { ErrorMessage = "The command timed out" },
            _ => new CloudCommandResult { ErrorMessage = $"The command {reply.Status}: {reply.Response}" },
        };
    }

    /// <summary>Checks that the device is online and answers a command sent through the cloud.</summary>
    public async Task<CloudTestResult> TestCloudConnectionAsync(TimeSpan timeout, bool sendDeviceIdCommand = true)
    {
        var status = await GetDeviceStatusAsync();
        if (status is not { Online: true })
            return new CloudTestResult { Message = status == null ? "Device unknown to the cloud, or no answer" : "Cloud reachable", Details = "Device not online" };
        var result = await SendCustomCommandAsync(sendDeviceIdCommand ? AtCommands.GetDeviceId : AtCommands.GetFirmwareVersion, (int)timeout.TotalSeconds);
        return result.Success
            ? new CloudTestResult { Success = true, Message = "Cloud connection verified", Details = result.ErrorMessage }
            : new CloudTestResult { Message = "Cloud reachable", Details = $"Test command not executed: {result.ErrorMessage}" };
    }

    public async Task<CloudUploadResult> UploadImageAsync(byte[] data, string fileName)
    {
        var reply = await SendAsync(HttpMethod.Put, $"{_base}/uploads/{Uri.EscapeDataString(_deviceId)}/{Uri.EscapeDataString(fileName)}", new ByteArrayContent(data));
        return reply is { IsSuccessStatusCode: true }
            ? new CloudUploadResult { Success = true, FileName = (await ReadAsync<UploadReply>(reply))?.FileName ?? fileName }
            : new CloudUploadResult { ErrorMessage = reply == null ? NoAnswer : $"{(int)reply.StatusCode} {reply.ReasonPhrase}" };
    }

    public void Dispose() => _http.Dispose();

    private static JsonContent Body(object value) => JsonContent.Create(value, options: Json);

    private static async Task<T?> ReadAsync<T>(HttpResponseMessage? reply) where T : class =>
        reply is { IsSuccessStatusCode: true } ? await reply.Content.ReadFromJsonAsync<T>(Json) : null;

    /// <summary>The cloud's answer; null when it gives none.</summary>
    private async Task<HttpResponseMessage?> SendAsync(HttpMethod method, string url, HttpContent? content = null)
    {
        try
        {
            return await _http.SendAsync(new HttpRequestMessage(method, url) { Content = content });
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return null;
        }
    }
}

public sealed class CloudDeviceStatus
{
    public bool Online { get; init; }
    public string? DeviceId { get; init; }
    public string? DeviceName { get; init; }
    public string? FirmwareVersion { get; init; }
    public string? LastSeen { get; init; }
    public int? Brightness { get; init; }
    public int? LedBits { get; init; }
    public int? LedColorR { get; init; }
    public int? LedColorG { get; init; }
    public int? LedColorB { get; init; }
    public int? Rssi { get; init; }
    public float? Temperature { get; init; }
}

public sealed class CloudImageInfo
{
    public string Hash { get; init; } = "";
    public string Filename { get; init; } = "";
    public long Size { get; init; }
    public string Url { get; init; } = "";
}

public sealed class CloudCommandResult
{
    public bool Success { get; init; }
    /// <summary>The device's reply on success, else why it failed.</summary>
    public string? ErrorMessage { get; init; }
}

public sealed class CloudTestResult
{
    public bool Success { get; init; }
    public string? Message { get; init; }
    public string? Details { get; init; }
}

public sealed class CloudUploadResult
{
    public bool Success { get; init; }
    /// <summary>The name the cloud stored the image under.</summary>
    public string? FileName { get; init; }
    public string? ErrorMessage { get; init; }
}
