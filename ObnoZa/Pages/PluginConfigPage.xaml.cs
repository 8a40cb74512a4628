/*
 * Hosts a plugin's configuration web view, a live preview of the device display and an optional
 * in-page browser panel. Shell query parameters set Port and PluginId. Setting PluginId looks up
 * the plugin and asks PluginManager for a config instance, whose events drive the preview and the
 * save flow. Saving only requests the current config; the ConfigSaved event later reports the
 * result and, on success, navigates back to Integrations with the port. OnAppearing and
 * OnDisappearing pair the PluginManager browser-panel subscriptions and the device connection
 * handler, and OnDisappearing also disposes the config instance. Page width decides whether the
 * preview panel shows and how wide it is.
 */
using CommunityToolkit.Maui.Extensions;
using CommunityToolkit.Maui.Views;
using ObnoZa.Utils;
using ObnoZa.Model;
using ObnoZa.Resources.Strings;
using ObnoZa.Plugins;
using ObnoZa.Components;
using ObnoZa.Model.DataModel;

namespace ObnoZa.Pages;

[QueryProperty(nameof(PluginId), "pluginId")]
[QueryProperty(nameof(Port), "port")]
public partial class PluginConfigPage : ContentPage
{
  /// <summary>
  /// Key for looking up the DeviceModel in UserSettings, and passed back as the "port" query
  /// parameter when navigating away.
  /// </summary>
  private string? _port;
  private DeviceModel? _deviceModel;
  private string _pageTitle = AppResources.PluginConfig_Title;
  private string? _pluginId;
  private PluginInstance? _pluginInstance;
  private string _pluginName = "";
  private string _pluginDescription = "";
  private ConfigWebViewPlugin? _configPlugin;
  private string? _currentTempFilePath;
  private WebView? _browserWebView;
  /// <summary>
  /// Backing field only; the setter also drives BrowserPanel.IsVisible directly, besides raising
  /// the change notification.
  /// </summary>
  private bool _isBrowserPanelVisible = false;

  public PluginConfigPage()
  {
    InitializeComponent();
    BindingContext = this;

    this.SizeChanged += OnPageSizeChanged;
  }

  /// <summary>
  /// When set to a non-null port with a known device, the connection handler is attached and the
  /// LED byte is shown; OnAppearing repeats this, which InitDeviceModel tolerates.
  /// </summary>
  public string? Port
  {
    get => _port;
    set
    {
      _port = value;
      OnPropertyChanged(nameof(Port));
      if (_port == null) return;

      _deviceModel = UserSettings.Instance.GetDeviceModel(_port);
      if (_deviceModel == null) return;
      else InitDeviceModel(_deviceModel);
    }
  }

  /// <summary>
  /// LoadPlugin is started without being awaited; it catches its own exceptions and reports them
  /// through StatusView.
  /// </summary>
  public string? PluginId
  {
    get => _pluginId;
    set
    {
      _pluginId = value;
      OnPropertyChanged(nameof(PluginId));
      if (_pluginId == null) return;
      LoadPlugin();
    }
  }

  public string PageTitle
  {
    get => _pageTitle;
    set { _pageTitle = value; OnPropertyChanged(nameof(PageTitle)); }
  }

  public string PluginName
  {
    get => _pluginName;
    set { _pluginName = value; OnPropertyChanged(nameof(PluginName)); }
  }

  public string PluginDescription
  {
    get => _pluginDescription;
    set { _pluginDescription = value; OnPropertyChanged(nameof(PluginDescription)); }
  }

  public bool IsBrowserPanelVisible
  {
    get => _isBrowserPanelVisible;
    set
    {
      _isBrowserPanelVisible = value;
      BrowserPanel.IsVisible = value;
      OnPropertyChanged(nameof(IsBrowserPanelVisible));
    }
  }

  protected override void OnAppearing()
  {
    base.OnAppearing();

    // Device state is read again on every appearance, so the handler detached in OnDisappearing is
    // attached again when the page returns.
    if (_port != null)
    {
      _deviceModel = UserSettings.Instance.GetDeviceModel(_port);
      if (_deviceModel != null) InitDeviceModel(_deviceModel);
    }

    // Covers a return to the page after PluginId was already set. It only loads when no instance
    // is currently held, so an instance loaded earlier is not loaded twice.
    if (_pluginId != null && _pluginInstance == null) LoadPlugin();

    // Clears the preview to black with no LEDs lit until the plugin sends its own preview through
    // OnUpdateLedPreview.
    MainThread.BeginInvokeOnMainThread(() =>
    {
      ObnoZaDisplay.Color = Colors.Black;
      ObnoZaDisplay.LedByte = 0;
      ObnoZaDisplay.LedBrightness = 0;
    });

    // Subscribed on each appearance and removed in OnDisappearing, so a page that is not shown
    // gets no browser-panel requests.
    PluginManager.Instance.BrowserPanelRequested += OnBrowserPanelRequested;
    PluginManager.Instance.BrowserPanelClosed += OnBrowserPanelClosedByManager;
  }

