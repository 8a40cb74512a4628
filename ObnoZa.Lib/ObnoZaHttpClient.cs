using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace ObnoZa.Lib;

/// <summary>
/// The device's soft-AP HTTP API (<see cref="DeviceHttpApi"/>), used during set-up while this computer
/// is on the device's access point. A request that fails or is refused ends with false, null or an
/// unsuccessful result whose text says why.
/// </summary>
public sealed class ObnoZaHttpClient : IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;

    private sealed record TokenReply(string? Token);

    public ObnoZaHttpClient(string host, int port, string? authToken = null)
    {
        _http = new HttpClient { BaseAddress = new Uri($"http://{host}:{port}"), Timeout = TimeSpan.FromSeconds(10) };
        if (!string.IsNullOrEmpty(authToken))
            _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", authToken);
    }

    /// <summary>The device's auth token; null when it has none or does not answer.</summary>
    public async Task<string?> FetchAuthTokenAsync()
    {
        var reply = await SendAsync(HttpMethod.Get, DeviceHttpApi.Token);
        return reply is { IsSuccessStatusCode: true } ? (await reply.Content.ReadFromJsonAsync<TokenReply>(Json))?.Token : null;
    }

    /// <summary>True when the device answers and accepts this client's token.</summary>
    public async Task<bool> TestConnectionAsync() => await Accepted(HttpMethod.Get, DeviceHttpApi.Ping);

    public async Task<WifiScanResult> ScanWifiNetworksAsync()
    {
        var reply = await SendAsync(HttpMethod.Get, DeviceHttpApi.WifiScan);
        if (reply is not { IsSuccessStatusCode: true })
            return new WifiScanResult { IsBusy = reply?.StatusCode == HttpStatusCode.ServiceUnavailable, ErrorMessage = Refusal(reply) };
        return new WifiScanResult { Success = true, Networks = await reply.Content.ReadFromJsonAsync<List<WifiNetwork>>(Json) ?? [] };
    }

    public Task<bool> SetWifiStationCredentialsAsync(string ssid, string password) =>
        Accepted(HttpMethod.Post, DeviceHttpApi.WifiStation, JsonContent.Create(new { ssid, password }, options: Json));

    /// <summary>Sets the Wi-Fi mode (1 = station); the device may restart and drop the request.</summary>
    public Task<bool> SetWifiModeAsync(int mode) =>
        Accepted(HttpMethod.Post, DeviceHttpApi.WifiMode, JsonContent.Create(new { mode }, options: Json));

    /// <summary>Runs an AT command; Data holds the reply lines ("+DN: name") without the final OK.</summary>
    public async Task<DeviceHttpResponse> SendAtCommandAsync(string atCommand)
    {
        var reply = await SendAsync(HttpMethod.Post, DeviceHttpApi.AtCommand, new StringContent(atCommand));
        if (reply is not { IsSuccessStatusCode: true })
            return new DeviceHttpResponse(false, Refusal(reply));
        var lines = (await reply.Content.ReadAsStringAsync()).Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries);
        return new DeviceHttpResponse(lines.LastOrDefault() == AtCommands.Ok,
            string.Join("\n", lines.Where(l => l is not (AtCommands.Ok or AtCommands.Error))));
    }

    /// <summary>"+HV: version".</summary>
    public Task<DeviceHttpResponse> GetHardwareVersionAsync() => SendAtCommandAsync(AtCommands.GetHardwareVersion);

    public void Dispose() => _http.Dispose();

    private async Task<bool> Accepted(HttpMethod method, string path, HttpContent? content = null) =>
        (await SendAsync(method, path, content))?.IsSuccessStatusCode == true;

    /// <summary>The device's answer; null when it gives none.</summary>
    private async Task<HttpResponseMessage?> SendAsync(HttpMethod method, string path, HttpContent? content = null)
    {
        try
        {
            return await _http.SendAsync(new HttpRequestMessage(method, path) { Content = content });
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return null;
        }
    }

    private static string Refusal(HttpResponseMessage? reply) => reply switch
    {
        null => "The device does not answer",
        { StatusCode: HttpStatusCode.Unauthorized } => "The device refused the auth token",
        _ => $"The device answered {(int)reply.StatusCode} {reply.ReasonPhrase}",
    };
}

public sealed class WifiScanResult
{
    public bool Success { get; init; }
    /// <summary>The device was already scanning.</summary>
    public bool IsBusy { get; init; }
    public string? ErrorMessage { get; init; }
    public List<WifiNetwork> Networks { get; init; } = [];
}

/// <summary>An AT reply over HTTP: the reply lines, or why there is none.</summary>
public sealed record DeviceHttpResponse(bool IsSuccess, string? Data);

/// <summary>A network found by the device's scan; AuthMode is "OPEN" for an open network.</summary>
public sealed class WifiNetwork
{
    public string Ssid { get; init; } = "";
    public string AuthMode { get; init; } = "";
    public int Rssi { get; init; }
    public string DisplayName => $"{Ssid} ({Rssi} dBm)";
}
