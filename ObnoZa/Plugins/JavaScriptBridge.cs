using System.Text.Json;
using WebView = Microsoft.Maui.Controls.WebView;

namespace ObnoZa.Plugins;

/// <summary>
/// Calls the plugin page's JavaScript through WebView.EvaluateJavaScriptAsync. The page answers the
/// host by navigating to obnoza:// URLs (CustomSchemeHandler). Until the page has loaded
/// (SetReady) nothing is evaluated and calls give null.
/// </summary>
public class JavaScriptBridge
{
    private const int RetryDelayMilliseconds = 500;

    private readonly WebView _webView;
    private readonly bool _isConfigMode;
    private bool _isReady;

    public JavaScriptBridge(WebView webView, bool isConfigMode)
    {
        _webView = webView;
        _isConfigMode = isConfigMode;
    }

    public void SetReady(bool ready)
    {
        _isReady = ready;
    }

    /// <summary>Hands the page its saved configuration (a JSON object).</summary>
    public Task Initialize(string config) =>
        Call("onInitialize", JsonSerializer.Deserialize<JsonElement>(string.IsNullOrWhiteSpace(config) ? "{}" : config), _isConfigMode);

    public Task Activate() => Call("onActivated");

    public Task Deactivate() => Call("onDeactivated");

    public void SendPatterns(object patterns) => _ = Call("onPatterns", patterns);

    /// <summary>Data the page buffered under a key, for payloads too large for a URL.</summary>
    public Task<string?> GetBufferedData(string key) =>
        EvaluateJavaScriptAsync($"getBufferedData({JsonSerializer.Serialize(key)})", 0);

    public Task SendSecureStorageResponse(string callbackId, string? value, string? error) =>
        Call("onSecureStorageResponse", callbackId, value, error);

    public Task SendFileBridgeResponse(string callbackId, string? value, string? error) =>
        Call("onFileBridgeResponse", callbackId, value, error);

    public Task SendHttpBridgeResponse(string callbackId, string? value, string? error) =>
        Call("onHttpBridgeResponse", callbackId, value, error);

    /// <summary>Asks the page to send its settings back through obnoza://saveconfig.</summary>
    public Task RequestCurrentConfig() => Call("requestCurrentConfig");

    public Task NotifyBrowserRedirect(Dictionary<string, string> parameters) => Call("onBrowserRedirect", parameters);

    public Task NotifyBrowserClosed() => Call("onBrowserClosed");

    /// <summary>
    /// Evaluates the script on the main thread; while the page is not ready it waits and tries
    /// again up to <paramref name="retries"/> times.
    /// </summary>
    public async Task<string?> EvaluateJavaScriptAsync(string script, int retries)
    {
        for (var attempt = 0; ; attempt++)
        {
            if (_isReady)
                return await MainThread.InvokeOnMainThreadAsync(() => _webView.EvaluateJavaScriptAsync(script));
            if (attempt >= retries)
                return null;
            await Task.Delay(RetryDelayMilliseconds);
        }
    }

    /// <summary>Calls a function of the page with JSON arguments, if the page defines it.</summary>
    private Task Call(string function, params object?[] args)
    {
        var arguments = string.Join(",", args.Select(a => JsonSerializer.Serialize(a)));
        return EvaluateJavaScriptAsync($"typeof {function} === 'function' && {function}({arguments})", 0);
    }
}
