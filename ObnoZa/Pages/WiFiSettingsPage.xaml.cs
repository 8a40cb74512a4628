/*
 * Shows and changes the WiFi settings of a USB-connected device: its mode, its current station
 * connection, and new station credentials. The port query value selects the stored device model
 * that every handler reads through GetDevice. On appearing, the page subscribes to the device's
 * connection pushes, starts a five-second status poll and reads mode and status. On disappearing,
 * it tears all of that down. A connect attempt opens a fifteen-second window during which pushes
 * for that SSID are reported to the user as success or failure. Two suppress flags stop
 * code-driven picker and switch updates from sending mode changes back to the device.
 */
using ObnoZa.Lib;
using ObnoZa.Lib.Util;
using ObnoZa.Lib.Util.DevEventArgs;
using ObnoZa.Model.DataModel;
using ObnoZa.Model.Enum;
using ObnoZa.Popups;
using ObnoZa.Resources.Strings;
using ObnoZa.Services;
using ObnoZa.Utils;
using CommunityToolkit.Maui.Extensions;

namespace ObnoZa.Pages;

[QueryProperty(nameof(Port), "port")]
public partial class WiFiSettingsPage : ContentPage
{
    private string _port;
    public string Port
    {
        get => _port;
        set
        {
            _port = value;
            OnPropertyChanged(nameof(Port));

            // A null port keeps the previous device model.
            if (_port == null) return;

            // GetDevice and the cloud-sync flag both read this model, so every later handler
            // depends on this lookup.
            _deviceModel = UserSettings.Instance.GetDeviceModel(_port);
        }
    }

    private static readonly TimeSpan SignalPollInterval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// How long a connection push is attributed to the last connect attempt before being treated as
    /// unsolicited.
    /// </summary>
    private static readonly TimeSpan ConnectExpectationTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Array position is the picker index: SelectedIndex 1 maps to Station. Labels are resolved
    /// when the constructor builds the item list.
    /// </summary>
    private static readonly (WifiMode Mode, Func<string> Label)[] ModeOptions =
    [
        (WifiMode.Off, () => AppResources.WiFiSettings_ModeOff),
        (WifiMode.Station, () => AppResources.WiFiSettings_ModeStation),
        (WifiMode.AccessPoint, () => AppResources.WiFiSettings_ModeAccessPoint),
        (WifiMode.StationPlusAp, () => AppResources.WiFiSettings_ModeStationPlusAp),
    ];

    private DeviceModel _deviceModel;
    private ObnoZaDevice _subscribedDevice;
    private WifiAccessPoint _selectedAccessPoint;
    /// <summary>
    /// Set only while code changes the picker, so its handler does not send the same mode back to
    /// the device.
    /// </summary>
    private bool _suppressModeChange;
    private bool _suppressModeSwitch;

    private bool _expectingConnect;
    private string _expectedSsid;
    private CancellationTokenSource _connectTimeoutCts;

    private IDispatcherTimer _signalTimer;
    /// <summary>
    /// Timer ticks do not wait for the async handler, so this flag stops a slow status read from
    /// overlapping the next tick's read.
    /// </summary>
    private bool _signalPollBusy;

    public WiFiSettingsPage()
    {
        InitializeComponent();

        // Assigning ItemsSource and index -1 would otherwise fire the selection handler; -1 leaves
        // no mode shown until the device is read.
        _suppressModeChange = true;
        ModePicker.ItemsSource = ModeOptions.Select(o => o.Label()).ToList();
        ModePicker.SelectedIndex = -1;
        _suppressModeChange = false;

        ApplyDeveloperModeVisibility();
    }

    /// <summary>
    /// Only the on/off switch is shown. The hidden picker still tracks the device mode, and the
    /// connect flow reads it.
    /// </summary>
    private void ApplyDeveloperModeVisibility()
    {
        ModeToggleRow.IsVisible = true;
        ModePicker.IsVisible = false;
    }

