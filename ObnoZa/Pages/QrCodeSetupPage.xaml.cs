/*
 * Handles the first stage of device onboarding. It takes a device access point's SSID and
 * password, either from route query parameters or from a parsed QR payload, contacts the device
 * over HTTP, and hands everything to the WifiSetup route. ApplyQueryAttributes and
 * ProcessDeviceQrCode both lead into ApplyDeviceSetupInfo, which stores the values and starts
 * ConnectToDeviceAsync once per session, guarded by _connectStarted. The connect routine fetches
 * an auth token, tests reachability up to five times, and on success navigates onward after
 * setting _returningFromWifiSetup, so the next OnAppearing clears the page. The page is its own
 * binding context, and its setters raise change notifications for the derived flags the XAML binds
 * to.
 */
using System.ComponentModel;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using ObnoZa.Lib;
using ObnoZa.Resources.Strings;

namespace ObnoZa.Pages;

public partial class QrCodeSetupPage : ContentPage, INotifyPropertyChanged, IQueryAttributable
{
    private bool _hasDeviceInfo;
    private bool _isLoading;
    private bool _showRetryButton;
    /// <summary>
    /// Set before the connect call is launched from ApplyDeviceSetupInfo or OnAppearing, so these
    /// two entry points start at most one automatic connect; only ResetState clears it.
    /// </summary>
    private bool _connectStarted;
    /// <summary>
    /// Set just before navigating to WifiSetup; the next OnAppearing consumes it and resets the
    /// page instead of reconnecting with the old values.
    /// </summary>
    private bool _returningFromWifiSetup;
    /// <summary>
    /// Holds 0 or 1 and is swapped with Interlocked in StatusMessage, so a burst of status updates
    /// queues a single scroll to the bottom.
    /// </summary>
    private int _scrollScheduled;
    private string _deviceSsid = string.Empty;
    /// <summary>
    /// Kept as a plain field with no bindable property, so it never reaches the UI; it is passed on
    /// only in the navigation data.
    /// </summary>
    private string _devicePassword = string.Empty;
    private string _deviceSecurity = string.Empty;
    private string _statusMessage = string.Empty;
    private string _errorMessage = string.Empty;
    /// <summary>
    /// Optional values from the id, n and fw query keys; they are forwarded unchanged to WifiSetup
    /// and emptied by ResetState.
    /// </summary>
    private string _prefilledDeviceId = string.Empty;
    private string _prefilledDeviceName = string.Empty;
    private string _prefilledFirmware = string.Empty;

    public QrCodeSetupPage()
    {
        InitializeComponent();
        // The page acts as its own view model, so XAML bindings resolve against the properties
        // below.
        BindingContext = this;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();

        if (Shell.Current is AppShell shell)
        {
            // Paired with OnDisappearing, which sets it back to false, so the offline banner is
            // suppressed only while this page is shown.
            shell.SuppressOfflineBanner = true;
        }

        if (_returningFromWifiSetup)
        {
            _returningFromWifiSetup = false;
            ResetState();
            return;
        }

        // IQueryAttributable runs during route navigation but BEFORE OnAppearing,
        // so HasDeviceInfo is already set here when arriving with query parameters.
        if (HasDeviceInfo && !_connectStarted)
        {
            // Acts only when device info is present but no connect has started yet;
            // ApplyDeviceSetupInfo has normally already set the flag and started the connect
            // itself.
            _connectStarted = true;
            _ = ConnectToDeviceAsync();
        }
    }

    /// <summary>
    /// Returns every field and bound property to its initial empty state; clearing _connectStarted
    /// lets a later scan or navigation start a fresh connect.
    /// </summary>
    private void ResetState()
    {
        _connectStarted = false;
        _prefilledDeviceId = string.Empty;
        _prefilledDeviceName = string.Empty;
        _prefilledFirmware = string.Empty;
        _devicePassword = string.Empty;
        DeviceSsid = string.Empty;
        DeviceSecurity = string.Empty;
        HasDeviceInfo = false;
        IsLoading = false;
        ShowRetryButton = false;
        StatusMessage = string.Empty;
        ErrorMessage = string.Empty;
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        if (Shell.Current is AppShell shell)
        {
            shell.SuppressOfflineBanner = false;
        }
    }

    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        // Without a non-empty ssid key the whole query is ignored and no prefilled values are
        // stored. Each accepted value is URL-unescaped, e.g. "My%20AP" becomes "My AP".
        if (!query.TryGetValue("ssid", out var ssidObj) || ssidObj is not string ssid || string.IsNullOrEmpty(ssid)) { return; }

