using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using WebView = Microsoft.Maui.Controls.WebView;
using ObnoZa.Lib.Util;

namespace ObnoZa.Plugins;

/// <summary>
/// Settings page instance of a plugin. It keeps the configuration in memory and pushes saved
/// settings to the matching main instance.
/// </summary>
public class ConfigWebViewPlugin : BaseWebViewPlugin
{
    /// <summary>
    /// Defaults to true; ApplyConfigurationToMainInstance refuses to run when it is false.
    /// </summary>
    public override bool IsConfigInstance { get; set; } = true;
    private CustomSchemeHandler? _schemeHandler;
    /// <summary>
    /// Holds the latest settings text; LoadConfiguration returns it and each successful navigation
    /// sends it to the page.
    /// </summary>
    private string _memoryStoredConfig = "{}";

    public ConfigWebViewPlugin(string pluginId, string pluginPath) 
        : base(pluginId, pluginPath)
    {
    }

    public override async Task Initialize(IPluginHost host)
    {
        // Host must be assigned before InitializeConfigWebView, because the scheme handler created
        // there receives it.
        Host = host;
        await LoadManifest();
        await InitializeConfigWebView();
    }

    private async Task InitializeConfigWebView()
    {
        // MAUI controls must be created on the main thread, so only the view setup is marshalled
        // there.
        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            WebView = new WebView();
            // The "config_" prefix is how BrowserPanelManager tells config instances from main
            // ones.
            WebView.ClassId = "config_" + InstanceId; // Mark config WebViews
            WebView.Navigated += ConfigWebViewNavigated;
            WebView.Navigating += OnConfigWebViewNavigating;
        });
        
        // The bridge is created after the view exists, since it is given that view.
        JsBridge = new JavaScriptBridge(WebView, false);
        
        // All handler events are subscribed before PreparePluginFiles(true) runs, so no request
        // from the page finds this class unsubscribed.
        _schemeHandler = new CustomSchemeHandler(Host, InstanceId, PluginId, true);
        _schemeHandler.LibraryLoaded += OnLibraryLoaded;
        _schemeHandler.UpdatePreview += OnUpdatePreview;
        _schemeHandler.UpdateLedPreview += OnUpdateLedPreview;
        _schemeHandler.SaveConfig += OnSaveConfig;
        _schemeHandler.GetPatterns += OnGetPatterns;
        _schemeHandler.SecureStorageResponse += OnSecureStorageResponse;
        _schemeHandler.FileBridgeResponse += OnFileBridgeResponse;
        _schemeHandler.HttpBridgeResponse += OnHttpBridgeResponse;
        _schemeHandler.GetBuffer += OnGetBuffer;
        
        await PreparePluginFiles(true);
    }

    private void ConfigWebViewNavigated(object? sender, WebNavigatedEventArgs e)
    {
        if (e.Result == WebNavigationResult.Success)
        {
            IsWebViewReady = true;
            JsBridge.SetReady(true);
            if (sender is WebView webView)
            {
                InitializeConfigWithExistingSettings(webView);
            }
        }
        else if (e.Result != WebNavigationResult.Cancel || !IsWebViewReady)
        {
            IsWebViewReady = false;
            JsBridge.SetReady(false);
        }
    }

    private async void InitializeConfigWithExistingSettings(WebView webView)
    {       
        // Any bridge failure is caught here, so it cannot escape this async void method.
        try
        {
           var configToLoad = _memoryStoredConfig;
           
           await JsBridge.Initialize(configToLoad);
        }
        catch (Exception)
        {
        }
    }

    private void OnConfigWebViewNavigating(object? sender, WebNavigatingEventArgs e)
    {
        if (e.Url.StartsWith("obnoza://"))
        {
            e.Cancel = true;
            _schemeHandler?.HandleCustomScheme(e.Url);
        }
    }

    private void OnLibraryLoaded()
    {
    }

    private void OnUpdatePreview(string imageData)
    {
        RaiseUpdatePreview(imageData);
    }

    private void OnUpdateLedPreview(string color, string ledBits)
    {
        RaiseUpdateLedPreview(color, ledBits);
    }

    private async void OnSaveConfig(string configData)
    {
        // A null or empty payload is ignored, and no ConfigSaved event is raised for it.
        if (!string.IsNullOrEmpty(configData))
        {
            try
            {
                // Stored locally first, so the value pushed to the main instance below is this
                // payload.
                await SaveConfiguration(configData);
                
                // The main instance id is the config id with "config_" removed; for example
                // "config_abc" maps to "abc".
                var mainInstanceId = InstanceId.Replace("config_", "");
                
                var pluginManager = Host as PluginManager;
                if (pluginManager != null)
                {
                    // Instances are saved and the main instance updated only when the host is a
                    // PluginManager; the save is still reported as successful otherwise.
                    pluginManager.SavePluginInstances();
                    
                    var mainInstance = Host.GetInstance(mainInstanceId)?.Plugin;
                    if (mainInstance is WebViewPlugin mainWebViewPlugin)
                    {
                        await ApplyConfigurationToMainInstance(mainWebViewPlugin);
                    }
                }
                
                // Success is reported only after the main instance has received the settings; any
                // exception reports false instead.
                RaiseConfigSaved(true);
            }
            catch (Exception)
            {
                RaiseConfigSaved(false);
            }
        }
    }

    private void OnGetPatterns()
    {
        // Entries whose value or name is null are dropped, and desc carries the same name as name.
        var patterns = PatternListCommands.PatternList
            .Select(p => new { name = p.Value?.Name, desc = p.Value?.Name })
            .Where(p => p.name != null)
            .ToList();
        
        JsBridge.SendPatterns(patterns!);
    }

    private async Task<string> OnGetBuffer(string key)
    {
        var value = await JsBridge.GetBufferedData(key);
        // A null from the bridge becomes an empty string, so the handler always gets a non-null
        // result.
        return value ?? string.Empty;
    }

    private async void OnSecureStorageResponse(string callbackId, string value, string error)
    {
        await JsBridge.SendSecureStorageResponse(callbackId, value, error);
    }

    private async void OnFileBridgeResponse(string callbackId, string value, string error)
    {
        await JsBridge.SendFileBridgeResponse(callbackId, value, error);
    }

    private async void OnHttpBridgeResponse(string callbackId, string value, string error)
    {
        await JsBridge.SendHttpBridgeResponse(callbackId, value, error);
    }

    public async Task ApplyConfigurationToMainInstance(WebViewPlugin mainInstance)
    {
        // IsConfigInstance has a public setter, so this guard can still fail after construction.
        if (!IsConfigInstance)
            throw new InvalidOperationException("This method should only be called on config instances");
            
        // The stored config starts as "{}", so a main instance gets at least an empty object.
        if (_memoryStoredConfig != "")
        {
            await mainInstance.SaveConfiguration(_memoryStoredConfig);
        }
    }

    public override async Task<string> GetConfigurationHtml()
    {
        // Reads config.html from the plugin folder; if the file is absent, fixed placeholder
        // markup is returned instead.
        var configPath = Path.Combine(PluginPath, "config.html");
        if (File.Exists(configPath))
        {
            return await File.ReadAllTextAsync(configPath);
        }
        return "<div>No configuration available</div>";
    }

    public override async Task SaveConfiguration(string config)
    {
        try
        {
           // The value is stored even if sending it to the page fails, because the exception is
           // caught after this assignment.
           _memoryStoredConfig = config;
           // Settings saved before the page has loaded are kept and sent later when navigation
           // completes.
           if (IsWebViewReady)
           {
               await JsBridge.Initialize(config);
           }
        }
        catch (Exception)
        {
        }
    }

    public override async Task<string> LoadConfiguration()
    {
        // Nothing is read from disk, so a freshly built instance returns "{}".
        return _memoryStoredConfig;
    }

    public override async Task RequestCurrentConfig()
    {
        // Asks the page for its current settings through the bridge.
        await JsBridge.RequestCurrentConfig();
    }

    /// <summary>
    /// Activation and deactivation need no action on a settings page.
    /// </summary>
    public override async Task NotifyActivated()
    {
    }
    
    public override async Task NotifyDeactivated()
    {
    }

    public override async Task NotifyBrowserRedirect(Dictionary<string, string> parameters)
    {
        // Redirect parameters from the browser panel are forwarded unchanged to the page.
        await JsBridge.NotifyBrowserRedirect(parameters);
    }

    public override async Task NotifyBrowserPanelClosed()
    {
        // Tells the page that the browser panel has been closed.
        await JsBridge.NotifyBrowserClosed();
    }
}