    /// <summary>
    /// Updates the switch without reaching OnModeSwitchToggled, then sets the label the handler
    /// would have set.
    /// </summary>
    private void SetSwitchSilently(bool on)
    {
        _suppressModeSwitch = true;
        ModeSwitch.IsToggled = on;
        _suppressModeSwitch = false;
        ModeStateLabel.Text = on ? AppResources.Common_On : AppResources.Common_Off;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        ApplyDeveloperModeVisibility();
        // Subscribing before the refresh means pushes that arrive while the reads run are still
        // handled.
        SubscribeToDeviceEvents();
        StartSignalPolling();
        await RefreshAllAsync();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Cancels any pending connect timeout so it cannot fire after the page has gone.
        ClearExpectingConnect();
        StopSignalPolling();
        UnsubscribeFromDeviceEvents();
    }

    // Keeps the Current Network row (SSID / IP / signal) live by polling
    // the station status while connected. Everything stops when the page
    // disappears.
    private void StartSignalPolling()
    {
        // Guards against a second timer if OnAppearing runs again before OnDisappearing.
        if (_signalTimer != null) return;
        _signalTimer = Dispatcher.CreateTimer();
        _signalTimer.Interval = SignalPollInterval;
        _signalTimer.Tick += OnSignalTimerTick;
        _signalTimer.Start();
    }

    private void StopSignalPolling()
    {
        if (_signalTimer == null) return;
        _signalTimer.Stop();
        _signalTimer.Tick -= OnSignalTimerTick;
        _signalTimer = null;
    }

    private async void OnSignalTimerTick(object sender, EventArgs e)
    {
        // Polls only when the last status showed a connection, since the Disconnect button is
        // visible only then. Polling is also skipped while a connect push is awaited or a read is
        // in flight.
        if (_signalPollBusy || _expectingConnect || !DisconnectButton.IsVisible) return;

        ObnoZaDevice device = GetDevice();
        if (device is not { IsWifiCapable: true }) return;

        _signalPollBusy = true;
        try
        {
            WifiStationStatus status = await device.GetWifiStationStatusAsync();
            // A null result keeps the previous row. RefreshStatusAsync, by contrast, shows "not
            // connected" for null.
            if (status != null) UpdateStatusUi(status);
        }
        catch (Exception)
        {
            // Transient polling failure — the next tick simply tries again.
        }
        finally
        {
            _signalPollBusy = false;
        }
    }

