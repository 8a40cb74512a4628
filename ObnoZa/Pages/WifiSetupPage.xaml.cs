using ObnoZa.Lib;
using ObnoZa.Model.DataModel;
using ObnoZa.Model.Enum;
using ObnoZa.Resources.Strings;
using ObnoZa.Services;
using ObnoZa.Utils;
using CommunityToolkit.Maui.Converters;
using System.ComponentModel;
using System.Linq;

namespace ObnoZa.Pages;

public partial class WifiSetupPage : ContentPage, INotifyPropertyChanged, IQueryAttributable
{
    private string _deviceSsid = string.Empty;
    private string _devicePassword = string.Empty;
    private string _deviceSecurity = "WPA";
    private string _authToken = string.Empty;
    private string _routerSsid = string.Empty;
    private string _routerPassword = string.Empty;
    private string _routerAuthMode = string.Empty;
    private string _homeSsid = string.Empty;
    private string _statusMessage = string.Empty;
    private string _errorMessage = string.Empty;
    private bool _isLoading;
    private bool _hasAutoScanned;
    private List<string> _availableNetworks = new();
    private List<WifiNetwork> _scannedNetworks = new();
    private int _scrollScheduled;  // atomic guard: 0 = not scheduled, 1 = scheduled
    private bool _isPasswordVisible;
    private string _prefilledDeviceId = string.Empty;
    private string _prefilledDeviceName = string.Empty;
    private string _prefilledFirmware = string.Empty;

    public WifiSetupPage()
    {
        InitializeComponent();
        // The page binds to its own properties.
        BindingContext = this;
    }

    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        // Each key is applied only when present and a string, so a missing key leaves the field's
        // previous value.
        if (query.TryGetValue("deviceSsid", out var deviceSsid) && deviceSsid is string ssidValue)
            DeviceSsid = ssidValue;
        if (query.TryGetValue("devicePassword", out var devicePassword) && devicePassword is string passValue)
            _devicePassword = passValue;
        // An empty or missing security value keeps the default "WPA".
        if (query.TryGetValue("deviceSecurity", out var deviceSecurity) && deviceSecurity is string secValue && !string.IsNullOrEmpty(secValue))
            _deviceSecurity = secValue;
        if (query.TryGetValue("authToken", out var authToken) && authToken is string tokenValue)
            _authToken = tokenValue;
        if (query.TryGetValue("deviceId", out var deviceId) && deviceId is string deviceIdValue)
            _prefilledDeviceId = deviceIdValue;
        if (query.TryGetValue("deviceName", out var deviceName) && deviceName is string deviceNameValue)
            _prefilledDeviceName = deviceNameValue;
        if (query.TryGetValue("firmware", out var firmware) && firmware is string firmwareValue)
            _prefilledFirmware = firmwareValue;
        if (query.TryGetValue("homeSsid", out var homeSsid) && homeSsid is string homeSsidValue)
            _homeSsid = homeSsidValue;

        // Store for later use when user goes to router configuration
        if (!string.IsNullOrEmpty(_homeSsid))
        {
            // Set through the property so the auth mode is reset and the button state refreshed;
            // the SSID has no scan entry to match yet.
            RouterSsid = _homeSsid;
        }
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();

        // Suppress global AppShell offline banner — this page provides its own status messages
        if (Shell.Current is AppShell shell)
        {
            // Restored in OnDisappearing so the banner only stays hidden while this page is shown.
            shell.SuppressOfflineBanner = true;
        }

        // Auto-scan networks when the page appears (user is already connected to device AP)
        if (!_hasAutoScanned)
        {
            // Flagged before the scan starts, so later appearances, such as returning from a
            // pushed page, do not rescan. The task is not awaited; ShowNetworksAsync catches its
            // own exceptions.
            _hasAutoScanned = true;
            _ = ShowNetworksAsync(preferHomeNetwork: true);
        }
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();

