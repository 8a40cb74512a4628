/*
 * Code-behind for the settings page. It shows the app version, checks for a newer app build and
 * can download it, and lists saved devices with per-device firmware update flags. It also lists
 * devices found in bootloader mode, switches the UI language and controls start on login. Tapping
 * the version label several times toggles a hidden developer section. The update check starts in
 * the constructor and its task is kept so OnNavigatedTo can await the same result when the page is
 * opened with autoDownload=true. Event subscriptions made in OnAppearing are removed in
 * OnDisappearing.
 */
using ObnoZa.Helpers;
using System.Net.Http.Json;
using ObnoZa.Lib;
using ObnoZa.Lib.Util;
using ObnoZa.Model.DataModel;
using ObnoZa.Utils;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Extensions;
using Microsoft.Maui.ApplicationModel;
using ObnoZa.Utils.Analytics;
using ObnoZa.Popups;
using Microsoft.Extensions.DependencyInjection;
using ObnoZa.Resources.Strings;
using System.Text.Json;
using ObnoZa.Services;
using Microsoft.Maui.Devices;

namespace ObnoZa.Pages;

[QueryProperty(nameof(AutoDownload), "autoDownload")]
public partial class SettingsPage
{
    private readonly AppVersionChecker _appVersionChecker;
    private bool _autoDownload;
    /// <summary>
    /// Starts as a completed false task so an await before any check yields false instead of
    /// hitting null.
    /// </summary>
    private Task<bool> _checkForUpdatesTask = Task.FromResult(false);
    private readonly ILocalizationService _localizationService;
    /// <summary>
    /// Five taps, each within three seconds of the previous one, toggle developer mode. From the
    /// third tap a countdown shows the taps still needed: tap 3 shows 2 and tap 4 shows 1.
    /// </summary>
    private const int DeveloperModeTapThreshold = 5;
    private const int DeveloperModeCountdownStart = 3;
    private static readonly TimeSpan DeveloperModeResetWindow = TimeSpan.FromSeconds(3);
    private int _versionTapCount;
    /// <summary>
    /// MinValue makes the first tap always exceed the reset window, so counting starts cleanly from
    /// zero.
    /// </summary>
    private DateTime _lastVersionTapAt = DateTime.MinValue;
    private CancellationTokenSource? _developerModeCountdownCts;
    /// <summary>
    /// Bootloader port names from the last UI update, kept so a scan with an identical list leaves
    /// the picker untouched.
    /// </summary>
    private List<string> _lastBootDevicePorts = new();
    /// <summary>
    /// UI languages that show the translation notice; matching ignores case.
    /// </summary>
    private static readonly HashSet<string> AITranslatedLanguages = new(StringComparer.OrdinalIgnoreCase)
    {
        "nb", "nn", "sv", "es", "fi"
    };

    /// <summary>
    /// Filled from the "autoDownload" navigation query. A value that does not parse as a bool
    /// leaves the previous flag unchanged.
    /// </summary>
    public string AutoDownload
    {
        set
        {
            if (bool.TryParse(value, out var parsed))
            {
                _autoDownload = parsed;
            }
        }
    }

    public SettingsPage()
    {
        InitializeComponent();

        var installerType = InstallerTypeHelper.GetInstallerTypeString();
        // The suffix is added only when the installer type is known, giving the version followed
        // by the installer type in parentheses.
        var installerSuffix = installerType != "unknown" ? $" ({installerType})" : "";
        VersionStringLabel.Text = string.Format(AppResources.Settings_CurrentVersion, AppInfo.VersionString + installerSuffix);
        _localizationService = MauiProgram.Services.GetRequiredService<ILocalizationService>();
        InitializeLanguagePicker();
        UpdateAITranslationNotice();
        RefreshDeveloperModeStatusLabel();
        RefreshFloatingPreviewButtonText();

        // Not awaited: the constructor continues as soon as the startup query first yields.
        InitializeAsync();
        // The checker must exist before CheckForUpdates runs, because CheckForUpdatesAsync uses it
        // synchronously up to its first await.
        _appVersionChecker = new AppVersionChecker();
        CheckForUpdates();

    }

