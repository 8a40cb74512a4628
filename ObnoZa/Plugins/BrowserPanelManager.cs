/*
 * Tracks one in-app browser panel opened for a plugin instance and passes its outcome back as
 * events. OpenUrlInPanel records which instance asked and raises BrowserPanelRequested.
 * HandleBrowserRedirect turns a redirect URL's query string into a dictionary and raises
 * BrowserRedirectReceived for that recorded instance. HandleBrowserPanelClosed clears the open
 * flag and raises BrowserPanelClosed. Only one origin is kept, so each accepted request replaces
 * the one before it.
 */
using System.Web;

namespace ObnoZa.Plugins;

public class BrowserPanelManager
{
    private bool _isBrowserPanelOpen;
    /// <summary>
    /// Overwritten by each accepted OpenUrlInPanel call and kept after closing, so later redirects
    /// and closes are reported for the last instance that made a request.
    /// </summary>
    private string _browserOriginPluginId = string.Empty;
    private string _browserOriginMode = string.Empty;
    private readonly IPluginHost _pluginHost;

    public event EventHandler<BrowserPanelRequestedEventArgs>? BrowserPanelRequested;
    public event EventHandler<BrowserRedirectEventArgs>? BrowserRedirectReceived;
    public event EventHandler<BrowserPanelClosedEventArgs>? BrowserPanelClosed;

    public bool IsBrowserPanelOpen => _isBrowserPanelOpen;

    public BrowserPanelManager(IPluginHost pluginHost)
    {
        _pluginHost = pluginHost;
    }

    public void OpenUrlInPanel(string url, string pluginInstanceId)
    {
        // Config instances are recognized only by the "config_" id prefix and aren't checked
        // against the host. Any other id must be active, or the request is ignored with no event
        // and no change of state.
        var isConfigInstance = pluginInstanceId.StartsWith("config_");
        
        if (!isConfigInstance && !_pluginHost.IsPluginActive(pluginInstanceId))
        {
            return;
        }

        _browserOriginPluginId = pluginInstanceId;
        _browserOriginMode = isConfigInstance ? "config" : "main";
        _isBrowserPanelOpen = true;

        BrowserPanelRequested?.Invoke(this, new BrowserPanelRequestedEventArgs(url, pluginInstanceId));
    }

    public void HandleBrowserRedirect(string url)
    {
        try
        {
            // An invalid URL throws here and is caught, so no event is raised.
            var uri = new Uri(url);
            var queryParams = HttpUtility.ParseQueryString(uri.Query);
            
            var parameters = new Dictionary<string, string>();
            // Pairs whose key is null or empty, such as a bare "?flag", are dropped.
            // "?code=abc&state=1" gives code=abc and state=1, and a repeated key gives its values
            // joined by commas.
            foreach (string? key in queryParams)
            {
                if (!string.IsNullOrEmpty(key))
                {
                    parameters[key] = queryParams[key] ?? "";
                }
            }

            // Raised whether or not the panel is marked open.
            BrowserRedirectReceived?.Invoke(this, new BrowserRedirectEventArgs(_browserOriginPluginId, parameters));
        }
        catch (Exception)
        {
        }
    }

    public void HandleBrowserPanelClosed()
    {
        // The origin id is kept, so the close event still names the instance that opened the
        // panel.
        _isBrowserPanelOpen = false;
        
        BrowserPanelClosed?.Invoke(this, new BrowserPanelClosedEventArgs(_browserOriginPluginId));
    }
}

public class BrowserPanelRequestedEventArgs : EventArgs
{
    public string Url { get; }
    public string PluginInstanceId { get; }

    public BrowserPanelRequestedEventArgs(string url, string pluginInstanceId)
    {
        Url = url;
        PluginInstanceId = pluginInstanceId;
    }
}

public class BrowserRedirectEventArgs : EventArgs
{
    public string PluginInstanceId { get; }
    public Dictionary<string, string> Parameters { get; }

    public BrowserRedirectEventArgs(string pluginInstanceId, Dictionary<string, string> parameters)
    {
        PluginInstanceId = pluginInstanceId;
        Parameters = parameters;
    }
}

public class BrowserPanelClosedEventArgs : EventArgs
{
    public string PluginInstanceId { get; }

    public BrowserPanelClosedEventArgs(string pluginInstanceId)
    {
        PluginInstanceId = pluginInstanceId;
    }
}
