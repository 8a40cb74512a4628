/*
 * Shows and edits the settings of one device, chosen by the "port" query value; the Port setter
 * loads that device's model from UserSettings and re-initialises the page for it. Most reads and
 * writes go through SendDeviceCommandAsync: cloud devices that have a DeviceId get raw AT commands
 * through DeviceStatusService, and all others go through the model itself. Status Overlay changes
 * use the typed USB device setters when connected over USB and raw AT commands otherwise. Toolbar
 * item sides are held only in a local array and mirrored to button labels. Overlay event handlers
 * do nothing while _suppressStatusOverlayEvents is set, so the device is not written to then.
 */
using System.Collections.ObjectModel;
using ObnoZa.Lib;
using ObnoZa.Lib.Util;
using ObnoZa.Model.DataModel;
using ObnoZa.Model.Enum;
using ObnoZa.Resources.Strings;
using ObnoZa.Services;
using ObnoZa.Utils;
using ObnoZa.ViewModel;
using Microsoft.Maui.Graphics;

namespace ObnoZa.Pages;

[QueryProperty(nameof(Port), "port")]
[QueryProperty(nameof(AutoEnableCloudSync), "autoEnableCloudSync")]
public partial class DeviceSettings
{
    // Stored as the raw query-string value ("1" when the flag was passed).
    public string AutoEnableCloudSync
    {
        // The getter gives "1" only while the flag is set and null otherwise; the setter clears
        // the flag for any value other than exactly "1".
        get => _autoEnableCloudSyncRequested ? "1" : null;
        set => _autoEnableCloudSyncRequested = value == "1";
    }

    public string Port
    {
        get => _port;
        set
        {
            _port = value;
            OnPropertyChanged(nameof(Port));

            // A null port raises the change notification but leaves the previous _deviceModel and
            // prompt tracking as they are.
            if (_port == null)
                return;

            // Cleared for each new non-null port, so a firmware update prompt can be shown again
            // for the newly chosen device.
            _firmwareUpdatePromptedFor = null;

            _deviceModel = UserSettings.Instance.GetDeviceModel(_port);
            // If UserSettings has no model for the port, _deviceModel stays null and the model is
            // not initialised.
            if (_deviceModel == null)
                return;

            // DeInit runs before Init on the same model object.
            DeInitDeviceModel(_deviceModel);
            InitDeviceModel(_deviceModel);
        }
    }

    private string _port;
    private ObnoZa.Model.DataModel.DeviceModel _deviceModel;
    private ObservableCollection<FileListItem> _fileListsItems = [];
    private int _pendingScreenBrightness = -1;
    private int _pendingLedBrightness = -1;
    private string _savedDeviceName;
    private bool _suppressCloudSyncToggle;
    private int _deviceInfoRefreshGeneration;
    private string _firmwareUpdatePromptedFor;
    private bool _autoEnableCloudSyncRequested;

    public DeviceSettings()
    {
        InitializeComponent();
        // The list view is bound to this collection instance, so items added to it later appear
        // without setting ItemsSource again.
        FileListView.ItemsSource = _fileListsItems;
        // Each template instance gets this page as its root.
        FileListView.ItemTemplate = new DataTemplate(() => new FileListItemTemplate { root = this }.LoadDataTemplate());
        // The label starts at 0 before the slider reports any value.
        BarOpacityLabel.Text = string.Format(AppResources.DeviceSettings_BarOpacity, 0);
        // At this point Port has not been set and _deviceModel is null, so the overlay section and
        // the temperature and compile-time labels start hidden.
        ApplyDeveloperModeVisibility();
    }

    // Tracked client-side; default 0 (left)
    private readonly int[] _toolbarItemSide = new int[3]; // 0=Left 1=Right
    private bool _suppressStatusOverlayEvents;
    private bool _statusOverlaySynced;
    private bool _statusOverlaySyncing;
    private bool _isResizing;

    /// <summary>
    /// Hides developer-only settings, including the Files section, unless the user has
    /// opted into developer mode.
    /// </summary>
    private void ApplyDeveloperModeVisibility()
    {
        bool devMode = UserSettings.IsDeveloperMode;
        FilesSectionTitle.IsVisible = devMode;
        FilesSectionBorder.IsVisible = devMode;

        // Status Overlay (AT+SM/+TB/+TBI/+TBR/+BO, fw 3.0) is available to everyone on a
        // 3.0+ device; per-item layout + RSSI rows stay dev-only.
        bool overlaySupported = _deviceModel?.FirmwareVersionFloat >= 3.0f;
        StatusOverlaySectionTitle.IsVisible = overlaySupported;
        StatusOverlaySectionBorder.IsVisible = overlaySupported;

        // For example, firmware 3.1 with developer mode off shows the overlay section but hides
        // the per-item layout and RSSI rows.
        bool overlayLayoutVisible = overlaySupported && devMode;
        ToolbarItemsLabel.IsVisible = overlayLayoutVisible;
        ToolbarItemsGrid.IsVisible = overlayLayoutVisible;
        ToolbarRssiGrid.IsVisible = overlayLayoutVisible;

        UpdateCompileTimeLabel();
        // This runs without being awaited; the label changes whenever the read completes.
        _ = UpdateTemperatureLabelAsync();

        if (overlaySupported)
            _ = LoadStatusOverlaySettingsAsync();
    }