    protected override void OnAppearing()
    {
        base.OnAppearing();

        // OrderByDescending on a bool puts connected devices first, and the stable sort keeps the
        // saved order within each group.
        var sortedDevices = UserSettings.Instance.DeviceList
            .OrderByDescending(d => d.Connected)
            .ToList();

        DeviceListView.ItemsSource = sortedDevices;

        // Trigger firmware update checks for connected devices
        _ = CheckDeviceFirmwareUpdatesAsync(sortedDevices);

        // Subscribe to device scan events for boot device detection
        if (Shell.Current is AppShell appShell)
        {
            appShell.ObnoZaManager.FoundObnoZaDevicesDetailed += OnFoundObnoZaDevicesDetailed;
            // Seeds the bootloader list from the most recent scan so the page does not wait for
            // the next scan event.
            UpdateBootDeviceList(appShell.ObnoZaManager.GetLastDetailedDevices());
        }

        // Paired with the removal in OnDisappearing, so repeated appear/disappear cycles keep a
        // single handler.
        FloatingDevicePreviewService.StateChanged += OnFloatingPreviewStateChanged;
        RefreshFloatingPreviewButtonText();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();

        // Unsubscribe from device scan events (the page's own window: while the floating preview is
        // open, Shell.Current throws once the main window is no longer active, as when it closes)
        if (Window?.Page is AppShell appShell)
        {
            appShell.ObnoZaManager.FoundObnoZaDevicesDetailed -= OnFoundObnoZaDevicesDetailed;
        }
        FloatingDevicePreviewService.StateChanged -= OnFloatingPreviewStateChanged;
    }

    private void InitializeLanguagePicker()
    {
        var availableLanguages = _localizationService.GetAvailableLanguages();
        var displayNames = availableLanguages.Select(lang => _localizationService.GetLanguageDisplayName(lang)).ToList();

        LanguagePicker.ItemsSource = displayNames;

        // displayNames was built with Select over availableLanguages, so the same index maps a
        // language to its display name. A current language missing from the list leaves the picker
        // unselected.
        var currentIndex = Array.IndexOf(availableLanguages, _localizationService.CurrentLanguage);
        if (currentIndex >= 0 && currentIndex < displayNames.Count)
        {
            LanguagePicker.SelectedItem = displayNames[currentIndex];
        }
    }

    private void UpdateAITranslationNotice()
    {
        AITranslationNoticeLabel.IsVisible = AITranslatedLanguages.Contains(_localizationService.CurrentLanguage);
    }

    private async void InitializeAsync()
    {
        try
        {
            // Setting IsToggled raises Toggled when the value changes, so OnStartupToggled also
            // runs with the state just read.
            SwitchForStartOnLogin.IsToggled = await StartupManager.IsStartupEnabledAsync();
        }
        catch (Exception)
        {
            // Ignore async startup state failures on settings page initialization.
        }
    }

    private void CheckForUpdates()
    {
        // The task is stored so an auto-download can await this result instead of starting a
        // second check.
        _checkForUpdatesTask = CheckForUpdatesAsync();
    }
    
    private async Task<bool> CheckForUpdatesAsync()
    {
        try
        {
            // A newer version shows its number and reveals the download button. Any failure is
            // reported and returns false, which also cancels a pending auto-download.
            var isNewVersionAvailable = await _appVersionChecker.CheckForUpdateAsync();

            if (isNewVersionAvailable)
            {
                NewVersionStringLabel.Text = string.Format(AppResources.Settings_NewestVersion, _appVersionChecker.LatestVersion);
                DownloadImageButton.IsVisible = true;
            }
            else
            {
                NewVersionStringLabel.Text = AppResources.Settings_NoNewVersion;
            }

            return isNewVersionAvailable;
        }
        catch (Exception ex)
        {
            SentryHelper.CaptureManualException(ex, null, true);
            return false;
        }
    }

