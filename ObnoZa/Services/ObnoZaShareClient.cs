/*
 * Implements the design-share transport over HTTP against a base URL with any trailing slash
 * removed. Upload posts the bundle as a multipart field and maps the JSON reply into a
 * ShareUploadResult. Download fetches a bundle by token into memory, and revoke deletes it using a
 * separate revoke token. Upload and download report errors as exceptions, while revoke returns
 * only a bool. One HttpClient with a two-minute timeout serves every call and is released by
 * Dispose.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace ObnoZa.Services;

/// <summary>
/// HTTP client for the hosted design-share endpoint
/// (<c>POST /share</c>, <c>GET /shared/{token}</c>,
/// <c>DELETE /shared/{token}</c>).
/// </summary>
public class ObnoZaShareClient : IDesignShareTransport, IDisposable
{
    private readonly HttpClient _http;
    private readonly string _baseUrl;

    public ObnoZaShareClient(string baseUrl)
    {
        // Trimming stops a base ending in / from producing a double slash before share or shared.
        _baseUrl = baseUrl.TrimEnd('/');
        _http = new HttpClient
        {
            Timeout = TimeSpan.FromMinutes(2)
        };
    }

    public async Task<ShareUploadResult> UploadBundleAsync(Stream bundle, CancellationToken ct = default)
    {
        // Rewinding sends a freshly written stream from its start; a non-seekable stream is sent
        // from its current position.
        if (bundle.CanSeek)
        {
            bundle.Position = 0;
        }

        using var form = new MultipartFormDataContent();
        var content = new StreamContent(bundle);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/vnd.obnoza.design");
        form.Add(content, "bundle", "bundle.obnozadesign");

        var response = await _http.PostAsync($"{_baseUrl}/share", form, ct);
        if (!response.IsSuccessStatusCode)
        {
            // The error body is read, but only the numeric status code goes into the exception
            // message.
            await response.Content.ReadAsStringAsync(ct);
            throw new HttpRequestException($"Upload failed: {(int)response.StatusCode}");
        }

        // A JSON null body throws, while missing token fields become empty strings.
        var dto = await response.Content.ReadFromJsonAsync<UploadResponseDto>(ct)
                  ?? throw new InvalidOperationException("Empty upload response");
        return new ShareUploadResult
        {
            Token = dto.Token ?? string.Empty,
            RevokeToken = dto.RevokeToken ?? string.Empty,
            ExpiresAt = dto.ExpiresAt
        };
    }

    public async Task<Stream> DownloadBundleAsync(string token, CancellationToken ct = default)
    {
        var url = $"{_baseUrl}/shared/{Uri.EscapeDataString(token)}";
        var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        // A 404 becomes FileNotFoundException, which the deep-link handler shows as an expired
        // share.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            throw new FileNotFoundException("Shared design not found or expired");
        }
        if (!response.IsSuccessStatusCode)
        {
            await response.Content.ReadAsStringAsync(ct);
            throw new HttpRequestException($"Download failed: {(int)response.StatusCode}");
        }

        // The body is copied fully into memory, so the caller gets a seekable stream at position
        // zero that no longer depends on the response.
        var buffer = new MemoryStream();
        await using (var network = await response.Content.ReadAsStreamAsync(ct))
        {
            await network.CopyToAsync(buffer, ct);
        }
        buffer.Position = 0;
        return buffer;
    }

    public async Task<bool> RevokeAsync(string token, string revokeToken, CancellationToken ct = default)
    {
        try
        {
            var req = new HttpRequestMessage(HttpMethod.Delete, $"{_baseUrl}/shared/{Uri.EscapeDataString(token)}");
            req.Headers.Add("X-Revoke-Token", revokeToken);
            var response = await _http.SendAsync(req, ct);
            // A 404 also counts as success because the share is already gone; any exception
            // returns false.
            return response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.NotFound;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public void Dispose() => _http.Dispose();

    private class UploadResponseDto
    {
        [JsonPropertyName("token")] public string? Token { get; set; }
        [JsonPropertyName("revokeToken")] public string? RevokeToken { get; set; }
        /// <summary>
        /// ExpiresAt is non-nullable, so a missing field leaves it at the default DateTimeOffset.
        /// </summary>
        [JsonPropertyName("expiresAt")] public DateTimeOffset ExpiresAt { get; set; }
    }
}