    // After Connect, give the device a window in which an unsolicited
    // connection-result push is attributed to this connect attempt.
    private void BeginExpectingConnect(string ssid)
    {
        _expectingConnect = true;
        _expectedSsid = ssid;

        // Cancelling the earlier token makes an older attempt's delay end as cancelled, so it
        // cannot close this new window.
        _connectTimeoutCts?.Cancel();
        _connectTimeoutCts?.Dispose();
        CancellationTokenSource cts = new CancellationTokenSource();
        _connectTimeoutCts = cts;

        // The continuation runs on the thread pool and hops to the main thread before touching
        // page state.
        _ = Task.Delay(ConnectExpectationTimeout, cts.Token).ContinueWith(t =>
        {
            if (t.IsCanceled) return;
            MainThread.BeginInvokeOnMainThread(() =>
            {
                // Clears only if this attempt is still the latest. For example, a connect at 0 s
                // and another at 10 s leave the first delay cancelled, so only the second one ends
                // the window, at 25 s.
                if (ReferenceEquals(_connectTimeoutCts, cts)) ClearExpectingConnect();
            });
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// Can be called when nothing is pending; the null-conditional calls simply skip the missing
    /// token.
    /// </summary>
    private void ClearExpectingConnect()
    {
        _expectingConnect = false;
        _expectedSsid = null;
        _connectTimeoutCts?.Cancel();
        _connectTimeoutCts?.Dispose();
        _connectTimeoutCts = null;
    }

    private void SubscribeToDeviceEvents()
    {
        ObnoZaDevice device = GetDevice();
        // Subscribing again to the same device is a no-op, which stops the handler from being
        // attached twice. A different device first detaches the old one.
        if (device == null || ReferenceEquals(device, _subscribedDevice)) return;

        UnsubscribeFromDeviceEvents();
        device.WifiConnectionChanged += OnWifiConnectionChanged;
        _subscribedDevice = device;
    }

    private void UnsubscribeFromDeviceEvents()
    {
        if (_subscribedDevice == null) return;
        _subscribedDevice.WifiConnectionChanged -= OnWifiConnectionChanged;
        _subscribedDevice = null;
    }

    private void OnWifiConnectionChanged(object sender, WifiConnectionEventArgs e)
    {
        // The event may be raised off the UI thread, and everything below touches controls or page
        // state.
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            if (e.Connected)
            {
                // A successful connect push doubles as a fresh status.
                bool wasExpecting = _expectingConnect;
                // Falls back to the SSID the user connected to when the push carries none, so the
                // success alert still names a network.
                string connectedSsid = !string.IsNullOrEmpty(e.Ssid) ? e.Ssid : _expectedSsid;
                ClearExpectingConnect();

                if (!string.IsNullOrEmpty(e.Ssid))
                {
                    // Rssi stays 0 here, so the signal row stays hidden until the next poll fills
                    // it in.
                    UpdateStatusUi(new WifiStationStatus
                    {
                        Enabled = true,
                        Connected = true,
                        Ssid = e.Ssid,
                        IpAddress = e.IpAddress,
                    });
                }
                else if (sender is ObnoZaDevice device)
                {
                    // No SSID in the event — fetch status to fill the row in.
                    await RefreshStatusAsync(device);
                }

                // wasExpecting was captured before the clear; unsolicited connects only update the
                // row without an alert.
                if (wasExpecting)
                {
                    await DisplayAlertAsync(AppResources.Common_Success,
                        string.Format(AppResources.WiFiSettings_ConnectionSuccess, connectedSsid),
                        AppResources.Button_OK);
                }
            }
            else if (_expectingConnect && string.Equals(e.Ssid, _expectedSsid, StringComparison.Ordinal))
            {
                // The connect attempt we initiated failed.
                ClearExpectingConnect();
                // Disconnect pushes for another SSID, or ones arriving after the window closes,
                // change nothing on this page.
                await DisplayAlertAsync(AppResources.Common_Error,
                    string.Format(AppResources.WiFiSettings_ConnectionFailed, e.Ssid),
                    AppResources.Button_OK);
            }
        });
    }

    private ObnoZaDevice GetDevice()
    {
        // Only a USB connection yields a device. Any other connection type makes the page show the
        // unsupported banner and ignore the handlers.
        if (_deviceModel is not { ConnectionType: ConnectionTypeEnum.USB }) return null;
        return _deviceModel.SerialDevice;
    }

    private async Task RefreshAllAsync()
    {
        ObnoZaDevice device = GetDevice();

        if (device is not { IsWifiCapable: true })
        {
            UnsupportedBanner.IsVisible = true;
            ModePicker.IsEnabled = false;
            ModeSwitch.IsEnabled = false;
            ScanButton.IsEnabled = false;
            SsidEntry.IsEnabled = false;
            PasswordEntry.IsEnabled = false;
            ConnectButton.IsEnabled = false;
            return;
        }

        UnsupportedBanner.IsVisible = false;
        ModePicker.IsEnabled = true;
        ModeSwitch.IsEnabled = true;
        ScanButton.IsEnabled = true;
        SsidEntry.IsEnabled = true;
        // Password and Connect depend on the SSID text, so they are not simply enabled here.
        UpdateNewNetworkControlsEnabled();

        await RefreshModeAsync(device);
        await RefreshStatusAsync(device);
    }

    // Retries both reads: a read that comes back empty while the device is
    // busy would otherwise leave the picker/row empty.
    private async Task RefreshModeAsync(ObnoZaDevice device)
    {
        try
        {
            WifiMode? mode = null;
            // Up to 6 reads with 300 ms pauses. The pause also follows the last failed read, so a
            // device that never answers costs 1.8 s of delays.
            for (int attempt = 0; attempt < WifiReadRetryAttempts; attempt++)
            {
                mode = await device.GetWifiModeAsync();
                if (mode != null) break;
                await Task.Delay(WifiReadRetryDelay);
            }

            // When every read comes back empty, the picker and switch keep their current state.
            if (mode == null) return;

            // A mode missing from ModeOptions gives -1, which leaves the picker alone, but the
            // switch is still set below.
            int index = Array.FindIndex(ModeOptions, o => o.Mode == mode.Value);
            if (index >= 0)
            {
                _suppressModeChange = true;
                ModePicker.SelectedIndex = index;
                _suppressModeChange = false;
            }

            // Any mode other than Off shows On; for example, AccessPoint turns the switch on.
            SetSwitchSilently(mode.Value != WifiMode.Off);
        }
        catch (Exception)
        {
            // A failed mode read simply leaves the picker unset.
        }
    }

    private static readonly TimeSpan WifiReadRetryDelay = TimeSpan.FromMilliseconds(300);
    private const int WifiReadRetryAttempts = 6;

    private async Task RefreshStatusAsync(ObnoZaDevice device)
    {
        try
        {
            WifiStationStatus status = null;
            for (int attempt = 0; attempt < WifiReadRetryAttempts; attempt++)
            {
                status = await device.GetWifiStationStatusAsync();
                if (status != null) break;
                await Task.Delay(WifiReadRetryDelay);
            }

            // Unlike the poll, a status still null after retries resets the row to "not
            // connected".
            UpdateStatusUi(status);
        }
        catch (Exception)
        {
            // A failed status read is ignored.
        }
    }

    private void UpdateStatusUi(WifiStationStatus status)
    {
        // Also matches a null status.
        if (status is not { Enabled: true, Connected: true })
        {
            CurrentSsidLabel.Text = AppResources.WiFiSettings_NotConnected;
            CurrentIpLabel.IsVisible = false;
            CurrentSignalContainer.IsVisible = false;
            DisconnectButton.IsVisible = false;
            return;
        }

        CurrentSsidLabel.Text = string.Format(AppResources.DeviceSettings_WiFiConnectedTo, status.Ssid);
        CurrentIpLabel.Text = string.Format(AppResources.DeviceSettings_WiFiIpLabel, status.IpAddress);
        // The text is set even for an empty IP, and the label is simply hidden.
        CurrentIpLabel.IsVisible = !string.IsNullOrEmpty(status.IpAddress);

        // An Rssi of 0 is treated as no reading and hides the signal row.
        if (status.Rssi != 0)
        {
            CurrentSignalIcon.Source = DeviceModel.SignalIconFromRssi(status.Rssi);
            CurrentSignalLabel.Text = string.Format(AppResources.DeviceSettings_WiFiSignalLabel, status.Rssi);
            CurrentSignalContainer.IsVisible = true;
        }
        else
        {
            CurrentSignalContainer.IsVisible = false;
        }

        // This visibility doubles as the connected flag that OnSignalTimerTick checks.
        DisconnectButton.IsVisible = true;
    }

    private async void OnModePickerSelectedIndexChanged(object sender, EventArgs e)
    {
        if (_suppressModeChange) return;

        ObnoZaDevice device = GetDevice();
        if (device == null) return;

        int index = ModePicker.SelectedIndex;
        if (index < 0 || index >= ModeOptions.Length) return;

        await ApplyModeAsync(device, ModeOptions[index].Mode);
    }

    private async void OnModeSwitchToggled(object sender, ToggledEventArgs e)
    {
        if (_suppressModeSwitch) return;

        // The label follows the user's toggle at once, even when there is no device to apply the
        // change to.
        ModeStateLabel.Text = e.Value ? AppResources.Common_On : AppResources.Common_Off;

        ObnoZaDevice device = GetDevice();
        if (device == null) return;

        // Turning the switch on always requests Station, whatever mode the device had before it
        // was turned off.
        WifiMode mode = e.Value ? WifiMode.Station : WifiMode.Off;
        await ApplyModeAsync(device, mode);
    }

    private async Task ApplyModeAsync(ObnoZaDevice device, WifiMode mode)
    {
        try
        {
            // On refusal, the mode is read again so the picker and switch move back to the
            // device's actual mode.
            bool ok = await device.SetWifiModeAsync(mode);
            if (!ok)
            {
                await DisplayAlertAsync(AppResources.Common_Error,
                    AppResources.WiFiSettings_ModeChangeFailed, AppResources.Button_OK);
                await RefreshModeAsync(device);
                return;
            }

            // Switching WiFi off clears the host's cloud-sync opt-in.
            if (mode == WifiMode.Off && _deviceModel is { CloudSyncEnabled: true })
            {
                // Runs only after the device has accepted Off, and the change is saved to the
                // stored device list straight away.
                _deviceModel.CloudSyncEnabled = false;
                UserSettings.Instance.SaveDeviceList();
            }

            await device.ApplyToolbarForWifiModeAsync(mode);
            await RefreshModeAsync(device);
            await RefreshStatusAsync(device);
        }
        catch (Exception ex)
        {
            // On an exception the error is handed to the helper and the controls are not read
            // again, so they can show the requested rather than the actual mode.
            SentryHelper.CaptureManualException(ex, "WiFi mode change failed", false, "continue");
        }
    }

    private async void OnDisconnectClicked(object sender, EventArgs e)
    {
        ObnoZaDevice device = GetDevice();
        if (device == null) return;

        try
        {
            bool ok = await device.DisconnectWifiStationAsync();
            if (!ok)
            {
                await DisplayAlertAsync(AppResources.Common_Error,
                    AppResources.WiFiSettings_DisconnectFailed, AppResources.Button_OK);
                return;
            }

            // The re-read normally hides the row and the Disconnect button, which also stops the
            // poll.
            await RefreshStatusAsync(device);
        }
        catch (Exception ex)
        {
            SentryHelper.CaptureManualException(ex, "WiFi disconnect failed", false, "continue");
        }
    }

    private void OnScanClicked(object sender, EventArgs e)
    {
        ObnoZaDevice device = GetDevice();
        if (device == null) return;

        // Each click creates a new popup with its own handler attached.
        WifiScanPopup popup = new WifiScanPopup(device);
        popup.NetworkSelected += OnPopupNetworkSelected;
        this.ShowPopup(popup);
    }

    private async void OnPopupNetworkSelected(object sender, WifiAccessPoint ap)
    {
        // Stored for two uses: the open-network check in OnConnectClicked and the stale-lookup
        // check below.
        _selectedAccessPoint = ap;
        SsidEntry.Text = ap.Ssid;
        // Clears the previous network's password before any lookup.
        PasswordEntry.Text = string.Empty;

        // Open networks skip the stored-credential lookup.
        if (ap.IsOpen) return;

        string stored = await WifiCredentialStore.GetPasswordAsync(ap.Ssid);
        // Only apply the stored password if the selection hasn't changed
        // while the lookup was in flight.
        if (!string.IsNullOrEmpty(stored) && ReferenceEquals(_selectedAccessPoint, ap))
        {
            PasswordEntry.Text = stored;
        }
    }

    private void UpdateNewNetworkControlsEnabled()
    {
        // Requiring SsidEntry to be enabled keeps Password and Connect disabled on unsupported
        // devices even if SSID text is present.
        bool ssidFilled = SsidEntry.IsEnabled && !string.IsNullOrWhiteSpace(SsidEntry.Text);
        PasswordEntry.IsEnabled = ssidFilled;
        ConnectButton.IsEnabled = ssidFilled;
    }

    private void OnSsidEntryTextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateNewNetworkControlsEnabled();
    }

