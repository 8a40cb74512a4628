/*
 * Runs a plugin's main page in a MAUI WebView and relays messages between the page script and the
 * host. Initialize stores the host, loads the manifest, creates the WebView on the main thread,
 * wires a JavaScriptBridge and a CustomSchemeHandler, prepares the plugin files, and queues the
 * view into the manager's container. Navigations to the custom scheme are cancelled and passed to
 * the scheme handler. The handler's events then feed config, pattern names, buffered data, and
 * storage, file and HTTP replies back to the page through the bridge.
 */
using ObnoZa.Lib.Util;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace ObnoZa.Plugins
{
    public class WebViewPlugin : BaseWebViewPlugin
    {
        private CustomSchemeHandler _schemeHandler;

        public override bool IsConfigInstance { get; set; }

        public WebViewPlugin(string pluginId, string pluginPath)
            : base(pluginId, pluginPath)
        {
        }

        public override async Task Initialize(IPluginHost host)
        {
            // Host must be set before the WebView setup, which passes it to the scheme handler and
            // checks it for the manager's container.
            Host = host;
            await LoadManifest();
            await InitializeMainWebView();
        }

        private async Task InitializeMainWebView()
        {
            // The WebView is a UI element, so it is created and subscribed on the main thread. The
            // bridge below is built only after this completes, so it receives the new view.
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                WebView = new Microsoft.Maui.Controls.WebView();
                WebView.ClassId = InstanceId;
                WebView.Navigated += WebViewNavigated;
                WebView.Navigating += OnWebViewNavigating;
            });

            JsBridge = new JavaScriptBridge(WebView, false);
            _schemeHandler = new CustomSchemeHandler(Host, InstanceId, PluginId, false);
            _schemeHandler.LibraryLoaded += OnLibraryLoaded;
            _schemeHandler.GetPatterns += OnGetPatterns;
            _schemeHandler.SecureStorageResponse += OnSecureStorageResponse;
            _schemeHandler.FileBridgeResponse += OnFileBridgeResponse;
            _schemeHandler.HttpBridgeResponse += OnHttpBridgeResponse;
            _schemeHandler.GetBuffer += OnGetBuffer;

            await PreparePluginFiles(false);

            // The container add is queued and not awaited, so Initialize can return before the
            // view is added. Nothing is added when the host is not a PluginManager or has no
            // container, and any exception is swallowed.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    if (Host is not PluginManager manager || manager.WebViewContainer == null)
                    {
                        return;
                    }

                    manager.WebViewContainer.Children.Add(WebView);
                }
                catch (Exception)
                {
                }
            });
        }

        private void WebViewNavigated(object sender, WebNavigatedEventArgs e)
        {
            if (e.Result == WebNavigationResult.Success)
            {
                IsWebViewReady = true;
                JsBridge.SetReady(true);
                return;
            }

            // Custom-scheme URLs are cancelled on purpose, so a cancel after the page is ready
            // leaves readiness as it is. Any other failure, or a cancel before the first success,
            // marks the view and bridge not ready.
            if (e.Result != WebNavigationResult.Cancel || !IsWebViewReady)
            {
                IsWebViewReady = false;
                JsBridge.SetReady(false);
            }
        }

        private void OnWebViewNavigating(object sender, WebNavigatingEventArgs e)
        {
            // Cancelling keeps the WebView from loading the URL; the scheme handler acts on it
            // instead.
            if (e.Url.StartsWith("obnoza://"))
            {
                e.Cancel = true;
                _schemeHandler?.HandleCustomScheme(e.Url);
            }
        }

        /// <summary>
        /// Config is sent only after the page library reports that it has loaded, which avoids
        /// calling the bridge before the page can receive it.
        /// </summary>
        private async void OnLibraryLoaded()
        {
            await InitializeWithConfig();
        }

        private void OnGetPatterns()
        {
            // Builds pairs whose name and value both carry the pattern's Name, and drops entries
            // whose value or name is null.
            var patterns = PatternListCommands.PatternList
                .Select(p => new { name = p.Value?.Name, value = p.Value?.Name })
                .Where(p => p.name != null)
                .ToList();
            JsBridge.SendPatterns(patterns);
        }

        private async Task<string> OnGetBuffer(string key)
        {
            // A null buffered value is returned as an empty string.
            return await JsBridge.GetBufferedData(key) ?? string.Empty;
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

        private async Task InitializeWithConfig()
        {
            try
            {
                // Failures while fetching or sending the config are swallowed, so the async void
                // caller OnLibraryLoaded receives no exception.
                var config = await Host.GetPluginConfig(InstanceId);
                await JsBridge.Initialize(config);
            }
            catch (Exception)
            {
            }
        }

        public async Task<byte[]> GenerateImageForDevice()
        {
            try
            {
                // IsMakingCall stays set for the whole script call and is cleared in finally, even
                // when evaluation throws.
                IsMakingCall = true;
                var result = await JsBridge.EvaluateJavaScriptAsync("getDeviceImage()", 0);
                // Surrounding double quotes are trimmed from the script result before it is
                // decoded.
                result = result?.Trim('"');
                if (!string.IsNullOrEmpty(result))
                {
                    try
                    {
                        // For a data URL only the text after the first comma is decoded, so
                        // "data:image/png;base64,AAAA" decodes "AAAA". Other text is decoded as
                        // Base64 directly. An empty result or a decode error falls through to an
                        // empty array.
                        return result.StartsWith("data:image")
                            ? Convert.FromBase64String(result.Split(',')[1])
                            : Convert.FromBase64String(result);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            finally
            {
                IsMakingCall = false;
            }

            return Array.Empty<byte>();
        }

        public async Task<string> GetLedColorHex()
        {
            try
            {
                IsMakingCall = true;
                // A null result falls back to the white hex value; an empty string is returned as
                // it is.
                return (await JsBridge.EvaluateJavaScriptAsync("getLedColor()", 0))?.Trim('"') ?? "#FFFFFF";
            }
            finally
            {
                IsMakingCall = false;
            }
        }

        public override async Task<string> GetConfigurationHtml()
        {
            // Reads config.html from the plugin folder, or returns a placeholder fragment when the
            // file is absent.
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
                await Host.SavePluginConfig(InstanceId, config);
                // The config is saved even when the page is not ready. In that case the page picks
                // it up later from the host through OnLibraryLoaded.
                if (IsWebViewReady)
                    await JsBridge.Initialize(config);
            }
            catch (Exception)
            {
            }
        }

        public override async Task<string> LoadConfiguration()
        {
            return await Host.GetPluginConfig(InstanceId);
        }

        public override async Task RequestCurrentConfig()
        {
            await JsBridge.RequestCurrentConfig();
        }

        /// <summary>
        /// Activation and the notifications below are forwarded to the page through the bridge
        /// without checking readiness.
        /// </summary>
        public override async Task NotifyActivated()
        {
            await JsBridge.Activate();
        }

        public override async Task NotifyDeactivated()
        {
            await JsBridge.Deactivate();
        }

        public override async Task NotifyBrowserRedirect(Dictionary<string, string> parameters)
        {
            await JsBridge.NotifyBrowserRedirect(parameters);
        }

        public override async Task NotifyBrowserPanelClosed()
        {
            await JsBridge.NotifyBrowserClosed();
        }
    }
}