  protected override void OnDisappearing()
  {
    base.OnDisappearing();
    if (_port != null)
    {
      var deviceModel = UserSettings.Instance.GetDeviceModel(_port);
      if (deviceModel != null) DeInitDeviceModel(deviceModel);
    }

    // The instance is copied to a local so the deferred dispose acts on it after the fields are
    // cleared. Clearing _pluginInstance lets OnAppearing load a fresh config instance when the
    // page returns.
    var configPlugin = _configPlugin;
    if (configPlugin != null)
    {
      configPlugin.ConfigSaved -= OnConfigSaved;
      configPlugin.UpdatePreview -= OnUpdatePreview;
      configPlugin.UpdateLedPreview -= OnUpdateLedPreview;
      _configPlugin = null;
      _pluginInstance = null;
      MainThread.BeginInvokeOnMainThread(async () =>
      {
        await PluginManager.Instance.DisposeConfigInstance(configPlugin);
        // Clears the field only if it still holds the disposed instance, so an instance created by
        // a later LoadPlugin is kept.
        if (_configPlugin == configPlugin) _configPlugin = null;
      });
    }

    if (IsBrowserPanelVisible)
    {
      CloseBrowserPanel();
    }

    PluginManager.Instance.BrowserPanelRequested -= OnBrowserPanelRequested;
    PluginManager.Instance.BrowserPanelClosed -= OnBrowserPanelClosedByManager;

    DeleteTempFile(_currentTempFilePath);
    _currentTempFilePath = null;

    StatusView.SetProgressVisibility(false);
    StatusView.SetWarningVisibility(false);
  }

  private void InitDeviceModel(DeviceModel deviceModel)
  {
    // Removing before adding keeps exactly one handler when both the Port setter and OnAppearing
    // call this.
    deviceModel.ConnectionStateChanged -= ConnectionStateChanged;
    deviceModel.ConnectionStateChanged += ConnectionStateChanged;
    // LedBits is nullable; when it has no value the display keeps its current LED byte.
    if (deviceModel.LedBits != null)
      ObnoZaDisplay.LedByte = (byte)deviceModel.LedBits;
  }

  private void DeInitDeviceModel(DeviceModel deviceModel)
  {
    deviceModel.ConnectionStateChanged -= ConnectionStateChanged;
  }

  private void ConnectionStateChanged(object? sender, bool data)
  {
    // Only a disconnect (false) shows a warning; a reconnect leaves the status unchanged.
    if (data == false)
    {
      MainThread.BeginInvokeOnMainThread(() =>
      {
        StatusView.SetWarningMessage(AppResources.Plugin_DeviceDisconnectedWarning, true);
      });
    }
  }

  /// <summary>
  /// Finds the instance in MyPlugins by id, then its template by TemplateId for the description,
  /// then creates the config instance and mounts it. Each failed step leaves a warning and stops,
  /// so events are hooked only when all succeed.
  /// </summary>
  private async Task LoadPlugin()
  {
    try
    {
      _pluginInstance = PluginManager.Instance.MyPlugins.FirstOrDefault(p => p.Id == _pluginId);
      if (_pluginInstance == null)
      {
        StatusView.SetWarningMessage(string.Format(AppResources.PluginConfig_PluginNotFound, _pluginId), true);
        return;
      }

      PageTitle = string.Format(AppResources.PluginConfig_ConfigureTitle, _pluginInstance.Name);
      PluginName = _pluginInstance.Name;

      var template = PluginManager.Instance.AvailablePlugins.FirstOrDefault(t => t.Id == _pluginInstance.TemplateId);
      if (template != null)
      {
        PluginDescription = template.Description;
      }

      _configPlugin = await PluginManager.Instance.CreateConfigInstance(_pluginId);
      if (_configPlugin == null)
      {
        StatusView.SetWarningMessage(AppResources.Plugin_FailedCreateConfig, true);
        return;
      }

      _configPlugin.AddToContainer(ConfigWebViewContainer);
      SetupConfigPluginEvents();
    }
    catch (Exception ex)
    {
      SentryHelper.CaptureManualException(ex, "Plugin config load failed", true, "continue");
      StatusView.SetWarningMessage(string.Format(AppResources.PluginConfig_ErrorLoading, ex.Message), true);
    }
  }