    private async Task ExecuteDownloadAsync()
    {
        try
        {
            DownloadImageButton.IsVisible = false;
            DownloadProgressBar.IsVisible = true;
            DownloadProgressLabel.IsVisible = true;

            // Progress<T> posts to the context it was created on, so these UI updates run on the
            // UI thread. A value of 42.6 sets the bar to 0.426 and the label to "43"; at 100 the
            // bar hides and the label switches to the completion text.
            var progress = new Progress<double>(value =>
            {
                DownloadProgressBar.Progress = value / 100.0;
                DownloadProgressLabel.Text = string.Format(AppResources.Settings_Downloading, $"{value:0}");

                if (value >= 100)
                {
                    DownloadProgressBar.IsVisible = false;
                    DownloadProgressLabel.Text = AppResources.Settings_DownloadComplete;
                }
            });
            
            AnalyticsClient.Instance.FireAndForgetSendEvent("/Settings", "downloading-firmware-clicked");

            await _appVersionChecker.DownloadNewVersionAsync(autoInstall: true, progress);

        }
        catch (Exception ex)
        {
            // A failed download is reported and the button is restored so the user can retry
            DownloadProgressBar.IsVisible = false;
            DownloadProgressLabel.IsVisible = false;
            DownloadImageButton.IsVisible = true;
            await DisplayAlertAsync(AppResources.Settings_AppInfo, ex.Message, AppResources.Button_OK);
        }
    }

    private async void OnDownloadButtonClicked(object? sender, EventArgs e)
    {
        // Only clicks raised by an ImageButton start the download.
        if (sender is not ImageButton) return;
        await ExecuteDownloadAsync();
    }

    protected override async void OnNavigatedTo(NavigatedToEventArgs args)
    {
        base.OnNavigatedTo(args);

        if (_autoDownload)
        {
            // The flag is cleared before awaiting so a later navigation to this page does not
            // start another download.
            _autoDownload = false;
            // Downloads only if the startup check reported a newer version.
            if (await _checkForUpdatesTask)
            {
                await ExecuteDownloadAsync();
            } 
        }
    }

    private async void OnDeviceItemTapped(object? sender, SelectionChangedEventArgs e)
    {
        var cv = (CollectionView)sender!;
        
        // Clearing the selection below raises this event again with no selected item, which
        // returns here. Clearing also lets the same device be tapped again.
        if (cv.SelectedItem is not DeviceModel deviceItem) return;

        // Devices without a key have no port to open their settings with.
        if (string.IsNullOrEmpty(deviceItem.Key)) return;

        var navigationParameters = new ShellNavigationQueryParameters
        {
            { "port", deviceItem.Key }
        };

        await Shell.Current.GoToAsync("DeviceSettings", true, navigationParameters);

        cv.SelectedItem = null;

        AnalyticsClient.Instance.FireAndForgetSendEvent("/Settings", "device-item-selected");

    }

    private async void OnAddDeviceTapped(object? sender, TappedEventArgs e)
    {
        // Desktop devices go to the shared setup page; every other idiom goes to the regular setup
        // page.
        var targetPage = DeviceInfo.Idiom == DeviceIdiom.Desktop
            ? "SharedDeviceSetup"
            : "DeviceSetup";

        await Shell.Current.GoToAsync(targetPage);

        AnalyticsClient.Instance.FireAndForgetSendEvent("/Settings", "add-device-clicked");

    }

