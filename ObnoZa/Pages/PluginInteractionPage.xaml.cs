using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Devices;
using SkiaSharp;
using ObnoZa.Plugins;
using ObnoZa.Utils;
using ObnoZa.Resources.Strings;
using ObnoZa.Lib.Util.DevEventArgs;
using ObnoZa.Services;
using ObnoZa.Utils.Analytics;
using ObnoZa.Model.Enum;
using ObnoZa.Controls;
using ObnoZa.Model;
using BackButtonBehavior = Microsoft.Maui.Controls.BackButtonBehavior;

namespace ObnoZa.Pages;

/// <summary>
/// Page for interacting with a plugin (configuration, custom buttons, etc.)
/// </summary>
[QueryProperty(nameof(PluginId), "pluginId")]
[QueryProperty(nameof(WasPlaylistRunning), "wasPlaylistRunning")]
public partial class PluginInteractionPage : ContentPage
{
    private string _pluginId;
    private string _activePluginName = string.Empty;
    private PluginInstance _pluginInstance;
    private bool _wasPlaylistRunning;
    private Microsoft.Maui.Controls.WebView? _browserWebView;
    private bool _isBrowserPanelVisible;

    /// <summary>
    /// Plugin instance ID to load
    /// </summary>
    public string PluginId
    {
        get => _pluginId;
        set
        {
            _pluginId = value;
            OnPropertyChanged();
            // Shell assigns query properties during navigation, so the plugin loads as soon as the
            // id arrives. WasPlaylistRunning may arrive later; that is fine because it is read
            // only when leaving the page.
            LoadPlugin();
        }
    }