    /// <summary>
    /// Temperature is developer-tooling only: hidden unless developer mode is on.
    /// USB devices are read only on firmware ≥ 2.0.
    /// </summary>
    private async Task UpdateTemperatureLabelAsync()
    {
        if (_deviceModel is null || !UserSettings.IsDeveloperMode)
        {
            TemperatureLabel.IsVisible = false;
            return;
        }

        try
        {
            float temperature;
            if (_deviceModel.ConnectionType == ConnectionTypeEnum.USB)
            {
                temperature = await ReadTemperatureForUsbDeviceAsync();
            }
            else
            {
                // Cloud devices use the last temperature reported by the cloud; a missing value
                // becomes 0, which hides the label.
                temperature = _deviceModel.CloudTemperature ?? 0f;
            }

            // Zero or below counts as no reading. This includes the 0 returned for a disconnected
            // USB device or firmware below 2.0.
            if (temperature <= 0)
            {
                TemperatureLabel.IsVisible = false;
                return;
            }

            // Shown with one decimal, so 41.26 becomes "41.3 °C".
            TemperatureLabel.Text = $"{AppResources.DeviceSettings_Temperature} {temperature:0.0} °C";
            TemperatureLabel.IsVisible = true;
        }
        catch (Exception)
        {
            // Because this method is not awaited, any failure is handled here by hiding the label.
            TemperatureLabel.IsVisible = false;
        }
    }

    private async Task<float> ReadTemperatureForUsbDeviceAsync()
    {
        var deviceModel = _deviceModel;
        // 0 means no reading, and the caller hides the label for it.
        if (deviceModel == null || !deviceModel.IsDeviceConnected || deviceModel.FirmwareVersionFloat < 2.0f)
            return 0f;

        return await _deviceModel.RefreshInternalTemperatureAsync();
    }

    private void UpdateCompileTimeLabel()
    {
        var deviceModel = _deviceModel;
        if (deviceModel != null && deviceModel.FirmwareVersionFloat >= 2.0f && UserSettings.IsDeveloperMode && !string.IsNullOrEmpty(deviceModel.CompileTime))
        {
            // Append compile metadata inline (avoid leading whitespace/newlines in the label).
            CompileTimeLabel.Text = AppResources.DeviceSettings_CompileTime + " " + deviceModel.CompileTime;
            CompileTimeLabel.IsVisible = true;
        }
        else
        {
            CompileTimeLabel.IsVisible = false;
        }
    }