  private async void BackButtonClicked(object? sender, EventArgs e)
  {
    await GoBack();
  }

  private async void SaveButtonClicked(object? sender, EventArgs e)
  {
    try
    {
      StatusView.SetProgressMessage(AppResources.Plugin_SavingConfig, true, true);

      // The save result does not come back from RequestCurrentConfig; it arrives later through the
      // ConfigSaved event.
      if (_configPlugin == null)
      {
        StatusView.SetWarningMessage(AppResources.Plugin_FailedCreateConfig, true);
        return;
      }

      await _configPlugin.RequestCurrentConfig();
    }
    catch (Exception ex)
    {
      SentryHelper.CaptureManualException(ex, "Plugin config save failed", true, "continue");
      StatusView.SetWarningMessage(string.Format(AppResources.PluginConfig_ErrorRequestingConfig, ex.Message), true);
    }
  }

  private async Task GoBack()
  {
    try
    {
      // The port is handed back so the Integrations page can find the same device again.
      var navigationParameter = new ShellNavigationQueryParameters
      {
        { "port", _port },
      };

      await Task.Delay(50);
      await Shell.Current.GoToAsync("//Integrations", true, navigationParameter);
    }
    catch (Exception ex)
    {
      SentryHelper.CaptureManualException(ex, null);
    }
  }

  private void DeleteTempFile(string? filePath)
  {
    // Null or empty paths and missing files are ignored, and delete errors are swallowed.
    if (string.IsNullOrEmpty(filePath)) return;

    try
    {
      if (!File.Exists(filePath)) return;

      File.Delete(filePath);
    }
    catch (Exception) { }
  }

  private void SetupConfigPluginEvents()
  {
    if (_configPlugin == null) return;

    _configPlugin.ConfigSaved += OnConfigSaved;
    _configPlugin.UpdatePreview += OnUpdatePreview;
    _configPlugin.UpdateLedPreview += OnUpdateLedPreview;
  }

  /// <summary>
  /// Empty data is ignored. Invalid base64 throws in FromBase64String and is reported without
  /// changing the display. The decoded bytes are captured, so each call of the stream factory gets
  /// a fresh MemoryStream over them.
  /// </summary>
  private void OnUpdatePreview(object? sender, string imageData)
  {
    if (!string.IsNullOrEmpty(imageData))
    {
      try
      {
        var imageBytes = Convert.FromBase64String(imageData);

        MainThread.BeginInvokeOnMainThread(() =>
        {
          try
          {
            ObnoZaDisplay.ImageSource = ImageSource.FromStream(() => new MemoryStream(imageBytes));
            ObnoZaDisplay.DisplayBrightness = 100;
          }
          catch (Exception) { }
        });
      }
      catch (Exception ex)
      {
        SentryHelper.CaptureManualException(ex, "Plugin preview image update failed", false, "continue");
      }
    }
  }

  private void OnUpdateLedPreview(object? sender, (string ColorHex, string LedBitsString) ledData)
  {
    try
    {
      // Both parts must parse, or the preview stays as it is.
      if (int.TryParse(ledData.LedBitsString, out int ledBits) &&
          Color.TryParse(ledData.ColorHex, out var color))
      {
        MainThread.BeginInvokeOnMainThread(() =>
        {
          try
          {
            ObnoZaDisplay.Color = color;
            // The int is cast unchecked, so values above 255 wrap; for example, 260 becomes 4.
            ObnoZaDisplay.LedByte = (byte)ledBits;
            ObnoZaDisplay.LedBrightness = ColorUtils.GetBrightness(color);
          }
          catch (Exception) { }
        });
      }
    }
    catch (Exception ex)
    {
      SentryHelper.CaptureManualException(ex, "Plugin LED preview update failed", false, "continue");
    }
  }

  /// <summary>
  /// On success, the 600 ms pause keeps the success message visible before GoBack leaves the page.
  /// </summary>
  private async void OnConfigSaved(object? sender, bool success)
  {
    if (success)
    {
      StatusView.SetSuccessMessage(AppResources.Plugin_ConfigurationSaved, true);
      await Task.Delay(600);
      await GoBack();
    }
    else
    {
      StatusView.SetWarningMessage(AppResources.Plugin_ErrorSavingConfig, true);
    }
  }