    /// <summary>
    /// Flag whether playlist was running before navigation (to resume on return)
    /// </summary>
    public bool WasPlaylistRunning
    {
        get => _wasPlaylistRunning;
        set
        {
            _wasPlaylistRunning = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Name of the currently active plugin (shown in toolbar)
    /// </summary>
    public string ActivePluginName
    {
        get => _activePluginName;
        set
        {
            _activePluginName = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Gets or sets whether the browser panel is visible
    /// </summary>
    public bool IsBrowserPanelVisible
    {
        get => _isBrowserPanelVisible;
        set
        {
            _isBrowserPanelVisible = value;
            // The setter shows or hides the panel itself, so callers never touch BrowserPanel
            // directly.
            BrowserPanel.IsVisible = value;
            OnPropertyChanged();
        }
    }

    public PluginInteractionPage()
    {
        InitializeComponent();
        BindingContext = this;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();

        // Enable plugin image updates
        PluginManager.Instance.AllPluginsDeactivated = false;

        // Subscribe to plugin image update events
        PluginManager.Instance.ImageUpdateStarted += OnImageUpdateStarted;
        PluginManager.Instance.ImageUploadProgress += OnImageUploadProgress;
        PluginManager.Instance.ImageUpdateCompleted += OnImageUpdateCompleted;

        // Subscribe to device download state events
        DeviceStatusService.Instance.DeviceDownloadStateChanged += OnDeviceDownloadStateChanged;

        // Subscribe to browser panel events
        PluginManager.Instance.BrowserPanelRequested += OnBrowserPanelRequested;
        PluginManager.Instance.BrowserPanelClosed += OnBrowserPanelClosedByManager;
    }

    /// <summary>
    /// Every handler added in OnAppearing is removed here. Without this, the singleton services
    /// would keep this page alive and update its controls after it is hidden.
    /// </summary>
    protected override void OnDisappearing()
    {
        base.OnDisappearing();

        // Disable plugin image updates when leaving the page
        PluginManager.Instance.AllPluginsDeactivated = true;

        // Unsubscribe from plugin image update events
        PluginManager.Instance.ImageUpdateStarted -= OnImageUpdateStarted;
        PluginManager.Instance.ImageUploadProgress -= OnImageUploadProgress;
        PluginManager.Instance.ImageUpdateCompleted -= OnImageUpdateCompleted;

        // Unsubscribe from device download state events
        DeviceStatusService.Instance.DeviceDownloadStateChanged -= OnDeviceDownloadStateChanged;

        // Close browser panel if open
        if (IsBrowserPanelVisible)
        {
            // The panel is closed while the page is still subscribed. CloseBrowserPanel tells the
            // manager, and the manager's close event is then ignored because the visibility flag
            // is already false.
            CloseBrowserPanel();
        }

        // Unsubscribe from browser panel events
        PluginManager.Instance.BrowserPanelRequested -= OnBrowserPanelRequested;
        PluginManager.Instance.BrowserPanelClosed -= OnBrowserPanelClosedByManager;

        // Hide status progress
        FileUploadStatusView.SetProgressVisibility(false);
        FileUploadStatusView.SetWarningVisibility(false);

        // Move WebView back to hidden container
        MoveWebViewToHiddenContainer();
    }

    private void LoadPlugin()
    {
        // Without an id nothing loads, and the page stays empty.
        if (string.IsNullOrEmpty(_pluginId))
            return;

        try
        {
            _pluginInstance = PluginManager.Instance.MyPlugins.FirstOrDefault(p => p.Id == _pluginId);
            // An id that is not among MyPlugins leaves the page with no title and no WebView.
            if (_pluginInstance == null) return;

            // Set plugin name for toolbar
            ActivePluginName = _pluginInstance.Name;

            // Move WebView to this page's container, then activate
            MainThread.BeginInvokeOnMainThread(() =>
            {
                MoveWebViewToPage();
                _ = Task.Run(async () =>
                {
                    // Activation waits about a second after the WebView is reparented, so the
                    // plugin does not start rendering into a view that is not ready yet.
                    await Task.Delay(1000); // Small delay to ensure WebView is ready
                    await ActivatePlugin();
                });
            });
        }
        catch (Exception ex)
        {
            SentryHelper.CaptureManualException(ex, "Plugin interaction page load failed");
        }
    }

    private async Task ActivatePlugin()
    {
        if (_pluginInstance == null) return;

        try
        {
            await PluginManager.Instance.ActivatePlugin(_pluginInstance, forConfiguration: false);
        }
        catch (Exception ex)
        {
            SentryHelper.CaptureManualException(ex, "Plugin activation failed");
        }
    }

    private void MoveWebViewToPage()
    {
        if (_pluginInstance == null)
            return;

        try
        {
            var hiddenContainer = PluginManager.Instance.WebViewContainer;
            if (hiddenContainer == null)
                return;

            // Find the WebView for this plugin
            Microsoft.Maui.Controls.WebView? webView = null;
            foreach (var child in hiddenContainer.Children)
            {
                // WebViews in the shared container are matched to instances by ClassId.
                if (child is Microsoft.Maui.Controls.WebView wv && wv.ClassId == _pluginInstance.Id)
                {
                    webView = wv;
                    break;
                }
            }

            if (webView != null)
            {
                webView.IsVisible = true;
                webView.Opacity = 1;
                // A view can have only one parent, so it must leave the shared hidden container
                // before it is added here.
                hiddenContainer.Children.Remove(webView);
                PluginWebViewContainer.Children.Add(webView);
            }
        }
        catch (Exception ex)
        {
            SentryHelper.CaptureManualException(ex, "WebView move failed");
        }
    }

    private void MoveWebViewToHiddenContainer()
    {
        try
        {
            var hiddenContainer = PluginManager.Instance.WebViewContainer;
            if (hiddenContainer == null)
                return;

            // Move all WebViews back to hidden container
            foreach (var child in PluginWebViewContainer.Children.ToList())
            {
                PluginWebViewContainer.Children.Remove(child);
                hiddenContainer.Children.Add(child);
            }
        }
        catch (Exception)
        {
            // Swallow exception
        }
    }

    private async Task SendImageToDevice()
    {
        // Images are produced only for WebView-based plugins. For any other plugin type this
        // method does nothing.
        if (_pluginInstance?.Plugin is WebViewPlugin webPlugin)
        {
            try
            {
                var imageData = await webPlugin.GenerateImageForDevice();
                if (imageData.Length > 0)
                {
                    // Validate PNG data before sending
                    if (imageData.Length >= 8 &&
                        imageData[0] == 0x89 && imageData[1] == 0x50 &&
                        imageData[2] == 0x4E && imageData[3] == 0x47)
                    {
                        // Re-encode as PNG to ensure valid file
                        imageData = ReencodeImageForDevice(imageData);

                        // Use the PluginManager method which handles device type conversion
                        await PluginManager.Instance.SendImageToDevice(imageData, _pluginInstance.Name);
                    }
                    else
                    {
                        MainThread.BeginInvokeOnMainThread(() =>
                        {
                            FileUploadStatusView.SetWarningMessage(AppResources.Upload_GeneratedImageInvalid, true, false);
                        });
                    }
                }
                else
                {
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        FileUploadStatusView.SetWarningMessage(AppResources.Upload_FailedGenerateImage, true, false);
                    });
                }
            }
            catch (Exception ex)
            {
                SentryHelper.CaptureManualException(ex, "Failed to send image to device");
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    FileUploadStatusView.SetWarningMessage(string.Format(AppResources.Plugin_ErrorGeneric, ex.Message), true, false);
                });
            }
        }
    }