    private async void OnStartupToggled(object sender, ToggledEventArgs e)
    {
        AnalyticsClient.Instance.FireAndForgetSendEvent("/Settings", "on-startup-changed", e.Value);

        if (e.Value)
        {
            await StartupManager.EnableStartupAsync();
        }
        else
        {
            await StartupManager.DisableStartupAsync();
        }
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        if (LanguagePicker.SelectedItem == null) return;

        var availableLanguages = _localizationService.GetAvailableLanguages();
        // The list is rebuilt in the same order as the available languages, so the picked display
        // name's index maps back to its language code. IndexOf returns the first match, so names
        // are expected to be unique.
        var displayNames = availableLanguages.Select(lang => _localizationService.GetLanguageDisplayName(lang)).ToList();
        var selectedIndex = displayNames.IndexOf(LanguagePicker.SelectedItem.ToString()!);

        if (selectedIndex < 0) return;

        var selectedLanguage = availableLanguages[selectedIndex];
        // Returns when the picker already holds the current language, which happens when
        // InitializeLanguagePicker sets the selection on a rebuilt page.
        if (selectedLanguage == _localizationService.CurrentLanguage) return;

        AnalyticsClient.Instance.FireAndForgetSendEvent("/Settings", "language-changed", selectedLanguage);

        _localizationService.ChangeLanguage(selectedLanguage);

        // The shell is rebuilt so the new language resources apply. Navigation back to Settings is
        // queued and briefly delayed so it runs against the new shell; "//Settings" is an absolute
        // route.
        App.RecreateShell();

        MainThread.BeginInvokeOnMainThread(async () =>
        {
            await Task.Delay(100);
            await Shell.Current.GoToAsync("//Settings");
        });
    }