  private void OnBrowserPanelRequested(object? sender, BrowserPanelRequestedEventArgs e)
  {
    // Config instances use ids prefixed with "config_". For example, "config_abc" yields "abc",
    // which must equal _pluginId; requests for other ids are ignored.
    if (!e.PluginInstanceId.StartsWith("config_")) return;

    var extractedPluginId = e.PluginInstanceId.Substring("config_".Length);
    if (extractedPluginId != _pluginId) return;

    MainThread.BeginInvokeOnMainThread(() =>
    {
      try
      {
        ShowBrowserPanel(e.Url);
      }
      catch (Exception ex)
      {
        SentryHelper.CaptureManualException(ex, "Plugin browser panel show failed", true, "continue");
        StatusView.SetWarningMessage(AppResources.Plugin_ErrorOpeningBrowser, true);
      }
    });
  }

  private void OnBrowserPanelClosedByManager(object? sender, EventArgs e)
  {
    MainThread.BeginInvokeOnMainThread(() =>
    {
      if (IsBrowserPanelVisible)
      {
        CloseBrowserPanel();
      }
    });
  }

  private void ShowBrowserPanel(string url)
  {
    // With the panel already open, only the source changes, so the existing web view and its
    // Navigating handler are reused.
    if (IsBrowserPanelVisible && _browserWebView != null)
    {
      _browserWebView.Source = new UrlWebViewSource { Url = url };
      return;
    }

    _browserWebView = new WebView
    {
      Source = new UrlWebViewSource { Url = url }
    };

    _browserWebView.Navigating += OnBrowserWebViewNavigating;
    // Clearing first keeps at most one web view in the container.
    BrowserWebViewContainer.Children.Clear();
    BrowserWebViewContainer.Children.Add(_browserWebView);
    IsBrowserPanelVisible = true;
  }

  private void OnBrowserWebViewNavigating(object? sender, WebNavigatingEventArgs e)
  {
    // A navigation to the redirect scheme is cancelled instead of loaded. Its URL goes to
    // PluginManager and the panel closes.
    if (e.Url.StartsWith("obnoza://redirect"))
    {
      e.Cancel = true;
      PluginManager.Instance.HandleBrowserRedirect(e.Url);
      CloseBrowserPanel();
    }
  }

  private void CloseBrowserPanel(object? sender, EventArgs e)
  {
    CloseBrowserPanel();
  }

  /// <summary>
  /// Order: blank the source, hide the panel, notify the manager, then detach and remove the web
  /// view about 100 ms later on the main thread. Visibility is cleared before the manager is
  /// notified, so a BrowserPanelClosed event handled by OnBrowserPanelClosedByManager finds the
  /// panel hidden and returns.
  /// </summary>
  private void CloseBrowserPanel()
  {
    if (!IsBrowserPanelVisible) return;

    try
    {
      if (_browserWebView != null)
      {
        _browserWebView.Source = new UrlWebViewSource { Url = "about:blank" };
      }

      IsBrowserPanelVisible = false;
      PluginManager.Instance.HandleBrowserPanelClosed();

      Task.Run(async () =>
      {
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
    }
  }

  /// <summary>
  /// True only while SetVisualState runs, so size changes caused by the layout update do not queue
  /// another update.
  /// </summary>
  private bool _isResizing = false;

  private void OnPageSizeChanged(object? sender, EventArgs e)
  {
    if (_isResizing) return;

    MainThread.BeginInvokeOnMainThread(SetVisualState);
  }

  private void SetVisualState()
  {
    _isResizing = true;

    try
    {
      // Example: a width of 900 gives a 360-wide preview column, 600 gives 180, and 500 hides the
      // preview.
      if (Width >= 800)
      {
        ShowPreviewPanel(360);
      }
      else if (Width >= 550)
      {
        ShowPreviewPanel(180);
      }
      else
      {
        HidePreviewPanel();
      }
    }
    finally
    {
      _isResizing = false;
    }
  }

  private void ShowPreviewPanel(double width)
  {
    MainContentContainer.ColumnDefinitions.Clear();
    MainContentContainer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
    MainContentContainer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width) });

    PreviewPanel.IsVisible = true;
    Grid.SetColumn(PreviewPanel, 1);

    // In the 180-wide layout the display gets 180 - 32 = 148 as its available width; the wide
    // layout passes NaN instead.
    if (width == 180d)
    {
      ObnoZaDisplay.AvailableWidth = width - 32;
    }
    else
    {
      ObnoZaDisplay.AvailableWidth = double.NaN;
    }
  }

  /// <summary>
  /// Leaves a single star column, so the main content takes the full width.
  /// </summary>
  private void HidePreviewPanel()
  {
    MainContentContainer.ColumnDefinitions.Clear();
    MainContentContainer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

    PreviewPanel.IsVisible = false;
  }
}