    private byte[] ReencodeImageForDevice(byte[] imageData)
    {
        try
        {
            // Re-encode image with SkiaSharp to ensure valid PNG file
            using var inputStream = new MemoryStream(imageData);
            // Decode returns null for data SkiaSharp cannot read. The original bytes are then sent
            // unchanged.
            using var originalBitmap = SKBitmap.Decode(inputStream);

            if (originalBitmap == null)
                return imageData;

            // Save to temp file and re-encode
            var tempPath = Path.GetTempPath();
            // A new Guid in the file name keeps concurrent re-encodes, even for the same plugin,
            // from writing to the same temp file.
            var tempFilePath = Path.Combine(tempPath, $"plugin_{_pluginInstance?.Id}_{Guid.NewGuid()}.png");

            using var image = SKImage.FromBitmap(originalBitmap);
            using var data = image.Encode(SKEncodedImageFormat.Png, 100);
            using (var fileStream = File.Create(tempFilePath))
            {
                data.SaveTo(fileStream);
            }

            // Read the re-encoded file
            var reencodedData = File.ReadAllBytes(tempFilePath);

            // Clean up temp file
            try { File.Delete(tempFilePath); } catch { }

            return reencodedData;
        }
        catch (Exception)
        {
            // If re-encoding fails, use original data
            return imageData;
        }
    }

    #region Toolbar Handlers

    private async void OnBackButtonClicked(object? sender, EventArgs e)
    {
        await GoBack();
    }

    protected override bool OnBackButtonPressed()
    {
        // Intercept hardware back button
        MainThread.BeginInvokeOnMainThread(async () => await GoBack());
        // Returning true stops the platform's default back navigation. GoBack then returns the
        // WebView and resumes the playlist before it navigates.
        return true;
    }

    private async Task GoBack()
    {
        try
        {
            // Move WebView back to hidden container before navigating
            MoveWebViewToHiddenContainer();

            // Resume playlist if it was running before
            if (_wasPlaylistRunning)
            {
                PluginManager.Instance.ResumePlaylist();
            }

            await Shell.Current.GoToAsync("..");
        }
        catch (Exception ex)
        {
            SentryHelper.CaptureManualException(ex, null, false);
        }
    }

    #endregion

    #region Event Handlers

    /// <summary>
    /// Handler for cancel button press (Stop refresh on device)
    /// </summary>
    private void OnCancelButtonPressed(object? sender, EventArgs e)
    {
        PluginManager.Instance.CancelImageUpdate();
    }