        // A missing pwd key leaves the password empty; unlike the other keys, an empty pwd is
        // accepted.
        var password = string.Empty;
        if (query.TryGetValue("pwd", out var pwdObj) && pwdObj is string pwd)
        {
            password = Uri.UnescapeDataString(pwd);
        }

        if (query.TryGetValue("id", out var idObj) && idObj is string deviceId && !string.IsNullOrEmpty(deviceId))
        {
            _prefilledDeviceId = Uri.UnescapeDataString(deviceId);
        }

        if (query.TryGetValue("n", out var nameObj) && nameObj is string name && !string.IsNullOrEmpty(name))
        {
            _prefilledDeviceName = Uri.UnescapeDataString(name);
        }

        if (query.TryGetValue("fw", out var fwObj) && fwObj is string fw && !string.IsNullOrEmpty(fw))
        {
            _prefilledFirmware = Uri.UnescapeDataString(fw);
        }

        // Called last so the prefilled id, name and firmware are already stored when the connect
        // it triggers builds its navigation data.
        ApplyDeviceSetupInfo(Uri.UnescapeDataString(ssid), password);
    }

    /// <summary>
    /// Shared sink for the query and QR paths. An empty security value falls back to "WPA" and any
    /// earlier error is cleared. A second call updates the shown values but does not start another
    /// connect while _connectStarted is set.
    /// </summary>
    private void ApplyDeviceSetupInfo(string ssid, string password, string security = "WPA")
    {
        DeviceSsid = ssid;
        _devicePassword = password;
        DeviceSecurity = string.IsNullOrEmpty(security) ? "WPA" : security;
        HasDeviceInfo = true;
        StatusMessage = AppResources.QrSetup_StatusScannedSuccess;
        ErrorMessage = string.Empty;

        if (!_connectStarted)
        {
            _connectStarted = true;
            _ = ConnectToDeviceAsync();
        }
    }

    #region Properties

    public string DeviceSsid
    {
        get => _deviceSsid;
        set { _deviceSsid = value; OnPropertyChanged(); }
    }

    public string DeviceSecurity
    {
        get => _deviceSecurity;
        set { _deviceSecurity = value; OnPropertyChanged(); }
    }

    public string StatusMessage
    {
        get => _statusMessage;
        set
        {
            _statusMessage = value; OnPropertyChanged();
            // HasStatusMessage is derived from this value, so its notification is raised as well.
            OnPropertyChanged(nameof(HasStatusMessage));

            // Only schedule one scroll even if status changes rapidly - lets layout settle
            if (Interlocked.Exchange(ref _scrollScheduled, 1) != 0) { return; }

            // The 50 ms delay lets layout measure the new text before scrolling. The flag is
            // cleared only after the delay, so updates inside that window fold into this one
            // scroll.
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    await Task.Delay(50);
                    Interlocked.Exchange(ref _scrollScheduled, 0);
                    if (MainScrollView is not null)
                    {
                        // Scrolls to the bottom of the content without animation, so the latest
                        // status stays visible.
                        await MainScrollView.ScrollToAsync(0, MainScrollView.ContentSize.Height, false);
                    }
                }
                catch (Exception)
                {
                    // Ignored - cosmetic only
                }
            });
        }
    }

    public string ErrorMessage
    {
        get => _errorMessage;
        set { _errorMessage = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasErrorMessage)); }
    }

    public bool HasDeviceInfo
    {
        get => _hasDeviceInfo;
        // ShowStartButton depends on this value, hence the extra notification.
        set { _hasDeviceInfo = value; OnPropertyChanged(); OnPropertyChanged(nameof(ShowStartButton)); }
    }

    public bool IsLoading
    {
        get => _isLoading;
        // IsNotLoading and ShowStartButton both derive from this flag, so both are notified.
        set { _isLoading = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsNotLoading)); OnPropertyChanged(nameof(ShowStartButton)); }
    }

    public bool ShowRetryButton
    {
        get => _showRetryButton;
        set { _showRetryButton = value; OnPropertyChanged(); }
    }

    public bool IsNotLoading => !_isLoading;
    /// <summary>
    /// The start button appears only on an idle page that has no device info yet.
    /// </summary>
    public bool ShowStartButton => !HasDeviceInfo && !IsLoading;
    public bool HasStatusMessage => !string.IsNullOrEmpty(StatusMessage);
    public bool HasErrorMessage => !string.IsNullOrEmpty(ErrorMessage);
    #endregion

    #region Event Handlers

    /// <summary>
    /// ScanQrCodeAsync shows the not-supported alert, so this button ends in that message.
    /// </summary>
    private async void OnStartSetupClicked(object? sender, EventArgs e)
    {
        await ScanQrCodeAsync(ProcessDeviceQrCode, AppResources.QrSetup_ScanTitle, AppResources.QrSetup_ScanInstruction);
    }

    /// <summary>
    /// Without device info, retry goes to the scan path. With device info, it reruns the connect
    /// directly, bypassing _connectStarted, while the IsLoading check inside ConnectToDeviceAsync
    /// still prevents two runs from overlapping.
    /// </summary>
    private async void OnRetryClicked(object? sender, EventArgs e)
    {
        if (!HasDeviceInfo)
        {
            await ScanQrCodeAsync(ProcessDeviceQrCode, AppResources.QrSetup_ScanTitle, AppResources.QrSetup_ScanInstruction);
            return;
        }

        await ConnectToDeviceAsync();
    }

    #endregion

    #region Core Methods

    private async Task ConnectToDeviceAsync()
    {
        // Re-entry guard: a call made while another is in flight returns at once.
        if (IsLoading) { return; }

        IsLoading = true;
        ShowRetryButton = false;
        ObnoZaHttpClient? httpClient = null;
        var authToken = string.Empty;

        try
        {
            ErrorMessage = string.Empty;

            // Step 1: Ask the user to make sure they are connected to the device's access point
            StatusMessage = AppResources.QrSetup_StatusConnectingToDevice;
            var homeSsid = string.Empty;

            StatusMessage = AppResources.QrSetup_StatusEnsureConnected;
            // Gives the user two seconds to join the device's access point before any request is
            // made.
            await Task.Delay(2000);

            // Step 2: Create HTTP client to device (the ESP32 AP's address, ApiConfig.DeviceAp)
            // Can't use mDNS resolution since the connection is from the app side, not device side
            string deviceHost = ObnoZa.Utils.ApiConfig.DeviceAp.Host;
            httpClient = new ObnoZaHttpClient(deviceHost, ObnoZa.Utils.ApiConfig.DeviceAp.Port);

            // Step 2.5: Fetch auth token
            StatusMessage = AppResources.QrSetup_StatusFetchingToken;
            // A null token becomes empty. The client is recreated with the token only when one was
            // returned; otherwise the later requests use the client built without a token.
            authToken = await httpClient.FetchAuthTokenAsync() ?? string.Empty;
            if (!string.IsNullOrEmpty(authToken))
            {
                httpClient.Dispose();
                httpClient = new ObnoZaHttpClient(deviceHost, ObnoZa.Utils.ApiConfig.DeviceAp.Port, authToken);
            }

            // Step 3: Test connection to device with retries (device AP may need time to stabilize)
            StatusMessage = AppResources.QrSetup_StatusTestingConnection;

            // Up to five attempts with 1.5 s pauses between them and none after the last, so a
            // device that never answers adds 4 × 1.5 = 6 s of waiting on top of the request times.
            const int maxRetries = 5;
            var isReachable = false;
            for (var attempt = 1; attempt <= maxRetries; attempt++)
            {
                // Shows the host and attempt progress, e.g. attempt 2 of 5.
                StatusMessage = string.Format(AppResources.QrSetup_ConnectingToHost, deviceHost, attempt, maxRetries);
                isReachable = await httpClient.TestConnectionAsync();
                if (isReachable) { break; }
                if (attempt < maxRetries)
                {
                    await Task.Delay(1500);
                }
            }

            // On failure the device info is kept, so Retry can reconnect without a new scan.
            if (!isReachable)
            {
                ErrorMessage = AppResources.QrSetup_ConnectFailed;
                StatusMessage = string.Empty;
                ShowRetryButton = true;
                return;
            }

            StatusMessage = AppResources.QrSetup_StatusConnectedToDevice;

            // Step 5: Navigate to WiFi setup page with device SSID, password, home SSID, and auth token
            var navigationData = new Dictionary<string, object>
            {
                { "deviceSsid", this.DeviceSsid },
                { "devicePassword", this._devicePassword },
                { "deviceSecurity", this.DeviceSecurity },
                { "authToken", authToken },
                { "homeSsid", homeSsid },
                { "deviceId", _prefilledDeviceId },
                { "deviceName", _prefilledDeviceName },
                { "firmware", _prefilledFirmware }
            };

            // Set before GoToAsync because coming back to this page runs OnAppearing, which must
            // find the flag to reset the page.
            _returningFromWifiSetup = true;
            await Shell.Current.GoToAsync("WifiSetup", navigationData);
        }
        catch (Exception)
        {
            // Any exception from the token fetch, the connection test or navigation ends here with
            // the same message an unreachable device produces.
            ErrorMessage = AppResources.QrSetup_ConnectFailed;
            StatusMessage = string.Empty;
            ShowRetryButton = true;
        }
        finally
        {
            // The client is disposed on every exit, including the early return and the path after
            // navigation. IsLoading is cleared last, so the buttons reappear.
            httpClient?.Dispose();
            IsLoading = false;
        }
    }

    /// <summary>
    /// Shows only the not-supported alert and then completes.
    /// </summary>
    private async Task ScanQrCodeAsync(Func<string, Task> processQrCode, string title, string instructionText)
    {
        await DisplayAlertAsync(AppResources.QrSetup_NotSupportedTitle, AppResources.QrSetup_NotSupportedMessage, AppResources.Button_OK);
    }

    /// <summary>
    /// Accepts two payload forms. A setup link is checked first, then a WIFI: string such as
    /// WIFI:S:MyAP;T:WPA;P:secret;; which yields ssid MyAP, security WPA and password secret. Any
    /// other text sets an error instead of device info.
    /// </summary>
    private Task ProcessDeviceQrCode(string qrCode)
    {
        try
        {
            if (TryParseSetupLinkQr(qrCode, out var linkSsid, out var linkPassword))
            {
                ApplyDeviceSetupInfo(linkSsid, linkPassword);
                return Task.CompletedTask;
            }

            if (!qrCode.StartsWith("WIFI:", StringComparison.OrdinalIgnoreCase))
            {
                ErrorMessage = AppResources.QrSetup_InvalidWifiQrFormat;
                return Task.CompletedTask;
            }

            var ssid = string.Empty;
            var security = "WPA";
            var password = string.Empty;

            // The [5..] slice drops the WIFI: prefix. Empty parts from ";;" match no key and are
            // skipped, and a repeated key keeps its last value.
            var wifiParts = qrCode[5..].Split(';');
            foreach (var part in wifiParts)
            {
                if (part.StartsWith("S:", StringComparison.OrdinalIgnoreCase))
                {
                    ssid = part[2..];
                }
                else if (part.StartsWith("T:", StringComparison.OrdinalIgnoreCase))
                {
                    security = part[2..];
                }
                else if (part.StartsWith("P:", StringComparison.OrdinalIgnoreCase))
                {
                    password = part[2..];
                }
            }

            // Security stays "WPA" when no T: part was present.
            if (!string.IsNullOrEmpty(ssid))
            {
                ApplyDeviceSetupInfo(ssid, password, security);
            }
            else
            {
                ErrorMessage = AppResources.QrSetup_CouldNotParseQr;
            }
        }
        catch (Exception ex)
        {
            // Parsing errors are reported on the page with the exception message rather than
            // thrown.
            ErrorMessage = string.Format(AppResources.QrSetup_ErrorParsingQr, ex.Message);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Recognizes an https link to one fixed host whose path starts with /s, reading ssid and pwd
    /// from its query string. Both out values are empty when it returns false, and a missing pwd
    /// yields an empty password.
    /// </summary>
    private static bool TryParseSetupLinkQr(string qrCode, out string ssid, out string password)
    {
        ssid = string.Empty;
        password = string.Empty;

        if (string.IsNullOrWhiteSpace(qrCode)
            || !Uri.TryCreate(qrCode, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || !uri.Host.Equals("setup.devicelink.example", StringComparison.OrdinalIgnoreCase)
            || !uri.AbsolutePath.StartsWith("/s", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // ParseQueryString already decodes percent escapes, so no further unescaping is applied
        // here, unlike in ApplyQueryAttributes.
        var query = System.Web.HttpUtility.ParseQueryString(uri.Query);
        var s = query["ssid"];
        if (string.IsNullOrEmpty(s)) { return false; }

        ssid = s;
        password = query["pwd"] ?? string.Empty;
        return true;
    }
    #endregion

    #region INotifyPropertyChanged

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName supplies the calling property's name; the setters pass names explicitly
    /// only for the derived properties.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// SendReleased resets the button's pressed state before the page navigates back one level.
    /// </summary>
    private async void BackImageButtonOnPressed(object? sender, EventArgs e)
    {
        if (sender is ImageButton imageButton)
        {
            imageButton.SendReleased();
        }

        await Shell.Current.GoToAsync("..");
    }

    #endregion
}