    private void OnFoundObnoZaDevicesDetailed(object? sender, List<ObnoZaDeviceInfo> devices)
    {
        // Scan results can arrive off the UI thread, so the list update is posted to the main
        // thread.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            UpdateBootDeviceList(devices);
        });
    }

    private void UpdateBootDeviceList(List<ObnoZaDeviceInfo> devices)
    {
        // Only bootloader-mode devices are listed, identified by port name.
        var bootDevices = devices.Where(d => d.Mode == ObnoZaDeviceMode.Bootloader).ToList();
        var portNames = bootDevices.Select(d => d.PortName).ToList();

        // Only update if the port list changed to prevent dropdown from closing
        if (portNames.SequenceEqual(_lastBootDevicePorts))
            return;

        // The SequenceEqual check above is order-sensitive, so the same ports in a new order still
        // count as a change.
        _lastBootDevicePorts = portNames;

        if (portNames.Count > 0)
        {
            BootDeviceListView.ItemsSource = portNames;
            BootDeviceListView.IsVisible = true;
            NoBootDevicesLabel.IsVisible = false;
            BootModeInstructionsLabel.IsVisible = false;

            // Auto-select first device if nothing selected
            if (BootDeviceListView.SelectedItem == null)
            {
                BootDeviceListView.SelectedItem = portNames[0];
            }

            RecoverDeviceButton.IsEnabled = true;
        }
        else
        {
            // With no bootloader devices the list is emptied and hidden, the instructions are
            // shown and recovery is disabled.
            BootDeviceListView.ItemsSource = null;
            BootDeviceListView.IsVisible = false;
            NoBootDevicesLabel.IsVisible = true;
            BootModeInstructionsLabel.IsVisible = true;
            RecoverDeviceButton.IsEnabled = false;
        }
    }

    private async Task CheckDeviceFirmwareUpdatesAsync(List<DeviceModel> devices)
    {
        try
        {
            // Only connected devices that report a firmware version can be compared.
            var connectedDevices = devices
                .Where(d => d.Connected && !string.IsNullOrEmpty(d.FirmwareVersion))
                .ToList();

            if (connectedDevices.Count == 0) return;

            // Devices update independently — fetch latest firmware per product ID
            var deviceGroups = connectedDevices.GroupBy(d =>
                LatestDeviceFirmwareHelper.GetProductId(d.FirmwareVersion!));

            foreach (var channelGroup in deviceGroups)
            {
                // One lookup per product group, using the first device's version. The result is
                // then compared against every device in the group.
                var sampleVersion = channelGroup.First().FirmwareVersion!;
                var (latestVersion, _) = await LatestDeviceFirmwareHelper.GetLatestFirmwareVersionAsync(sampleVersion);

                // When the latest version is missing or unparseable, the group is skipped and its
                // devices keep their earlier flags.
                if (string.IsNullOrEmpty(latestVersion) || !Version.TryParse(latestVersion, out var latestVer))
                    continue;

                foreach (var device in channelGroup)
                {
                    // Version compares numerically per component, so 1.4.0 is below 1.10.0, unlike
                    // an ordinal string comparison. An unparseable device version clears the flag.
                    if (Version.TryParse(device.FirmwareVersion, out var deviceVer) && deviceVer < latestVer)
                    {
                        device.LatestFirmwareVersion = latestVersion;
                        device.HasFirmwareUpdate = true;
                    }
                    else
                    {
                        device.HasFirmwareUpdate = false;
                    }
                }
            }
        }
        catch (Exception)
        {
            // Silently fail — update check is best-effort
        }
    }

    private void OnFirmwareUpdateButtonClicked(object? sender, EventArgs e)
    {
        if (sender is not Button button)
            return;

        var device = button.BindingContext as DeviceModel;
        if (device == null)
            return;

        var obnoZaDevice = device.SerialDevice;
        if (obnoZaDevice == null)
            return;

        // A device with no reported firmware version is passed to the popup as "1.0".
        var popup = new UpdateFirmwarePopup(obnoZaDevice, device.FirmwareVersion ?? "1.0");
        this.ShowPopup(popup);

        AnalyticsClient.Instance.FireAndForgetSendEvent("/Settings", "firmware-update-button-clicked");
    }

    private void OnShareDeviceButtonClicked(object? sender, EventArgs e)
    {
        try
        {
            if (sender is not ImageButton button)
                return;

            var device = button.BindingContext as DeviceModel;
            if (device == null)
                return;

            // Sharing needs a device id; devices without one do nothing.
            if (string.IsNullOrEmpty(device.DeviceId))
                return;

            var popup = new ShareDevicePopup(device);
            this.ShowPopup(popup);

            AnalyticsClient.Instance.FireAndForgetSendEvent("/Settings", "share-device-button-clicked");
        }
        catch (Exception exc)
        {
            SentryHelper.CaptureManualException(exc, "Device share failed");
        }
    }

    private async void OnVersionLabelTapped(object? sender, TappedEventArgs e)
    {
        var now = DateTime.UtcNow;
        // A gap longer than the reset window starts counting again from zero, so only a rapid
        // series of taps reaches the threshold.
        if (now - _lastVersionTapAt > DeveloperModeResetWindow)
        {
            _versionTapCount = 0;
        }
        _lastVersionTapAt = now;
        _versionTapCount++;

        if (_versionTapCount >= DeveloperModeTapThreshold)
        {
            _versionTapCount = 0;
            // Cancels a pending countdown so its timeout cannot reset the count or overwrite the
            // label after the toggle.
            _developerModeCountdownCts?.Cancel();

            var enable = !UserSettings.IsDeveloperMode;
            UserSettings.IsDeveloperMode = enable;

            AnalyticsClient.Instance.FireAndForgetSendEvent("/Settings", "developer-mode-toggled", enable);
            AnalyticsClient.Instance.FireAndForgetSendProperty("/Settings", new DeveloperModeDto { DeveloperModeActive = enable });

            // Templates reload in the background; the alert below does not wait for them.
            _ = ObnoZa.Plugins.PluginManager.Instance.ReloadTemplatesAsync();

            RefreshDeveloperModeStatusLabel();

            var message = enable
                ? AppResources.Settings_DeveloperModeEnabled
                : AppResources.Settings_DeveloperModeDisabled;
            await DisplayAlertAsync(AppResources.Settings_AppInfo, message, AppResources.Button_OK);
        }
        else if (_versionTapCount >= DeveloperModeCountdownStart)
        {
            // With the threshold of five, tap 3 gives 2 remaining and tap 4 gives 1. The message
            // wording depends on the current developer mode state.
            var remaining = DeveloperModeTapThreshold - _versionTapCount;
            var template = UserSettings.IsDeveloperMode
                ? AppResources.Settings_DeveloperModeAlmostDisabled
                : AppResources.Settings_DeveloperModeAlmostEnabled;

            DeveloperModeStatusLabel.Text = string.Format(template, remaining);
            DeveloperModeStatusLabel.IsVisible = true;

            // Only the latest countdown may expire, so each qualifying tap cancels the previous
            // wait.
            _developerModeCountdownCts?.Cancel();
            _developerModeCountdownCts = new CancellationTokenSource();
            var token = _developerModeCountdownCts.Token;

            try
            {
                await Task.Delay(DeveloperModeResetWindow, token);
            }
            catch (TaskCanceledException)
            {
                // A cancelled wait means a newer tap took over, so state is left as that tap set
                // it.
                return;
            }

            // Three seconds with no further tap abandon the series and restore the normal status
            // label.
            _versionTapCount = 0;
            RefreshDeveloperModeStatusLabel();
        }
    }

    private void RefreshDeveloperModeStatusLabel()
    {
        // Resets any countdown text; the label, title and border are shown only while developer
        // mode is on.
        DeveloperModeStatusLabel.Text = AppResources.Settings_DeveloperModeActive;

        var isDeveloperMode = UserSettings.IsDeveloperMode;
        DeveloperModeStatusLabel.IsVisible = isDeveloperMode;
        DeveloperSectionTitle.IsVisible = isDeveloperMode;
        DeveloperSectionBorder.IsVisible = isDeveloperMode;
    }

    private void OnFloatingPreviewClicked(object? sender, EventArgs e)
    {
        // The analytics value is the state the preview will have after the toggle.
        AnalyticsClient.Instance.FireAndForgetSendEvent(
            "/Settings",
            "developer-floating-preview-toggled",
            !FloatingDevicePreviewService.IsOpen);
        FloatingDevicePreviewService.Toggle();
    }

    private async void OnTestReviewPromptClicked(object? sender, EventArgs e)
    {
        AnalyticsClient.Instance.FireAndForgetSendEvent(
            "/Settings",
            "developer-test-review-prompt-clicked");

        // Platforms without store review support get a short toast with font size 14 instead.
        if (!AppStoreReview.IsSupported)
        {
            await Toast.Make(
                AppResources.Settings_ReviewPromptUnavailable,
                ToastDuration.Short,
                14).Show();
            return;
        }

        await AppReviewService.RequestReviewForTestingAsync();
    }

    private void OnFloatingPreviewStateChanged()
    {
        // The service can raise this off the UI thread, so the refresh is posted to the main
        // thread.
        MainThread.BeginInvokeOnMainThread(RefreshFloatingPreviewButtonText);
    }

    private void RefreshFloatingPreviewButtonText()
    {
        FloatingPreviewButton.Text = FloatingDevicePreviewService.IsOpen
            ? AppResources.Settings_HideFloatingPreview
            : AppResources.Settings_ShowFloatingPreview;
    }

    private async void OnViewLogsClicked(object? sender, EventArgs e)
    {
        AnalyticsClient.Instance.FireAndForgetSendEvent("/Settings", "developer-view-logs-clicked");
        await Shell.Current.GoToAsync("DeveloperLogs");
    }

    private async void OnClearAllSettingsClicked(object? sender, EventArgs e)
    {
        var confirmed = await DisplayAlertAsync(
            AppResources.Settings_ClearAllSettings,
            AppResources.Settings_ClearAllSettingsConfirm,
            AppResources.Button_OK,
            AppResources.Button_Cancel);

        if (!confirmed) return;

        AnalyticsClient.Instance.FireAndForgetSendEvent("/Settings", "developer-clear-all-settings");
        // Settings are cleared and the user is told, and only after that alert closes is the shell
        // rebuilt from the cleared state.
        UserSettings.Instance.ClearAllSettings();
        await DisplayAlertAsync(AppResources.Common_Success, AppResources.Settings_ClearAllSettingsDone, AppResources.Button_OK);

        App.RecreateShell();
    }
}
