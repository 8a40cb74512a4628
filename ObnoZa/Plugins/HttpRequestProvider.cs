/*
 * Parses a plugin's JSON request, checks that the URL is absolute http or https, sends it through
 * one shared client and turns the response into JSON. A malformed request, any other scheme, a
 * failed send or a timeout reaches the caller as an exception.
 */
using System.Text;
using System.Text.Json;

namespace ObnoZa.Plugins;

/// <summary>
/// Makes an HTTP(S) request for a plugin. The request is JSON {"url", "method", "headers", "body"}
/// and the answer is JSON {"status", "statusText", "headers", "body"}.
/// </summary>
public class HttpRequestProvider
{
    /// <summary>
    /// One client serves every plugin request; a request running longer than 30 seconds is
    /// cancelled with an exception.
    /// </summary>
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(30) };

    public async Task<string> RequestAsync(string requestJson)
    {
        var request = JsonSerializer.Deserialize<PluginHttpRequest>(requestJson, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                      ?? throw new ArgumentException("Empty request");
        if (!Uri.TryCreate(request.Url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            throw new ArgumentException($"Only http and https URLs can be requested: {request.Url}");

        // A missing or empty method becomes GET, and others are upper-cased, so "post" sends POST.
        using var message = new HttpRequestMessage(new HttpMethod(string.IsNullOrEmpty(request.Method) ? "GET" : request.Method.ToUpperInvariant()), uri);
        if (request.Body != null)
            message.Content = new StringContent(request.Body, Encoding.UTF8);
        foreach (var (name, value) in request.Headers ?? [])
        {
            // Content headers such as Content-Type belong to the body.
            if (!message.Headers.TryAddWithoutValidation(name, value) && message.Content != null)
            {
                // Removing first replaces the Content-Type that StringContent sets by default
                // instead of adding a second value.
                message.Content.Headers.Remove(name);
                message.Content.Headers.TryAddWithoutValidation(name, value);
            }
        }

        using var response = await Client.SendAsync(message);
        // Response and content headers merge into one map keyed without regard to case, with
        // repeated values joined by ", ".
        var headers = response.Headers.Concat(response.Content.Headers)
            .ToDictionary(h => h.Key, h => string.Join(", ", h.Value), StringComparer.OrdinalIgnoreCase);
        // Any status is returned, error codes included; only a failed send throws.
        return JsonSerializer.Serialize(new
        {
            status = (int)response.StatusCode,
            statusText = response.ReasonPhrase,
            headers,
            body = await response.Content.ReadAsStringAsync()
        });
    }

    private sealed class PluginHttpRequest
    {
        public string Url { get; set; } = string.Empty;
        public string? Method { get; set; }
        public Dictionary<string, string>? Headers { get; set; }
        public string? Body { get; set; }
    }
}