    /// <summary>
    /// Returns the reply text. It returns null when there is no model, when the cloud wait yields
    /// no response, or on any exception, so callers cannot tell a failure from an empty reply.
    /// </summary>
    private async Task<string> SendDeviceCommandAsync(string atCommand)
    {
        if (_deviceModel is null)
            return null;

        try
        {
            if (_deviceModel.ConnectionType == ConnectionTypeEnum.Cloud &&
                !string.IsNullOrEmpty(_deviceModel.DeviceId))
            {
                var requestId = await DeviceStatusService.Instance.SendRawCommandAsync(_deviceModel.DeviceId, atCommand);
                // Waits up to 10 seconds for the command with this request id and returns the
                // second element of the reply tuple.
                var response = await DeviceStatusService.Instance.WaitForCommandAsync(requestId, TimeSpan.FromSeconds(10));
                return response?.Item2;
            }

            // USB devices, and cloud devices with an empty DeviceId, use the model's own
            // raw-command path.
            return await _deviceModel.SendRawCommandAsync(atCommand);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Null when there is no model or the connection is not USB, which makes SendOverlaySetAsync
    /// use the AT command.
    /// </summary>
    private ObnoZaDevice UsbDeviceOrNull()
        => _deviceModel?.ConnectionType == ConnectionTypeEnum.USB
            ? _deviceModel.SerialDevice
            : null;

    private async Task SendOverlaySetAsync(Func<ObnoZaDevice, Task> typedSetter, string atCommand)
    {
        // Over USB the typed ObnoZaDevice setter is used; otherwise the raw AT command is sent.
        var usb = UsbDeviceOrNull();
        if (usb is not null)
            await typedSetter(usb);
        else
            await SendDeviceCommandAsync(atCommand);
    }

    /// <summary>
    /// An empty or null reply counts as a miss. The delay also follows the last miss, so with the
    /// defaults up to 6 × 300 ms = 1.8 s of waiting is added on top of the command times.
    /// </summary>
    private async Task<string> SendOverlayGetWithRetryAsync(string atCommand, int attempts = 6, int delayMs = 300)
    {
        for (int attempt = 0; attempt < attempts; attempt++)
        {
            var response = await SendDeviceCommandAsync(atCommand);
            if (!string.IsNullOrEmpty(response))
                return response;

            await Task.Delay(delayMs);
        }

        return null;
    }

    /// <summary>
    /// Same retry loop for a nullable flag getter: the first non-null value is returned, and null
    /// after all attempts miss.
    /// </summary>
    private static async Task<bool?> RetryFlagAsync(Func<Task<bool?>> getter, int attempts = 6, int delayMs = 300)
    {
        for (int attempt = 0; attempt < attempts; attempt++)
        {
            var value = await getter();
            if (value.HasValue)
                return value;

            await Task.Delay(delayMs);
        }

        return null;
    }

    /// <summary>
    /// Same retry loop for a nullable integer getter.
    /// </summary>
    private static async Task<int?> RetryIntAsync(Func<Task<int?>> getter, int attempts = 6, int delayMs = 300)
    {
        for (int attempt = 0; attempt < attempts; attempt++)
        {
            var value = await getter();
            if (value.HasValue)
                return value;

            await Task.Delay(delayMs);
        }

        return null;
    }

    /// <summary>
    /// Same retry loop for getters that return a reference type, where null means not yet
    /// available.
    /// </summary>
    private static async Task<T> RetryClassAsync<T>(Func<Task<T>> getter, int attempts = 6, int delayMs = 300)
        where T : class
    {
        for (int attempt = 0; attempt < attempts; attempt++)
        {
            var value = await getter();
            if (value is not null)
                return value;

            await Task.Delay(delayMs);
        }

        return null;
    }

    private void ApplyToolbarItems(IReadOnlyList<ToolbarItem> items)
    {
        if (items is null)
            return;

        foreach (var item in items)
        {
            // Ids outside 0..2 have no slot in _toolbarItemSide and no controls, so they are
            // skipped.
            if (item.Id < 0 || item.Id >= _toolbarItemSide.Length)
                continue;
            // Any non-zero side counts as right (1).
            _toolbarItemSide[item.Id] = item.Side != 0 ? 1 : 0;
            var (sw, button) = ToolbarItemControls(item.Id);
            if (sw is not null)
                sw.IsToggled = item.Enabled;
            if (button is not null)
                button.Text = _toolbarItemSide[item.Id] == 0 ? AppResources.DeviceSettings_SideLeft : AppResources.DeviceSettings_SideRight;
        }
    }

    private void ApplyToolbarItemLayout(string response)
    {
        if (string.IsNullOrEmpty(response))
            return;

        // Parses "+TBI: id, enabled, side" lines (id 0..2 = Wi-Fi/Temp/Clock).
        foreach (var line in response.Split('\n'))
        {
            var tbiIndex = line.IndexOf("+TBI:", StringComparison.OrdinalIgnoreCase);
            if (tbiIndex >= 0)
            {
                // 5 is the length of "+TBI:". For example, "+TBI: 1, 1, 0" turns the Temp switch
                // on and sets its side to left.
                var parts = line[(tbiIndex + 5)..].Split(',');
                // Lines with fewer than three fields, non-numeric fields or an out-of-range id are
                // ignored without an error.
                if (parts.Length >= 3 &&
                    int.TryParse(parts[0].Trim(), out var id) &&
                    int.TryParse(parts[1].Trim(), out var enabled) &&
                    int.TryParse(parts[2].Trim(), out var side) &&
                    id >= 0 && id < _toolbarItemSide.Length)
                {
                    _toolbarItemSide[id] = side != 0 ? 1 : 0;
                    var (sw, button) = ToolbarItemControls(id);
                    if (sw is not null) sw.IsToggled = enabled != 0;
                    if (button is not null)
                        button.Text = _toolbarItemSide[id] == 0 ? AppResources.DeviceSettings_SideLeft : AppResources.DeviceSettings_SideRight;
                }
            }
        }
    }

    /// <summary>
    /// Unknown ids map to nulls, so callers check each control before using it.
    /// </summary>
    private (Switch sw, Button button) ToolbarItemControls(int id) => id switch
    {
        0 => (ToolbarWifiSwitch, ToolbarWifiSideButton),
        1 => (ToolbarTempSwitch, ToolbarTempSideButton),
        2 => (ToolbarClockSwitch, ToolbarClockSideButton),
        _ => (null, null),
    };

    /// <summary>
    /// Returns -1 for a sender that is not one of the three toolbar switches or side buttons.
    /// </summary>
    private int ToolbarItemId(object sender)
    {
        if (sender == ToolbarWifiSwitch || sender == ToolbarWifiSideButton) return 0;
        if (sender == ToolbarTempSwitch || sender == ToolbarTempSideButton) return 1;
        if (sender == ToolbarClockSwitch || sender == ToolbarClockSideButton) return 2;
        return -1;
    }

    private async Task SendToolbarItemAsync(int id)
    {
        if (id < 0 || id >= _toolbarItemSide.Length)
            return;
        var (sw, _) = ToolbarItemControls(id);
        // The enabled state is read from the switch as it is now; a missing switch sends disabled.
        bool enabled = sw?.IsToggled ?? false;
        int side = _toolbarItemSide[id];
        await SendOverlaySetAsync(d => d.SetToolbarItemAsync(id, enabled, side), $"AT+TBI={id},{(enabled ? 1 : 0)},{side}");
    }

    // Pull the unsigned integer that follows 'token' (case-insensitive), skipping whitespace
    private static int? ParseAtInt(string response, string token)
    {
        if (string.IsNullOrEmpty(response))
            return null;

        int i = response.IndexOf(token, StringComparison.OrdinalIgnoreCase);
        if (i < 0)
            return null;

        // Only the first match of the token is used. Whitespace after it is skipped, and then only
        // digits are read.
        i += token.Length;
        while (i < response.Length && char.IsWhiteSpace(response[i]))
            i++;

        int start = i;
        while (i < response.Length && char.IsDigit(response[i]))
            i++;

        // There is no sign handling, so "-1" gives null, and a run of digits too large for int
        // also gives null. For example, "+TB: 1" with token "+TB:" gives 1.
        if (i <= start || !int.TryParse(response[start..i], out var value))
            return null;

        return value;
    }

    private static bool? ParseAtFlag(string response, string token)
    {
        var value = ParseAtInt(response, token);
        // Any non-zero value is true; a missing or unparsable value stays null.
        return value.HasValue ? value.Value != 0 : null;
    }

    private async void OnShowMessagesToggled(object sender, ToggledEventArgs e)
    {
        // Returns early while the suppression flag is set, so switch changes made by the page
        // itself are not sent back to the device.
        if (_suppressStatusOverlayEvents) return;
        await SendOverlaySetAsync(d => d.SetStatusMessagesEnabledAsync(e.Value), $"AT+SM={(e.Value ? 1 : 0)}");
    }

    private async void OnTopToolbarToggled(object sender, ToggledEventArgs e)
    {
        if (_suppressStatusOverlayEvents) return;
        await SendOverlaySetAsync(d => d.SetTopToolbarEnabledAsync(e.Value), $"AT+TB={(e.Value ? 1 : 0)}");
    }

    private async void OnToolbarItemSwitchToggled(object sender, ToggledEventArgs e)
    {
        if (_suppressStatusOverlayEvents) return;
        await SendToolbarItemAsync(ToolbarItemId(sender));
    }

    private async void OnToolbarItemSideClicked(object sender, EventArgs e)
    {
        // Side clicks do not check the suppression flag. An unknown sender returns here before the
        // array is indexed.
        int id = ToolbarItemId(sender);
        if (id < 0) return;
        // Flips 0↔1 locally and updates the button label first; the send then uses the new side
        // together with the current switch state.
        _toolbarItemSide[id] = _toolbarItemSide[id] == 0 ? 1 : 0;
        var (_, button) = ToolbarItemControls(id);
        if (button is not null)
            button.Text = _toolbarItemSide[id] == 0 ? AppResources.DeviceSettings_SideLeft : AppResources.DeviceSettings_SideRight;
        await SendToolbarItemAsync(id);
    }

    private async void OnToolbarRssiToggled(object sender, ToggledEventArgs e)
    {
        if (_suppressStatusOverlayEvents) return;
        await SendOverlaySetAsync(d => d.SetToolbarRssiEnabledAsync(e.Value), $"AT+TBR={(e.Value ? 1 : 0)}");
    }

    private void OnBarOpacityValueChanged(object sender, ValueChangedEventArgs e)
    {
        // The label follows the slider while it is dragged, for example 42.6 shows as 43. The
        // device is written only on drag completion.
        BarOpacityLabel.Text = string.Format(AppResources.DeviceSettings_BarOpacity, (int)Math.Round(e.NewValue));
    }

    private async void OnBarOpacityDragCompleted(object sender, EventArgs e)
    {
        if (_suppressStatusOverlayEvents) return;
        // Rounded the same way as the label, so the value sent matches the value shown.
        int opacity = (int)Math.Round(BarOpacitySlider.Value);
        await SendOverlaySetAsync(d => d.SetBarOpacityAsync(opacity), $"AT+BO={opacity}");
    }
}