        if (Shell.Current is AppShell shell)
        {
            shell.SuppressOfflineBanner = false;
        }
    }

    public string DeviceSsid
    {
        get => _deviceSsid;
        set { _deviceSsid = value; OnPropertyChanged(nameof(DeviceSsid)); }
    }

    public string RouterSsid
    {
        get => _routerSsid;
        set
        {
            _routerSsid = value;

            // Check if this SSID has changed from what was scanned
            var matchingNetwork = _scannedNetworks.FirstOrDefault(n => n.Ssid == value);
            // Hand-typed SSIDs have no scan entry, so the auth mode is cleared and IsOpenNetwork
            // turns false, which keeps the password field visible. A match leaves the mode as it
            // was; ApplySelectedNetwork sets it right after.
            if (matchingNetwork == null)
            {
                // SSID changed and doesn't match any scanned network - reset auth mode
                _routerAuthMode = string.Empty;
            }

            OnPropertyChanged(nameof(RouterSsid));
            OnPropertyChanged(nameof(CanConfigure));
            OnPropertyChanged(nameof(IsOpenNetwork));
            OnPropertyChanged(nameof(IsPasswordRequired));
        }
    }

    public string RouterPassword
    {
        get => _routerPassword;
        set { _routerPassword = value; OnPropertyChanged(nameof(RouterPassword)); OnPropertyChanged(nameof(CanConfigure)); }
    }

    public string StatusMessage
    {
        get => _statusMessage;
        set
        {
            _statusMessage = value;
            OnPropertyChanged(nameof(StatusMessage));
            OnPropertyChanged(nameof(HasStatusMessage));

            // Coalesce: only schedule one scroll even during rapid (async-burst) updates.
            // Without this guard, every intermediate status string triggers a full layout
            // recalculation which can throw on iOS when the window is still settling.
            if (System.Threading.Interlocked.Exchange(ref _scrollScheduled, 1) != 0)
                return; // already queued

            // Queued rather than run inline, so the setter returns at once even when called off
            // the UI thread.
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    // Wait briefly for layout to settle after the new content is measured.
                    await Task.Delay(50);
                    // The flag is cleared before scrolling, not after, so a status change that
                    // lands while the scroll is awaited queues a fresh scroll instead of being
                    // dropped; the 50 ms wait still folds a burst of updates into one scroll.
                    System.Threading.Interlocked.Exchange(ref _scrollScheduled, 0);
                    if (MainScrollView != null)
                        await MainScrollView.ScrollToAsync(0, MainScrollView.ContentSize.Height, false);
                }
                catch (Exception ex)
                {
                    // iOS can throw if the window is mid-transition; scroll is best-effort.
                    System.Diagnostics.Debug.WriteLine($"WifiSetupPage: scroll failed: {ex.Message}");
                }
            });
        }
    }

    public string ErrorMessage
    {
        get => _errorMessage;
        set { _errorMessage = value; OnPropertyChanged(nameof(ErrorMessage)); OnPropertyChanged(nameof(HasErrorMessage)); }
    }

    public bool IsLoading
    {
        get => _isLoading;
        set { _isLoading = value; OnPropertyChanged(nameof(IsLoading)); OnPropertyChanged(nameof(IsNotLoading)); OnPropertyChanged(nameof(CanConfigure)); }
    }

    public bool IsNotLoading => !_isLoading;
    public bool HasStatusMessage => !string.IsNullOrEmpty(StatusMessage);
    public bool HasErrorMessage => !string.IsNullOrEmpty(ErrorMessage);
    /// <summary>
    /// Only the SSID is needed to enable the button; an empty password is sent as is, which an open
    /// network needs.
    /// </summary>
    public bool CanConfigure => !string.IsNullOrEmpty(RouterSsid) && !IsLoading;
    /// <summary>
    /// An empty auth mode, from manual entry or an unmatched pick, counts as not open, so the
    /// password stays required.
    /// </summary>
    public bool IsOpenNetwork => _routerAuthMode.Equals("OPEN", StringComparison.OrdinalIgnoreCase);
    public bool IsPasswordRequired => !IsOpenNetwork;

    public bool IsPasswordVisible
    {
        get => _isPasswordVisible;
        set
        {
            _isPasswordVisible = value;
            OnPropertyChanged(nameof(IsPasswordVisible));
            OnPropertyChanged(nameof(IsPasswordHidden));
            OnPropertyChanged(nameof(PasswordVisibilityIcon));
        }
    }

    public bool IsPasswordHidden => !IsPasswordVisible;
    public string PasswordVisibilityIcon => IsPasswordVisible ? "eye_off.png" : "eye.png";

    public List<string> AvailableNetworks
    {
        get => _availableNetworks;
        set { _availableNetworks = value; OnPropertyChanged(nameof(AvailableNetworks)); }
    }

    private void OnTogglePasswordVisibility(object? sender, EventArgs e)
    {
        IsPasswordVisible = !IsPasswordVisible;
    }

    private async void OnShowNetworksClicked(object? sender, EventArgs e)
    {
        await ShowNetworksAsync();
    }

    /// <summary>
    /// Scans for available networks and shows a selection dialog.
    /// When preferHomeNetwork is true (auto-scan on page appear), prefers the home network from cloud credentials.
    /// </summary>
    private async Task ShowNetworksAsync(bool preferHomeNetwork = false)
    {
        try
        {
            await ScanNetworksAsync();

            if (AvailableNetworks.Count == 0)
            {
                ErrorMessage = AppResources.QrSetup_NoNetworksFound;
                // Still try to prefill saved password for manual entry
                if (preferHomeNetwork)
                    await TryPrefillSavedPasswordAsync(RouterSsid);
                return;
            }

            // If preferHomeNetwork and we have a home SSID from BLE credentials, try to find it
            if (preferHomeNetwork && !string.IsNullOrEmpty(_homeSsid))
            {
                // Match on the raw SSID, then apply by DisplayName, since ApplySelectedNetwork
                // looks networks up by display name.
                var homeNetwork = _scannedNetworks.FirstOrDefault(n => n.Ssid == _homeSsid);
                if (homeNetwork != null)
                {
                    ApplySelectedNetwork(homeNetwork.DisplayName);
                    await TryPrefillSavedPasswordAsync(RouterSsid);
                    return;
                }
                // Home network not in range: its saved password is still tried, then the picker is
                // shown so the user can choose another.
                await TryPrefillSavedPasswordAsync(RouterSsid);
            }

            // Show selection dialog
            string? selectedNetwork;
            // Repeats until a real network or cancel; a rescan that finds nothing ends with an
            // error instead of an empty sheet.
            do
            {
                selectedNetwork = await DisplayActionSheetAsync(
                    AppResources.QrSetup_SelectWifiNetwork,
                    AppResources.Button_Cancel,
                    AppResources.WiFiSettings_Rescan,
                    AvailableNetworks.ToArray());

                // A dismissed sheet returns null or empty and is treated as cancel.
                if (string.IsNullOrEmpty(selectedNetwork) || selectedNetwork == AppResources.Button_Cancel)
                    return;

                if (selectedNetwork == AppResources.WiFiSettings_Rescan)
                {
                    await ScanNetworksAsync();
                    if (AvailableNetworks.Count == 0)
                    {
                        ErrorMessage = AppResources.QrSetup_NoNetworksFound;
                        return;
                    }
                }
            }
            while (selectedNetwork == AppResources.WiFiSettings_Rescan);

            ApplySelectedNetwork(selectedNetwork);
            await TryPrefillSavedPasswordAsync(RouterSsid);
        }
        catch (Exception ex)
        {
            ErrorMessage = string.Format(AppResources.QrSetup_ErrorScanningNetworks, ex.Message);
        }
    }

    /// <summary>
    /// Applies a selected network from the dialog, updating SSID and auth mode.
    /// Strips signal strength suffix if present (e.g., "SSID (-45 dBm)" → "SSID").
    /// </summary>
    private void ApplySelectedNetwork(string selectedNetwork)
    {
        // Always clear password when selecting a different network to prevent
        // using a stale password from a previously selected network.
        RouterPassword = string.Empty;

        // Looked up by display name because that is the text the action sheet returns.
        var matchingNetwork = _scannedNetworks.FirstOrDefault(n => n.DisplayName == selectedNetwork);
        if (matchingNetwork != null)
        {
            RouterSsid = matchingNetwork.Ssid;
            _routerAuthMode = matchingNetwork.AuthMode;
            // RouterSsid's setter raised these while _routerAuthMode still held the old value, so
            // they are raised again now that the mode is set.
            OnPropertyChanged(nameof(IsOpenNetwork));
            OnPropertyChanged(nameof(IsPasswordRequired));
            StatusMessage = IsOpenNetwork
                ? string.Format(AppResources.QrSetup_SelectedOpenNetwork, matchingNetwork.Ssid)
                : string.Format(AppResources.QrSetup_SelectedNetwork, matchingNetwork.Ssid, matchingNetwork.AuthMode);
        }
        else
        {
            // Strip signal strength suffix if present
            var ssid = selectedNetwork;
            // Fallback for a name not in the scan list. LastIndexOf keeps earlier brackets that
            // belong to the SSID: "Cafe (2F) (-45 dBm)" becomes "Cafe (2F)". Index 0 is rejected
            // so a name starting with " (" is kept whole.
            var suffixStart = selectedNetwork.LastIndexOf(" (", StringComparison.Ordinal);
            if (suffixStart > 0)
            {
                ssid = selectedNetwork.Substring(0, suffixStart);
            }

            RouterSsid = ssid;
            _routerAuthMode = string.Empty;
            OnPropertyChanged(nameof(IsOpenNetwork));
            OnPropertyChanged(nameof(IsPasswordRequired));
            StatusMessage = string.Format(AppResources.QrSetup_SelectedNetworkSimple, ssid);
        }
        ErrorMessage = string.Empty;
    }

    /// <summary>
    /// Prefills the router password from saved credentials if the password is currently empty.
    /// </summary>
    private async Task TryPrefillSavedPasswordAsync(string ssid)
    {
        // Never overwrites what the user typed, and skips open networks, which need no password.
        if (string.IsNullOrEmpty(ssid) || !string.IsNullOrEmpty(RouterPassword) || IsOpenNetwork)
            return;

        var savedPassword = await WifiCredentialStore.GetPasswordAsync(ssid);
        if (!string.IsNullOrEmpty(savedPassword))
        {
            RouterPassword = savedPassword;
            StatusMessage = string.Format(AppResources.WifiSetup_UsingSavedPassword, ssid);
        }
    }

    /// <summary>
    /// Creates a device client using the stored auth token if available,
    /// or by fetching one from the device.
    /// </summary>
    private async Task<ObnoZaHttpClient> CreateDeviceClientAsync()
    {
        // Every path returns a new client that the caller must dispose.
        if (!string.IsNullOrEmpty(_authToken))
            return new ObnoZaHttpClient(ApiConfig.DeviceAp.Host, ApiConfig.DeviceAp.Port, _authToken);

        // No token provided — fetch one from the device
        var tempClient = new ObnoZaHttpClient(ApiConfig.DeviceAp.Host, ApiConfig.DeviceAp.Port);
        var token = await tempClient.FetchAuthTokenAsync();
        if (!string.IsNullOrEmpty(token))
        {
            // The token-less probe client is dropped once a token is found; the token is kept so
            // later calls skip the fetch.
            tempClient.Dispose();
            _authToken = token;
            return new ObnoZaHttpClient(ApiConfig.DeviceAp.Host, ApiConfig.DeviceAp.Port, token);
        }

        // Device has no token set — use the client without one
        return tempClient;
    }

    /// <summary>
    /// Scans for available WiFi networks via the device's built-in web server (192.168.4.1).
    /// </summary>
    private async Task ScanNetworksAsync()
    {
        // Shares the busy flag with OnConfigureAsync; a scan requested while busy returns at once
        // and the caller sees the previous list.
        if (IsLoading) return;

        ObnoZaHttpClient? httpClient = null;

        try
        {
            IsLoading = true;
            ErrorMessage = string.Empty;
            StatusMessage = AppResources.QrSetup_StatusScanningNetworks;

            httpClient = await CreateDeviceClientAsync();

            var isReachable = await httpClient.TestConnectionAsync();
            if (!isReachable)
            {
                ErrorMessage = AppResources.QrSetup_CannotConnectDevice;
                StatusMessage = string.Empty;
                return;
            }

            var scanResult = await httpClient.ScanWifiNetworksAsync();

            if (!scanResult.Success)
            {
                // A busy device gets its own message; otherwise the device's own error text is
                // preferred over the generic one.
                ErrorMessage = scanResult.IsBusy
                    ? AppResources.QrSetup_DeviceBusyScanning
                    : scanResult.ErrorMessage ?? AppResources.QrSetup_FailedScanNetworks;
                StatusMessage = string.Empty;
                return;
            }

            // Strongest signal first (-45 before -70). The display list is built from the same
            // order, so each sheet entry maps back to its network by DisplayName.
            _scannedNetworks = scanResult.Networks.OrderByDescending(n => n.Rssi).ToList();
            AvailableNetworks = _scannedNetworks.Select(n => n.DisplayName).ToList();

            StatusMessage = AvailableNetworks.Count > 0
                ? string.Format(AppResources.QrSetup_FoundNetworks, AvailableNetworks.Count)
                : AppResources.QrSetup_NoNetworksFound;
        }
        catch (Exception ex)
        {
            ErrorMessage = string.Format(AppResources.QrSetup_ErrorScanningWifi, ex.Message);
        }
        finally
        {
            // Runs on every path, including the early returns for an unreachable device or a
            // failed scan.
            httpClient?.Dispose();
            IsLoading = false;
        }
    }

    private async void OnConfigureDeviceClicked(object? sender, EventArgs e)
    {
        await OnConfigureAsync();
    }

    private async Task OnConfigureAsync()
    {
        if (IsLoading) return;

        // Set before the first await so a double tap cannot start two runs; it also disables the
        // entries and buttons through IsNotLoading and CanConfigure.
        IsLoading = true;
        ObnoZaHttpClient? httpClient = null;
        IWiFiConnectionService? wifiService = null;

        try
        {
            ErrorMessage = string.Empty;
            StatusMessage = AppResources.QrSetup_StatusStartingConfig;

            // Give the device a moment to be fully ready after BLE configuration
            StatusMessage = AppResources.QrSetup_StatusEnsureConnected;
            await Task.Delay(2000);

            // Create device client with auth token (fetches from device if needed)
            httpClient = await CreateDeviceClientAsync();

            // Test connection to device with retries
            StatusMessage = AppResources.QrSetup_StatusTestingConnection;
            var deviceIp = ApiConfig.DeviceAp.Host;
            bool isReachable = false;

            // Up to 5 tries, 1.5 s apart with no pause after the last: about 6 s of waiting plus
            // request time before giving up.
            for (int attempt = 1; attempt <= 5; attempt++)
            {
                StatusMessage = string.Format(AppResources.QrSetup_ConnectingToHost, deviceIp, attempt, 5);
                isReachable = await httpClient.TestConnectionAsync();

                if (isReachable)
                    break;

                if (attempt < 5)
                {
                    await Task.Delay(1500);
                }
            }

            if (!isReachable)
            {
                ErrorMessage = string.Format(AppResources.QrSetup_CannotReachDevice, deviceIp);
                StatusMessage = string.Empty;
                return;
            }

            StatusMessage = AppResources.QrSetup_StatusConnectedToDevice;

            // Direct HTTP to device (fastest)
            StatusMessage = AppResources.QrSetup_StatusSendingCredentials;
            // The password is sent even when empty, which an open network relies on.
            var success = await httpClient.SetWifiStationCredentialsAsync(RouterSsid, RouterPassword);

            if (!success)
            {
                ErrorMessage = AppResources.QrSetup_FailedSendCredentials;
                StatusMessage = string.Empty;
                return;
            }

            StatusMessage = AppResources.QrSetup_StatusCredentialsSaved;

            // Save credentials locally so phone can access LAN after network switch
            await WifiCredentialStore.SavePasswordAsync(RouterSsid, RouterPassword);

            // Get device identifier and hardware version
            StatusMessage = AppResources.QrSetup_StatusGettingDeviceInfo;
            // Name order: the prefilled name, then the device's reply, then the AP SSID, then the
            // literal fallback.
            var deviceName = string.IsNullOrEmpty(_prefilledDeviceName) ? (DeviceSsid ?? "obnoza") : _prefilledDeviceName;

            // Get device name from device
            if (string.IsNullOrEmpty(_prefilledDeviceName))
            {
                var deviceNameResponse = await httpClient.SendAtCommandAsync("AT+GDN");
                if (deviceNameResponse.IsSuccess && !string.IsNullOrEmpty(deviceNameResponse.Data))
                {
                    var nameData = deviceNameResponse.Data.Trim();
                    if (nameData.StartsWith("+DN:"))
                    {
                        // The 4-character reply tag is cut off: "+DN: Desk" gives "Desk". A reply
                        // without the tag keeps the earlier name.
                        deviceName = nameData.Substring(4).Trim();
                    }
                }
            }

            // Get device ID and manufacturer (use pre-filled from QR if available)
            var manufacturer = "Example Devices Ltd";
            var deviceId = _prefilledDeviceId;

            if (string.IsNullOrEmpty(deviceId))
            {
                var deviceIdResponse = await httpClient.SendAtCommandAsync("AT+GID");
                if (deviceIdResponse.IsSuccess && !string.IsNullOrEmpty(deviceIdResponse.Data))
                {
                    var idData = deviceIdResponse.Data.Trim();
                    if (idData.StartsWith("+ID:"))
                    {
                        deviceId = idData.Substring(4).Trim();
                    }
                }
            }

            // Fallback: use device name as ID (matches MQTT topic which uses DN)
            if (string.IsNullOrEmpty(deviceId))
            {
                deviceId = deviceName;
            }

            // Get firmware version (if not already pre-filled from QR)
            var firmwareVersion = !string.IsNullOrEmpty(_prefilledFirmware)
                ? _prefilledFirmware
                : "unknown";

            if (string.IsNullOrEmpty(_prefilledFirmware))
            {
                var firmwareResponse = await httpClient.SendAtCommandAsync("AT+GFV");
                if (firmwareResponse.IsSuccess && !string.IsNullOrEmpty(firmwareResponse.Data))
                {
                    var fwData = firmwareResponse.Data.Trim();
                    if (fwData.StartsWith("+FV:"))
                    {
                        firmwareVersion = fwData.Substring(4).Trim();
                    }
                }
            }

            // Get hardware version
            var hwResponse = await httpClient.GetHardwareVersionAsync();
            var hardwareVersion = "unknown";
            if (hwResponse.IsSuccess && !string.IsNullOrEmpty(hwResponse.Data))
            {
                var hwData = hwResponse.Data.Trim();
                if (hwData.StartsWith("+HV:"))
                {
                    hardwareVersion = hwData.Substring(4).Trim();
                }
            }

            // Save device to local device list
            StatusMessage = AppResources.QrSetup_StatusSavingDeviceInfo;
            try
            {
                var settings = UserSettings.Instance;
                // Looked up by the final ID, so running setup again for the same device updates
                // its entry instead of adding a duplicate.
                var existingDevice = settings.GetDeviceModel(deviceId);

                if (existingDevice != null)
                {
                    // Update existing device
                    existingDevice.Name = deviceName;
                    existingDevice.DeviceId = deviceId;
                    existingDevice.Manufacturer = manufacturer;
                    existingDevice.FirmwareVersion = firmwareVersion;
                    existingDevice.HardwareVersion = hardwareVersion;
                    existingDevice.ConnectionType = ConnectionTypeEnum.Cloud; // Cloud connection after credentials configured
                }
                else
                {
                    // Add new device
                    var newDevice = new DeviceModel(
                        deviceId,
                        DeviceEnum.ObnoZaDevice,
                        deviceName,
                        null, // IP address not needed for cloud connection
                        ConnectionTypeEnum.Cloud, // WiFi Home mode - cloud connection
                        "obnoza_device.png"
                    )
                    {
                        DeviceId = deviceId,
                        Manufacturer = manufacturer,
                        FirmwareVersion = firmwareVersion,
                        HardwareVersion = hardwareVersion,
                    };

                    settings.DeviceList.Add(newDevice);
                }

                settings.SaveDeviceList();

                // Restart MQTT subscription to pick up the newly registered device
                if (Shell.Current is AppShell shell)
                    shell.EnsureCloudSyncSubscriptionAsync(deviceId);
                else
                    DeviceStatusService.Instance.SubscribeToDeviceAsync(deviceId);
                // Immediate ping re-check so the status card reflects online state right away
                DeviceStatusService.Instance.CheckNow();

                // Remove default device from local DeviceList
                var defaultDevice = settings.DeviceList.FirstOrDefault(d => d.Type == DeviceEnum.Default);
                // The default entry is removed only after the real device is in the list, and the
                // list is saved a second time.
                if (defaultDevice != null)
                {
                    settings.DeviceList.Remove(defaultDevice);
                    settings.SaveDeviceList();
                }
            }
            catch (Exception)
            {
                // Non-critical error - device saved with default name
            }

            // Switch device to Home/Station mode (mode value 1)
            StatusMessage = AppResources.QrSetup_StatusSwitchingMode;

            try
            {
                // Switching mode can drop the connection mid-request; an exception is reported as
                // a restart and setup carries on.
                var modeSuccess = await httpClient.SetWifiModeAsync(1); // 1 = Station (Home) mode
                StatusMessage = modeSuccess ? AppResources.QrSetup_StatusModeChanged : AppResources.QrSetup_StatusModeCommandSent;
            }
            catch (Exception)
            {
                StatusMessage = AppResources.QrSetup_StatusDeviceRestarting;
            }

            StatusMessage = AppResources.QrSetup_StatusReconnecting;

            // Auto-reconnect to configured WiFi network in station mode
            if (wifiService != null)
            {
                try
                {
                    // Disconnect from device AP first
                    wifiService.Disconnect();
                    await Task.Delay(500);

                    var reconnectResult = await wifiService.ConnectToWiFiAsync(RouterSsid, RouterPassword, "WPA");

                    StatusMessage = reconnectResult.Success
                        ? string.Format(AppResources.QrSetup_ConnectedToRouter, RouterSsid)
                        : string.Format(AppResources.QrSetup_ReconnectionIssue, reconnectResult.Message);
                }
                catch (Exception)
                {
                    // WiFi reconnection failed - user will need to connect manually
                }
            }
            else
            {
                // No WiFi service - skip auto-reconnect
                await Task.Delay(5000);
            }

            // Test internet connectivity by attempting to reach the cloud server.
            // Poll every second for up to 30 seconds — the device's DNS resolution and
            // connection setup sometimes need 10-25 s before cloud connectivity is established.
            StatusMessage = AppResources.QrSetup_StatusVerifyingInternet;

            bool hasInternet = false;
            int maxWaitSeconds = 30;

            // One try per second after a 1 s wait, each capped at 3 s, so this can take about 30
            // to 120 s. A non-success status just loops; only thrown failures update the text,
            // after attempts 5, 10, 15 and so on.
            for (int attempt = 0; attempt < maxWaitSeconds; attempt++)
            {
                await Task.Delay(1000);

                try
                {
                    using var testClient = new System.Net.Http.HttpClient();
                    testClient.Timeout = TimeSpan.FromSeconds(3);
                    var testResponse = await testClient.GetAsync($"{ApiConfig.CloudApiBaseUrl}/health");
                    if (testResponse.IsSuccessStatusCode)
                    {
                        hasInternet = true;
                        break;
                    }
                }
                catch
                {
                    // Keep polling every second
                    if ((attempt + 1) % 5 == 0)
                    {
                        StatusMessage = string.Format(AppResources.QrSetup_VerifyingInternet, attempt + 1);
                    }
                }
            }

            // Lack of internet does not fail setup: the device is already saved, so it is selected
            // and the page moves on.
            if (!hasInternet)
            {
                // Device switches WiFi after config and only becomes visible again
                // after successful cloud registration
                StatusMessage = string.Format(AppResources.QrSetup_SetupCompleteNoInternet, RouterSsid, deviceId);

                // Select this device and navigate back to Design page
                var device = UserSettings.Instance.GetDeviceModel(deviceId);
                if (device != null && Shell.Current is AppShell shell)
                {
                    shell.SelectedDevice = device;
                }

                // Give user 800ms to read the success message
                await Task.Delay(800);

                if (Shell.Current is AppShell shell2)
                    await shell2.NavigateAfterDeviceAddedAsync(true);
                else
                    await Shell.Current.GoToAsync("//Designs");
                return;
            }

            StatusMessage = AppResources.QrSetup_StatusInternetConnected;

            // Register device with cloud server
            StatusMessage = AppResources.QrSetup_StatusRegisteringCloud;

            try
            {
                using var cloudClient = new ObnoZaCloudClient(ApiConfig.CloudApiBaseUrl, deviceId);

                var registerSuccess = await cloudClient.RegisterDeviceAsync(deviceName, firmwareVersion);

                StatusMessage = registerSuccess ? AppResources.QrSetup_StatusRegisteredCloud : AppResources.QrSetup_StatusRegistrationDone;
            }
            catch (Exception)
            {
                // Cloud registration failed, but device is configured
            }

            // Test cloud connection with new device ID
            bool cloudTestPassed = false;
            string cloudTestDetails;

            // The cloud test and pairing are both skipped when the ID is the literal "unknown".
            if (deviceId != "unknown")
            {
                StatusMessage = AppResources.QrSetup_StatusTestingCloud;

                try
                {
                    using var cloudClient = new ObnoZaCloudClient(ApiConfig.CloudApiBaseUrl, deviceId);

                    // Wait for device to come online by polling device status
                    StatusMessage = AppResources.QrSetup_StatusWaitingOnline;
                    // Waits up to 30 s, polling every 3 s; an offline result still goes on to the
                    // test command, which may take up to 60 s more.
                    var deviceOnline = await cloudClient.WaitForDeviceOnlineAsync(
                        TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(3));

                    StatusMessage = deviceOnline ? AppResources.QrSetup_StatusDeviceOnline : AppResources.QrSetup_StatusOnlineTimeout;

                    // Test cloud connection by sending a test command
                    StatusMessage = AppResources.QrSetup_StatusSendingTestCommand;

                    var cloudTest = await cloudClient.TestCloudConnectionAsync(TimeSpan.FromSeconds(60), sendDeviceIdCommand: false);

                    cloudTestPassed = cloudTest.Success;
                    cloudTestDetails = cloudTest.Details ?? cloudTest.Message ?? string.Empty;

                    StatusMessage = cloudTest.Success ? AppResources.QrSetup_StatusCloudVerified : AppResources.QrSetup_CloudTestInconclusive;
                }
                catch (Exception ex)
                {
                    cloudTestDetails = $"Exception: {ex.Message}";
                    StatusMessage = AppResources.QrSetup_StatusCloudTestError;
                }
            }
            else
            {
                cloudTestDetails = "Cloud test skipped - device ID not available";
            }

            // Pair with ObnoZa Controller (best-effort, local HTTP)
            if (deviceId != "unknown")
            {
                await TryPairControllerAsync(deviceId, deviceName, firmwareVersion);
            }

            // Final status with comprehensive information
            string cloudStatus;
            // A passed test wins; otherwise the summary is picked by matching phrases in the
            // test's Details or Message text, so these phrases must match what that text contains.
            if (cloudTestPassed)
                cloudStatus = AppResources.QrSetup_CloudVerifiedSuccess;
            else if (cloudTestDetails.Contains("Device not online"))
                cloudStatus = AppResources.QrSetup_CloudDeviceNotOnline;
            else if (cloudTestDetails.Contains("not executed") || cloudTestDetails.Contains("timed out"))
                cloudStatus = AppResources.QrSetup_CloudCommandNotExecuted;
            else if (deviceId == "unknown")
                cloudStatus = AppResources.QrSetup_CloudTestSkipped;
            else
                cloudStatus = AppResources.QrSetup_CloudCheckDashboard;

            StatusMessage = string.Format(AppResources.QrSetup_StatusConfigComplete, RouterSsid, deviceId, hardwareVersion, firmwareVersion, cloudStatus);

            // Select this device and schedule navigation after showing status
            var deviceForSelection = UserSettings.Instance.GetDeviceModel(deviceId);
            if (deviceForSelection != null && Shell.Current is AppShell appShell)
            {
                appShell.SelectedDevice = deviceForSelection;
            }

            // Give user 800ms to read the success message
            await Task.Delay(800);

            // Navigate to Design page within app
            if (Shell.Current is AppShell shell3)
            {
                await shell3.NavigateAfterDeviceAddedAsync(true);
            }
            else
            {
                await Shell.Current.GoToAsync("//Designs");
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = string.Format(AppResources.QrSetup_ConfigFailed, ex.Message);
            StatusMessage = string.Empty;

            // Show detailed error alert for troubleshooting
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                await DisplayAlertAsync(
                    AppResources.Common_Error,
                    string.Format(AppResources.QrSetup_ErrorConfig, ex.Message),
                    AppResources.Button_OK
                );
            });
        }
        finally
        {
            httpClient?.Dispose();
            wifiService?.Disconnect();
            IsLoading = false;
        }
    }

    /// <summary>
    /// Best-effort local controller enrollment for the configured device.
    /// Silent on failure.
    /// </summary>
    private static async Task TryPairControllerAsync(string deviceId, string deviceName, string firmwareVersion)
    {
        // The same guard as at the call site, so a direct caller with an empty or "unknown" ID
        // does nothing.
        if (string.IsNullOrEmpty(deviceId) || deviceId == "unknown")
            return;

        try
        {
            // A failure in any of the three steps skips the rest and is swallowed.
            await ControllerEnrollment.TryEnrollAsync(deviceId, deviceName, firmwareVersion);
            await DeviceStatusService.Instance.RestartBridgeAsync();
            await DeviceStatusService.Instance.SubscribeToDeviceAsync(deviceId);
        }
        catch (Exception)
        {
            // non-fatal
        }
    }

    /// <summary>
    /// Because the class lists INotifyPropertyChanged again, the interface maps to this new event
    /// rather than the base one, so bindings that subscribe through the interface get these
    /// notifications.
    /// </summary>
    public new event PropertyChangedEventHandler? PropertyChanged;
    protected new void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    private async void BackImageButtonOnPressed(object? sender, EventArgs e)
    {
        (sender as ImageButton)?.SendReleased();
        await Shell.Current.GoToAsync("..");
    }
}