    private void OnImageUpdateStarted(object? sender, string fileName)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            FileUploadStatusView.SetProgressMessage(AppResources.Status_PreparingDisplay, true, true);
        });
    }

    private void OnImageUploadProgress(object? sender, UploadProgressArgs data)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            // Progress is shown as a whole number, so 42.6 is displayed as "43".
            FileUploadStatusView.SetProgressMessage(
                string.Format(AppResources.FocusSession_UploadingPercent,
                    data.ProgressLevel.ToString("0"),
                    data.FileName,
                    data.SpeedBytesPerSecond.FormatUploadSpeed()),
                isVisible: true,
                announce: true);
        });
    }

    private void OnImageUpdateCompleted(object? sender, bool success)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            if (success)
            {
                // For cloud devices a successful upload leaves the progress visible. It is hidden
                // later, when the device download-state event reports the download has finished.
                if (PluginManager.Instance.SelectedDevice?.ConnectionType != ConnectionTypeEnum.Cloud)
                {
                    FileUploadStatusView.SetProgressVisibility(false);
                    AnalyticsClient.Instance.FireAndForgetSendEvent("/Integrations", "plugin-image-sent-to-device");
                }
            }
            else
            {
                FileUploadStatusView.SetProgressVisibility(false);
                FileUploadStatusView.SetWarningMessage(AppResources.Upload_FailedUploadDevice, true, false);
            }
        });
    }

    private void OnDeviceDownloadStateChanged(object? sender, DeviceDownloadStateEventArgs e)
    {
        var selectedDevice = PluginManager.Instance.SelectedDevice;
        if (selectedDevice == null) return;
        // Only update for the currently selected device
        if (selectedDevice.DeviceId != e.DeviceId) return;

        MainThread.BeginInvokeOnMainThread(() =>
        {
            if (e.IsDownloading)
            {
                FileUploadStatusView.SetProgressMessage(AppResources.Upload_DeviceDownloading, true, true);
                FileUploadStatusView.SetProgressVisibility(true);
            }
            else
            {
                FileUploadStatusView.SetProgressVisibility(false);
                // In this handler the end of a device download is what counts as the image being
                // sent, so the analytics event is fired here.
                AnalyticsClient.Instance.FireAndForgetSendEvent("/Integrations", "plugin-image-sent-to-device");
            }
        });
    }

    #endregion

    #region Browser Panel

    /// <summary>
    /// Handles browser panel requests from plugins (e.g., OAuth)
    /// </summary>
    private void OnBrowserPanelRequested(object? sender, BrowserPanelRequestedEventArgs e)
    {
        // Skip config page WebView - only handle events from this plugin's main WebView
        if (e.PluginInstanceId.StartsWith("config_"))
            return;

        // Ignore events from other plugins
        if (e.PluginInstanceId != _pluginId)
            return;

        // Show browser panel in this page (each page has its own browser panel)
        MainThread.BeginInvokeOnMainThread(() =>
        {
            try
            {
                ShowBrowserPanel(e.Url);
            }
            catch (Exception ex)
            {
                SentryHelper.CaptureManualException(ex, "Plugin browser panel show failed");
            }
        });
    }

    /// <summary>
    /// Handles browser panel close requests from PluginManager
    /// </summary>
    private void OnBrowserPanelClosedByManager(object? sender, BrowserPanelClosedEventArgs e)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            if (IsBrowserPanelVisible)
            {
                CloseBrowserPanel();
            }
        });
    }

    /// <summary>
    /// Shows the browser panel with the specified URL
    /// </summary>
    private void ShowBrowserPanel(string url)
    {
        // If browser is already visible, just navigate to the new URL
        // This ensures we stay in the plugin context for redirect handling
        if (IsBrowserPanelVisible && _browserWebView != null)
        {
            _browserWebView.Source = new UrlWebViewSource { Url = url };
            return;
        }

        // Create WebView for OAuth with navigation handler
        _browserWebView = new Microsoft.Maui.Controls.WebView
        {
            Source = new UrlWebViewSource { Url = url }
        };

        // Handle redirect navigation per-instance
        _browserWebView.Navigating += OnBrowserWebViewNavigating;

        // Add to browser panel container
        BrowserWebViewContainer.Children.Clear();
        BrowserWebViewContainer.Children.Add(_browserWebView);

        // Show panel
        IsBrowserPanelVisible = true;
    }

    /// <summary>
    /// Handles navigation in the browser WebView - intercepts obnoza:// redirect URLs
    /// </summary>
    private void OnBrowserWebViewNavigating(object? sender, Microsoft.Maui.Controls.WebNavigatingEventArgs e)
    {
        if (e.Url.StartsWith("obnoza://redirect"))
        {
            // Cancelling stops the WebView from trying to load the custom scheme. The full
            // redirect URL, with its query, is passed on to finish the sign-in flow.
            e.Cancel = true;

            // Route OAuth callback to PluginManager to resume OAuth flow
            PluginManager.Instance.HandleBrowserRedirect(e.Url);

            // Close browser panel directly
            CloseBrowserPanel();
        }
    }

    /// <summary>
    /// Handles browser panel close button click
    /// </summary>
    private void CloseBrowserPanel(object? sender, EventArgs e)
    {
        CloseBrowserPanel();
    }

    /// <summary>
    /// Closes the browser panel and cleans up resources
    /// </summary>
    private void CloseBrowserPanel()
    {
        // An early return when hidden makes closing idempotent. The button, the redirect handler,
        // the manager event and OnDisappearing can all reach this point.
        if (!IsBrowserPanelVisible)
            return;

        try
        {
            // Stop any ongoing navigation by navigating to about:blank
            if (_browserWebView != null)
            {
                // Loading about:blank stops any page still loading or running before the view is
                // detached.
                _browserWebView.Source = new UrlWebViewSource { Url = "about:blank" };
            }

            // The flag is cleared before the manager is notified. A BrowserPanelClosed event
            // raised in response then finds the panel hidden and does not close it again.
            IsBrowserPanelVisible = false;

            // Notify PluginManager that panel was closed
            PluginManager.Instance.HandleBrowserPanelClosed();

            // Delay WebView cleanup to allow navigation to process
            _ = Task.Run(async () =>
            {
                // The view is detached about 100 ms later so the about:blank navigation can take
                // effect first. The handler is unhooked on the main thread together with the
                // removal.
                await Task.Delay(100);
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    if (_browserWebView != null)
                    {
                        _browserWebView.Navigating -= OnBrowserWebViewNavigating;
                        BrowserWebViewContainer.Children.Remove(_browserWebView);
                        _browserWebView = null;
                    }
                });
            });
        }
        catch (Exception)
        {
            // Swallow exception
        }
    }

    #endregion
}