    // Typing a known SSID by hand offers the stored credential too.
    private async void OnSsidEntryUnfocused(object sender, FocusEventArgs e)
    {
        string ssid = SsidEntry.Text?.Trim();
        // Runs only when the password box is empty, so a typed password is never replaced.
        if (string.IsNullOrEmpty(ssid) || !string.IsNullOrEmpty(PasswordEntry.Text)) return;

        string stored = await WifiCredentialStore.GetPasswordAsync(ssid);
        // Checks again after the lookup that the box is still empty and the SSID unchanged;
        // otherwise the result is stale and dropped.
        if (!string.IsNullOrEmpty(stored) && string.IsNullOrEmpty(PasswordEntry.Text)
            && string.Equals(SsidEntry.Text?.Trim(), ssid, StringComparison.Ordinal))
        {
            PasswordEntry.Text = stored;
        }
    }

    private async void OnConnectClicked(object sender, EventArgs e)
    {
        ObnoZaDevice device = GetDevice();
        if (device == null) return;

        string ssid = SsidEntry.Text?.Trim();
        if (string.IsNullOrEmpty(ssid))
        {
            await DisplayAlertAsync(AppResources.Common_Error,
                AppResources.WiFiSettings_SsidRequired, AppResources.Button_OK);
            return;
        }

        // Counts as open only when the selected scan result is open and its SSID matches the entry
        // exactly. A typed or edited SSID requires a password.
        bool isOpen = _selectedAccessPoint is { IsOpen: true }
            && string.Equals(_selectedAccessPoint.Ssid, ssid, StringComparison.Ordinal);

        if (!isOpen && string.IsNullOrEmpty(PasswordEntry.Text))
        {
            await DisplayAlertAsync(AppResources.Common_Error,
                AppResources.WiFiSettings_PasswordRequired, AppResources.Button_OK);
            return;
        }

        // Connect stays disabled for the whole attempt; the finally block re-enables it from the
        // SSID text.
        ConnectButton.IsEnabled = false;
        ConnectIndicator.IsRunning = true;
        ConnectIndicator.IsVisible = true;
        try
        {
            // Put the device into Station mode first so the stored mode
            // and toolbar reflect the device's state right away.
            WifiMode currentMode = ModePicker.SelectedIndex < 0
                ? WifiMode.Off
                : ModeOptions[ModePicker.SelectedIndex].Mode;
            // Any mode other than Station, including Station+AP or an unread picker at -1, is
            // switched to Station. The result of that set call is not checked.
            if (currentMode != WifiMode.Station)
            {
                await device.SetWifiModeAsync(WifiMode.Station);
                await device.ApplyToolbarForWifiModeAsync(WifiMode.Station);
                // Keeps the picker change from calling ApplyModeAsync a second time.
                _suppressModeChange = true;
                ModePicker.SelectedIndex = Array.FindIndex(ModeOptions, o => o.Mode == WifiMode.Station);
                _suppressModeChange = false;
                SetSwitchSilently(true);
            }

            // Opened before the credentials are sent, so a result pushed during the send is still
            // attributed to this attempt.
            BeginExpectingConnect(ssid);

            // A null password is sent as an empty string, which is what an open network needs.
            bool ok = await device.SetWifiStationCredentialsAsync(ssid, PasswordEntry.Text ?? string.Empty);
            if (!ok)
            {
                // Closes the window so a later push for this SSID does not show a second alert.
                ClearExpectingConnect();
                await DisplayAlertAsync(AppResources.Common_Error,
                    string.Format(AppResources.WiFiSettings_ConnectionFailed, ssid),
                    AppResources.Button_OK);
                return;
            }

            // Save the password once the device has accepted the credentials.
            await WifiCredentialStore.SavePasswordAsync(ssid, PasswordEntry.Text ?? string.Empty);

            // A status re-read can arrive before an IP is assigned; give the
            // connection a moment before pulling final status.
            await Task.Delay(2000);
            // The expectation window stays open after this read, so a push arriving within 15 s
            // still shows its alert.
            await RefreshStatusAsync(device);
        }
        catch (Exception ex)
        {
            SentryHelper.CaptureManualException(ex, "WiFi connect failed", false, "continue");
        }
        finally
        {
            ConnectIndicator.IsRunning = false;
            ConnectIndicator.IsVisible = false;
            UpdateNewNetworkControlsEnabled();
        }
    }

    private void OnTogglePasswordVisibilityClicked(object sender, EventArgs e)
    {
        PasswordEntry.IsPassword = !PasswordEntry.IsPassword;
        // The icon reflects the new state: the plain eye while masked, eye_off while the text is
        // shown.
        TogglePasswordVisibilityButton.Source = PasswordEntry.IsPassword ? "eye.png" : "eye_off.png";
    }

    private void BackImageButtonOnPressed(object sender, EventArgs e)
    {
        if (sender is not ImageButton imageButton) return;
        // The button is given its released state before navigating one level back in the Shell
        // stack.
        imageButton.SendReleased();
        Shell.Current.GoToAsync("..");
    }
}
