using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Maui.Extensions;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using ObnoZa.Lib;
using System.Net.Http;
using System.Net.Sockets;
using ObnoZa.Lib.Util;
using ObnoZa.Model.DataModel;
using ObnoZa.Model.Enum;
using ObnoZa.Utils;
using ObnoZa.Popups;
using ByteSizeLib;
using System.Text.Json;
using ObnoZa.Services;
using ObnoZa.Lib.Util.DevEventArgs;
using Sentry;

using ObnoZa.Utils.Analytics;
using ObnoZa.Resources.Strings;
using ObnoZa.Helpers;

namespace ObnoZa.Pages;

public partial class DeviceSettings : ContentPage
{

    /// <summary>
    /// Wires the page to a device model and fills every label from it. Cloud devices get their
    /// details from the online service and return early. Serial devices go on to register device
    /// callbacks, list files and read the cloud sync state.
    /// </summary>
    private void InitDeviceModel(DeviceModel deviceModel)
    {
        // First de-init device model to prevent multiple registered callbacks
        deviceModel.ConnectionStateChanged -= ConnectionStateChanged;
        // Removing a handler that was never added does nothing, so remove-then-add keeps exactly
        // one subscription when this is called again for the same model.
        deviceModel.PropertyChanged -= OnDeviceModelPropertyChanged;

        deviceModel.ConnectionStateChanged += ConnectionStateChanged;
        deviceModel.PropertyChanged += OnDeviceModelPropertyChanged;
        

        
        // All control updates below are queued to the UI thread, since this may be called from
        // elsewhere.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            PortLabel.Text = AppResources.DeviceSettings_Port + " " + deviceModel.Key;
            _savedDeviceName = deviceModel.Name;
            DeviceNameEntry.Text = deviceModel.Name;
            SaveDeviceNameButton.IsEnabled = false;
            if (deviceModel.DeviceId != null)
            {
                IdLabel.Text = AppResources.DeviceSettings_ID + " " + deviceModel.DeviceId;
            }

            if (deviceModel.FirmwareVersion != null)
            {
                CurrentFirmwareVersionLabel.Text = AppResources.DeviceSettings_CurrentFirmware + " " + deviceModel.FirmwareVersion;
            }

            UpdateCompileTimeLabel();

            if (deviceModel.Manufacturer != null)
            {
                ManufacturerLabel.Text = AppResources.DeviceSettings_Manufacturer + " " + deviceModel.Manufacturer;
            }

            // Display-cloud devices store 1..100; legacy WiFi stores 0..100.
            var screenBrightness = Math.Max(1, deviceModel.DisplayBrightness);
            ScreenBrightnessLabel.Text = string.Format(AppResources.DeviceSettings_ScreenBrightnessPercent, screenBrightness);
            ScreenBrightnessSlider.Value = screenBrightness;
            ObnoZaDisplay.DisplayBrightness = screenBrightness; // Also set it to the testing ObnoZa display

            LedBrightnessLabel.Text = string.Format(AppResources.DeviceSettings_LEDBrightnessPercent, deviceModel.LedBrightness);
            LedBrightnessSlider.Value = deviceModel.LedBrightness;

            
            // Update Status
            var deviceStatus = deviceModel.Connected ? AppResources.Status_Connected : AppResources.Status_Disconnected;
            StatusLabel.Text = AppResources.DeviceSettings_Status + " " + deviceStatus;
                
            UpdateSignalStrengthLabel();
            UpdateSharedDeviceBridgeNotice();

            // Load the status overlay settings for firmware 3.0 and newer.
            if (deviceModel.FirmwareVersionFloat >= 3.0f)
            {
                LoadStatusOverlaySettingsAsync();
            }

            // Cloud devices never register the serial callbacks and never reach the file list or
            // sync code below.
            if (deviceModel.ConnectionType == ConnectionTypeEnum.Cloud &&
                !string.IsNullOrEmpty(deviceModel.DeviceId))
                {
                    // For WiFi/Cloud devices, show share button but hide other features
                    
                    ShareDeviceButton.IsVisible = true;
                    NewestFirmwareVersionLabel.IsVisible = false;
                    UpgradeFirmwareImageButton.IsVisible = false;
                    SyncWithCloudTitle.IsVisible = false;
                    SyncWithCloudBorder.IsVisible = false;
                    
                    // Clear file list UI - will be populated with filelist command results
                    ReplaceFileListItems(Enumerable.Empty<FileListItem>());
                    
                    // Update firmware version, storage info and file list composite
                    // Fire and forget - don't block UI
                    _ = Task.Run(async () =>
                    {
                        // Exceptions inside this background task have no caller to reach, so they
                        // are reported here and the page carries on.
                        try
                        {
                            // Update firmware version
                            await UpdateFirmwareVersionForWiFiDevice();
                            
                            // Update storage info using raw commands (AT+GTSS and AT+GFSS)
                            await UpdateStorageInfoForWiFiDevice();
                            
                            // Load initial file list for WiFi devices
                            await LoadFileListForWiFiDevice();

                            // Brightness is read only after the firmware, storage and file list
                            // calls have finished, because the awaits run one after another.
                            var brightness = await DeviceStatusService.Instance.GetDisplayBrightnessAsync(deviceModel.DeviceId);
                            if (brightness is { } value)
                            {
                                // The slider starts at 1, so a reported 0 is shown as 1, and 57
                                // stays 57.
                                var clamped = Math.Max(1, value);
                                MainThread.BeginInvokeOnMainThread(() =>
                                    {
                                        // The model is written on the UI thread together with the
                                        // controls, which keeps the label and slider from showing
                                        // different values.
                                        deviceModel.DisplayBrightness = clamped;
                                        ScreenBrightnessLabel.Text = string.Format(AppResources.DeviceSettings_ScreenBrightnessPercent, clamped);
                                        ScreenBrightnessSlider.Value = clamped;
                                        ObnoZaDisplay.DisplayBrightness = clamped;
                                    });
                            }
                        }
                        catch (Exception ex)
                        {
                            SentryHelper.CaptureManualException(ex, "WiFi device init failed", false, "continue");
                        }
                    });
                    
                    return;
                }
                
                // For serial/testing devices: show cloud-dependent features
                var isDesktop = DeviceInfo.Current.Idiom == DeviceIdiom.Desktop;
                SyncWithCloudTitle.IsVisible = isDesktop;
                SyncWithCloudBorder.IsVisible = isDesktop;
            // Callbacks are registered before the SerialDevice type check. A testing device stops
            // at that check, so its page is filled only through these callbacks.
            InitDeviceModelCallbacks(deviceModel);
            ReplaceFileListItems(Enumerable.Empty<FileListItem>());

            if (deviceModel.SerialDevice == null ||
                !(deviceModel.SerialDevice is ObnoZaDevice))
            {
                // We cannot continue if SerialDevice is null, obviously, and it should never happen with the current code.
                // But also we cannot continue with the testing device as we need the file list and a few other things here
                // which only exist on the testing device (serial port connection).
                // We use the callbacks for the testing device to fill in all required elements on the page.
                return;
            }

            // As long as there is a connection to the serial device, updates to this view
            // are made via the OnFileListUpdated callback.
            if (deviceModel.ImageSource != null)
            {
                ObnoZaDisplay.ImageSource = (ImageSource)deviceModel.ImageSource;
            }

            // Only names ending in "gif" or "png" (any case) are listed. Other files on the device
            // stay hidden.
            ReplaceFileListItems(deviceModel.FileList
                .Where(item => item.Name.EndsWith("gif", StringComparison.OrdinalIgnoreCase) ||
                               item.Name.EndsWith("png", StringComparison.OrdinalIgnoreCase))
                .Select(item =>
                    new FileListItem(item.Name, deviceModel.GetFilePathFromCache(item.Name), $"{ByteSize.FromBytes(item.Size)}", true)));

            // Update the toggle without reacting to it in the Toggled handler.
            _suppressCloudSyncToggle = true;
            // Setting IsToggled raises Toggled. Without the flag, loading the saved state would be
            // treated as a user change.
            CloudSyncSwitch.IsToggled = deviceModel.CloudSyncEnabled;
            _suppressCloudSyncToggle = false;

            UpdateCloudSyncStatusLabel(deviceModel.CloudSyncEnabled);

            // For serial devices, sharing is offered only while cloud sync is on.
            ShareDeviceButton.IsVisible = deviceModel.CloudSyncEnabled;
        });
    }

    /// <summary>
    /// Clearing the overlay sync flags makes the next attached device load its overlay settings
    /// again instead of skipping them.
    /// </summary>
    private void DeInitDeviceModel(DeviceModel deviceModel)
    {
        deviceModel.ConnectionStateChanged -= ConnectionStateChanged;
        deviceModel.PropertyChanged -= OnDeviceModelPropertyChanged;
        DeInitDeviceModelCallbacks(deviceModel);
        _statusOverlaySynced = false;
        _statusOverlaySyncing = false;
    }

    private void ConnectionStateChanged(object sender, bool data)
    {
        if (_deviceModel != null)
        {
            AccessibilityHelper.SafeAnnounce(_deviceModel.ConnectionText);
        }
    }

    private void OnDeviceModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(_deviceModel.WifiRssi))
        {
            MainThread.BeginInvokeOnMainThread(UpdateSignalStrengthLabel);
            return;
        }
        if (e.PropertyName == nameof(_deviceModel.CloudTemperature))
        {
            MainThread.BeginInvokeOnMainThread(() => UpdateTemperatureLabelAsync());
            return;
        }
        if (e.PropertyName == nameof(_deviceModel.FirmwareVersion))
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                ApplyDeveloperModeVisibility();
                UpdateSharedDeviceBridgeNotice();
            });
            return;
        }
        if (e.PropertyName == nameof(_deviceModel.LedBrightness))
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                // The device may be detached between queuing this update and running it.
                if (_deviceModel == null)
                {
                    return;
                }

                LedBrightnessLabel.Text = string.Format(AppResources.DeviceSettings_LEDBrightnessPercent, _deviceModel.LedBrightness);
                LedBrightnessSlider.Value = _deviceModel.LedBrightness;
            });
        }
    }

    private void UpdateSharedDeviceBridgeNotice()
    {
        var firmwareVersionFloat = _deviceModel?.FirmwareVersionFloat ?? 0f;
        // Shown only for cloud devices whose firmware is known and below 3.0. A value of 0 is left
        // out, so a device whose version is not known yet shows no notice.
        SharedDeviceBridgeNotice.IsVisible = _deviceModel?.ConnectionType == ConnectionTypeEnum.Cloud &&
                                             firmwareVersionFloat > 0f &&
                                             firmwareVersionFloat < 3.0f;
    }

    private void UpdateSignalStrengthLabel()
    {
        var rssi = _deviceModel?.WifiRssi;
        // The signal row appears only for cloud devices that have reported an RSSI. Every other
        // case hides it.
        if (_deviceModel?.ConnectionType == ConnectionTypeEnum.Cloud &&
            rssi.HasValue)
        {
            SignalStrengthIcon.Source = DeviceModel.SignalIconFromRssi(rssi.Value);
            SignalStrengthLabel.Text = string.Format(AppResources.DeviceSettings_WiFiSignalLabel, rssi.Value);
            SignalStrengthContainer.IsVisible = true;
        }
        else
        {
            SignalStrengthContainer.IsVisible = false;
        }
    }

    private void InitDeviceModelCallbacks(DeviceModel deviceModel)
    {
        deviceModel.DisplayBrightnessReceived -= OnDisplayBrightnessReceived;
        deviceModel.SolidColorReceived -= OnSolidColorReceived;
        deviceModel.FileListUpdated -= OnFileListUpdated;
        deviceModel.DeviceBasicInfoReceived -= OnDeviceBasicInfoReceived;

        deviceModel.DisplayBrightnessReceived += OnDisplayBrightnessReceived;
        deviceModel.SolidColorReceived += OnSolidColorReceived;
        deviceModel.FileListUpdated += OnFileListUpdated;
        deviceModel.DeviceBasicInfoReceived += OnDeviceBasicInfoReceived;

        // A device that is already connected may not send basic info again, so the device details
        // are loaded now instead of waiting for that event.
        if (deviceModel.IsDeviceConnected)
        {
            MainThread.BeginInvokeOnMainThread(UpdateDeviceInfoUi);
        }
    }

    private void DeInitDeviceModelCallbacks(DeviceModel deviceModel)
    {
        deviceModel.DisplayBrightnessReceived -= OnDisplayBrightnessReceived;
        deviceModel.SolidColorReceived -= OnSolidColorReceived;
        deviceModel.FileListUpdated -= OnFileListUpdated;
        deviceModel.DeviceBasicInfoReceived -= OnDeviceBasicInfoReceived;
    }

    /// <summary>
    /// This is async void and runs from event and UI callbacks. Every failure is caught below,
    /// because an escaping exception would have no awaiting caller.
    /// </summary>
    private async void UpdateDeviceInfoUi()
    {
        var deviceModel = _deviceModel;
        if (deviceModel == null)
        {
            return;
        }

        // Each refresh takes a new generation number so that an older call, still waiting on the
        // network, can tell a newer refresh has started and drop its result.
        var refreshGeneration = Interlocked.Increment(ref _deviceInfoRefreshGeneration);

        try
        {
            // Free space and Total space
            FreeSpaceLabel.Text = string.Format(AppResources.DeviceSettings_FreeSpaceValue, ByteSize.FromBytes(await deviceModel.GetFreeStorageSizeAsync()));
            TotalSpaceLabel.Text = string.Format(AppResources.DeviceSettings_TotalSpaceValue, ByteSize.FromBytes(await deviceModel.GetTotalStorageSizeAsync()));

            // Status
            var deviceStatus = deviceModel.IsDeviceConnected ? AppResources.Status_Connected : AppResources.Status_Disconnected;
            StatusLabel.Text = AppResources.DeviceSettings_Status + " " + deviceStatus;

            await UpdateWifiSectionAsync();

            // Update Current firmware version and the newest firmware version label
            var currentVersion = deviceModel.FirmwareVersion;
            // Without a parseable current version, no comparison is possible, so the
            // newest-version label and upgrade button keep their previous state.
            if (string.IsNullOrWhiteSpace(currentVersion) ||
                !System.Version.TryParse(currentVersion, out var parsedCurrentVersion))
            {
                return;
            }

            var newestFirmwareVersion = (await LatestDeviceFirmwareHelper.GetLatestFirmwareVersionAsync(currentVersion, CancellationToken.None)).Item1;

            // The firmware lookup is awaited, so by now the page may show another device, a newer
            // refresh may have begun, or the firmware string may have changed. Any of these makes
            // this result stale, and the labels and prompt are left alone.
            if (!IsCurrentDeviceInfoRefresh(deviceModel, refreshGeneration, currentVersion))
            {
                return;
            }

            if (string.IsNullOrEmpty(newestFirmwareVersion))
            {
                return;
            }

            NewestFirmwareVersionLabel.Text = string.Format(AppResources.DeviceSettings_NewestFirmwareVersion, newestFirmwareVersion);

            if (!System.Version.TryParse(newestFirmwareVersion, out var newestVersion))
            {
                return;
            }

            // System.Version compares part by part, so "2.1" is newer than "2.0.10" even though
            // the string "2.0.10" is longer.
            var hasUpdate = newestVersion.CompareTo(parsedCurrentVersion) > 0;
            UpgradeFirmwareImageButton.IsVisible = hasUpdate;
            
            // Show the sandbox firmware hint if: the investigated device is older than 2.0 and running MAC sandbox version, and also showing the upgrade firmware buton
            bool showSandboxHint = parsedCurrentVersion.CompareTo(new System.Version("2.0")) < 0 && InstallerTypeHelper.GetInstallerType()==InstallerTypeHelper.InstallerType.MacSandboxed;
            // The sandbox hint is only shown together with the upgrade button.
            SandboxedFirmwareHint.IsVisible = showSandboxHint && hasUpdate;

            // Prompt the user to update firmware, but only once per unique version pair.
            var promptKey = $"{currentVersion}->{newestFirmwareVersion}";
            if (hasUpdate && _firmwareUpdatePromptedFor != promptKey)
            {
                _firmwareUpdatePromptedFor = promptKey;
                var infoPopup = new InfoPopup(string.Format(AppResources.DeviceSettings_NewFirmwareAvailable, newestFirmwareVersion), AppResources.DeviceSettings_Update);
                var openUpdatePopup = false;
                infoPopup.ActionButtonClicked += (_, _) => openUpdatePopup = true;
                // The upgrade popup is opened only after the info popup has closed, and only if
                // its action button was pressed. Two popups are never stacked.
                infoPopup.Closed += (_, _) =>
                {
                    if (openUpdatePopup)
                    {
                        UpgradeFirmwareImageButton_OnClicked(this, EventArgs.Empty);
                    }
                };
                this.ShowPopup(infoPopup);
            }
        }
        catch (Exception ex)
        {
            SentryHelper.CaptureManualException(ex, $"Device info update failed", false, "continue");
        }
    }

    /// <summary>
    /// True only when the same model instance is still attached, no later refresh has started, and
    /// the firmware string matches exactly (ordinal). Any change means the result belongs to an
    /// earlier state.
    /// </summary>
    private bool IsCurrentDeviceInfoRefresh(DeviceModel deviceModel, int refreshGeneration, string firmwareVersion)
    {
        return ReferenceEquals(_deviceModel, deviceModel) &&
               Volatile.Read(ref _deviceInfoRefreshGeneration) == refreshGeneration &&
               string.Equals(deviceModel.FirmwareVersion, firmwareVersion, StringComparison.Ordinal);
    }

    private void OnDeviceBasicInfoReceived(object sender, bool success)
    {
        // A failed basic-info read leaves the labels as they are.
        if(success == false)
        {
            return;
        }
        
        MainThread.BeginInvokeOnMainThread(UpdateDeviceInfoUi);
    }

    private void OnDisplayBrightnessReceived(object sender, int brightness)
    {
        
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            try
            {
                // Display-cloud protocols store 1..100; clamp defensively in case
                // a legacy device reports 0.
                var displayValue = Math.Max(1, brightness);
                ScreenBrightnessLabel.Text = string.Format(AppResources.DeviceSettings_ScreenBrightnessPercent, displayValue);
                ScreenBrightnessSlider.Value = displayValue;
                ObnoZaDisplay.DisplayBrightness = displayValue; // Also set it to the testing ObnoZa display

                // After the device returns the brightness value, and now we know it is there, fetch the file list again
                // on the device.
                if (_deviceModel != null)
                {
                    // The file list is requested only after brightness has arrived, which shows
                    // the device is responding.
                    await _deviceModel.GetFileListAsync();
                }
            }
            catch (Exception)
            {
                // Instead of crashing the full application, it will be enough to let the user try again.
            }

        });
    }

    private void OnSolidColorReceived(object? sender, LedArgs args)
    {
        var color = Color.FromArgb(args.Color);
        // The cast keeps only the low 8 bits of LedBits.
        ObnoZaDisplay.LedByte = (byte)args.LedBits;
        ObnoZaDisplay.Color = color;
        // The LED brightness shown on the preview is taken from the colour itself rather than
        // reported separately.
        ObnoZaDisplay.LedBrightness = ColorUtils.GetBrightness(color);
    }

    private void OnFileListUpdated(object? sender, List<FileStruct> data)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            try
            {
                if (_deviceModel == null)
                {
                    // We might already be disconnected so no need to continue here.
                    return;
                }

                ReplaceFileListItems(data
                    .Where(item => item.Name.EndsWith("gif", StringComparison.OrdinalIgnoreCase) ||
                                   item.Name.EndsWith("png", StringComparison.OrdinalIgnoreCase))
                    .Select(item =>
                        new FileListItem(item.Name, _deviceModel.GetFilePathFromCache(item.Name), $"{ByteSize.FromBytes(item.Size)}", true)));
            }
            catch (Exception)
            {
                // Instead of crashing the full application, it will be enough to let the user try again.
            }
        });
    }

    private void UpgradeFirmwareImageButton_OnClicked(object? sender, EventArgs e)
    {
        if (_deviceModel?.SerialDevice is not ObnoZaDevice serialDevice)
            return;

        // An unknown firmware version is passed on as "1.0".
        var popup = new UpdateFirmwarePopup(serialDevice, _deviceModel.FirmwareVersion ?? "1.0");
        this.ShowPopup(popup);

        AnalyticsClient.Instance.FireAndForgetSendEvent("/DeviceSettings", "upgrade-firmware-button-clicked");
    }

    private void OnDownloadDirectInstallClicked(object? sender, EventArgs e)
    {
        _ = Launcher.Default.OpenAsync("https://device-vendor.example/software/");
    }

    private async void OnFirmwareFileSelected(object? sender, string filePath)
    {
        try
        {
            if (string.IsNullOrEmpty(filePath))
            {
                return;
            }

            // --- Validation: .bin extension ---
            if (!filePath.EndsWith(".bin", StringComparison.OrdinalIgnoreCase))
            {
                await DisplayAlertAsync(AppResources.DeviceSettings_InvalidFile,
                    AppResources.DeviceSettings_InvalidFileMessage, AppResources.Button_OK);
                return;
            }

            if (!File.Exists(filePath))
            {
                await DisplayAlertAsync(AppResources.Common_Error,
                    AppResources.DeviceSettings_FileNotFound, AppResources.Button_OK);
                return;
            }

            var fileInfo = new FileInfo(filePath);
            var fileName = fileInfo.Name;
            var fileLength = fileInfo.Length;

            // --- Confirmation ---
            var confirm = await DisplayAlertAsync(
                AppResources.DeviceSettings_UploadFirmwareTitle,
                string.Format(AppResources.DeviceSettings_UploadFirmwareMessage, fileName,
                    ByteSize.FromBytes(fileLength)),
                AppResources.Button_OK, AppResources.Button_Cancel);

            if (!confirm)
            {
                return;
            }

            // --- Only USB is supported for firmware flash ---
            if (_deviceModel?.ConnectionType == ConnectionTypeEnum.Cloud &&
                !string.IsNullOrEmpty(_deviceModel.DeviceId))
            {
                await DisplayAlertAsync(AppResources.Common_NotSupported,
                    AppResources.DeviceSettings_FirmwareNotSupported, AppResources.Button_OK);
                return;
            }

            if (_deviceModel?.SerialDevice is not ObnoZaDevice)
            {
                await DisplayAlertAsync(AppResources.Common_Error,
                    AppResources.DeviceSettings_ErrorNoDevice, AppResources.Button_OK);
                return;
            }

            // Progress is shown at 0 before the transfer starts, so the drop area is already
            // locked while the connection is set up.
            FirmwareDropArea.SetUploadingState(true, 0);
            await UploadFirmwareViaUsb(filePath);
        }
        catch (Exception ex)
        {
            SentryHelper.CaptureManualException(ex, "Firmware upload failed", true, "continue");
            await DisplayAlertAsync(AppResources.Common_Error,
                string.Format(AppResources.DeviceSettings_ErrorFirmwareUpload, ex.Message), AppResources.Button_OK);
            FirmwareDropArea.ResetState();
        }
    }

    private async Task UploadFirmwareViaUsb(string filePath)
    {
        try
        {
            var obnoZa = _deviceModel?.SerialDevice;
            if (obnoZa == null) return;

            // Subscribe to upload progress events
            EventHandler<UploadProgressArgs>? progressHandler = null;
            EventHandler<FileUploadFinishedArgs>? finishedHandler = null;

            progressHandler = (sender, args) =>
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    FirmwareDropArea.SetUploadingState(true, args.ProgressLevel / 100);
                });
            };

            // Both this handler and the finally block below unsubscribe. Removing a handler twice
            // does nothing, so whichever runs second has no effect.
            finishedHandler = async (sender, args) =>
            {
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    FirmwareDropArea.ResetState();

                    // Unsubscribe from events
                    obnoZa.FileUploadProgress -= progressHandler;
                    obnoZa.FileUploadFinished -= finishedHandler;
                });
            };

            obnoZa.FileUploadProgress += progressHandler;
            obnoZa.FileUploadFinished += finishedHandler;
            // The device applies the uploaded image on a storage scan (OnFirmwareUploadFinished).
            obnoZa.FileUploadFinished += OnFirmwareUploadFinished;
            // The status alert opens once; later steps only update the label and the progress bar.
            var statusAlertShown = false;
            void OnFirmwareUpdateStatusChanged(object? sender, float statusPercentage)
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    SystemInfoLabel.Text = $"Firmware update: {statusPercentage:F0}%";
                    if (!statusAlertShown)
                    {
                        statusAlertShown = true;
                        DisplayAlertAsync("Firmware Update Status", $"Firmware update is {statusPercentage:F0}% complete. Please wait...", "OK");
                    }
                    FirmwareDropArea.SetUploadingState( true, statusPercentage / 100);

                });
            }

            obnoZa.FirmwareUpdateStatus += OnFirmwareUpdateStatusChanged;

            try
            {
                // Upload file to device (ObnoZaDevice handles the upload protocol internally)
                await obnoZa.SendNewFile(filePath);
            }
            finally
            {
                // Ensure events are always unsubscribed
                obnoZa.FileUploadProgress -= progressHandler;
                obnoZa.FileUploadFinished -= finishedHandler;
                obnoZa.FileUploadFinished -= OnFirmwareUploadFinished;
                obnoZa.FirmwareUpdateStatus -= OnFirmwareUpdateStatusChanged;
            }

            // Analytics
            AnalyticsClient.Instance.FireAndForgetSendEvent("/DeviceSettings", "firmware-uploaded-usb");
        }
        catch (Exception)
        {
            throw;
        }
    }
    
    // Handle page size changes for responsive layout
    private void OnPageSizeChanged(object? sender, EventArgs e)
    {
        // Size changes are ignored while a resize is already being handled.
        if (_isResizing) return;

        MainThread.BeginInvokeOnMainThread(() =>
        {
            // Simple rule: Use two columns only when there's enough space
            // Check actual page width and height
            var pageWidth = Width;
            var pageHeight = Height;
            
            // Check if we're in portrait mode (height > width)
            var isPortrait = pageHeight > pageWidth;

            // In portrait mode (like iPhone in portrait), always use vertical layout
            if (pageWidth < 800 || isPortrait)
            {
                // Vertical layout - Standard for portrait or narrow screens
                SetFilesLayoutVertical();
                SetFirmwareLayoutVertical();
            }
            else
            {
                // Calculate the actual width that should be available for FileListView
                // to match what the firmware section gets in horizontal layout
                // We cap the width to approximately 52% of total width to match the firmware section
                var availableWidthForFileList = (pageWidth -40) * 0.52;
                // Two-column layout - Only if there's actually enough space
                SetFilesLayoutSideBySide(availableWidthForFileList);
                SetFirmwareLayoutHorizontal();
            }
        });
    }

    private void SetFirmwareLayoutHorizontal()
    {
        // Firmware Info - Horizontal (side-by-side) Layout
        FirmwareInfoContainer.Orientation = StackOrientation.Horizontal;
    }

    private void SetFirmwareLayoutVertical()
    {
        // Firmware Info - Vertical (stacked) Layout
        FirmwareInfoContainer.Orientation = StackOrientation.Vertical;
    }

    private void SetFilesLayoutSideBySide(double maxWidth)
    {
        FilesContainer.Orientation = StackOrientation.Horizontal;
        ObnoZaDisplay.IsVisible = true;
        FileListView.MaximumWidthRequest = maxWidth;
    }

    private void SetFilesLayoutVertical()
    {
        FilesContainer.Orientation = StackOrientation.Vertical;
        // The preview display fits only in the side-by-side layout, so it is hidden when the
        // sections are stacked.
        ObnoZaDisplay.IsVisible = false;
        // Infinity removes the cap set by the side-by-side layout.
        FileListView.MaximumWidthRequest = double.PositiveInfinity; // Reset for vertical layout
    }

    // Update firmware version for WiFi device by querying cloud API
    private async Task UpdateFirmwareVersionForWiFiDevice()
    {
        if (_deviceModel == null || string.IsNullOrEmpty(_deviceModel.DeviceId))
        {
            return;
        }

        try
        {
            // Query cloud API for device status including firmware version
            using var cloudClient = new ObnoZa.Lib.ObnoZaCloudClient(
                ApiConfig.CloudApiBaseUrl,
                _deviceModel.DeviceId);
            
            var deviceStatus = await cloudClient.GetDeviceStatusAsync();
            
            // The stored version is replaced only when the service returns a non-empty one. The
            // device list is saved at once so the new version is kept.
            if (deviceStatus != null && !string.IsNullOrEmpty(deviceStatus.FirmwareVersion))
            {
                // Update device model
                _deviceModel.FirmwareVersion = deviceStatus.FirmwareVersion;
                
                // Save to settings via UserSettings
                ObnoZa.Utils.UserSettings.Instance.SaveDeviceList();
                
                // Update UI label on main thread
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    CurrentFirmwareVersionLabel.Text = AppResources.DeviceSettings_CurrentFirmware + " " + deviceStatus.FirmwareVersion;
                });
            }
        }
        catch (Exception)
        {
        }
    }

    private async Task UpdateStorageInfoForWiFiDevice()
    {
        if (_deviceModel == null || string.IsNullOrEmpty(_deviceModel.DeviceId))
        {
            return;
        }

        try
        {
            using var cloudClient = new ObnoZa.Lib.ObnoZaCloudClient(
                ApiConfig.CloudApiBaseUrl,
                _deviceModel.DeviceId);
            
            var deviceStatus = await cloudClient.GetDeviceStatusAsync();
            // Storage commands are sent only when the service reports the device online. An
            // offline device would just time out on each command.
            if (deviceStatus == null || !deviceStatus.Online)
            {
                return;
            }

            // The device services these requests one at a time, so every
            // command must finish (or time out) before the next is sent.

            // Send AT+GTSS to get total storage size
            var totalSizeAnswerId = await DeviceStatusService.Instance.SendRawCommandAsync(
                _deviceModel.DeviceId, "AT+GTSS");
            var totalSizeResult = await DeviceStatusService.Instance.WaitForCommandAsync(
                totalSizeAnswerId, TimeSpan.FromSeconds(10));
            // A reply counts only if it is marked completed and has a non-empty response. A
            // timeout or failure leaves that label unchanged.
            if (totalSizeResult is { status: "completed", response: { Length: > 0 } })
            {
                // The same parser handles both replies.
                ParseStorageInfoFromResponse(totalSizeResult.Value.response);
            }

            // Send AT+GFSS to get free storage size
            var freeSizeAnswerId = await DeviceStatusService.Instance.SendRawCommandAsync(
                _deviceModel.DeviceId, "AT+GFSS");
            var freeSizeResult = await DeviceStatusService.Instance.WaitForCommandAsync(
                freeSizeAnswerId, TimeSpan.FromSeconds(10));
            if (freeSizeResult is { status: "completed", response: { Length: > 0 } })
            {
                ParseStorageInfoFromResponse(freeSizeResult.Value.response);
            }
        }
        catch (Exception ex)
        {
            // A storage failure is reported but does not stop the file list from loading
            // afterwards.
            SentryHelper.CaptureManualException(ex, "Wi-Fi storage update failed", false, "continue");
        }
    }

    private void ReplaceFileListItems(IEnumerable<FileListItem> items)
    {
        _fileListsItems.Clear();
        foreach (var item in items)
            _fileListsItems.Add(item);
    }

    // The cloud device's file list: "AT+FL?" answers one "+FL: size,name" line per file.
    private async Task LoadFileListForWiFiDevice()
    {
        var deviceModel = _deviceModel;
        if (deviceModel == null || string.IsNullOrEmpty(deviceModel.DeviceId))
            return;

        var commandId = await DeviceStatusService.Instance.SendRawCommandAsync(deviceModel.DeviceId, "AT+FL?");
        var result = await DeviceStatusService.Instance.WaitForCommandAsync(commandId, TimeSpan.FromSeconds(10));
        if (result is not { status: "completed" } completed)
            return;

        var items = completed.response.Split('\n')
            .Select(line => line.Trim())
            .Where(line => line.StartsWith("+FL:") && line.Contains(','))
            .Select(line => line[4..].Split(',', 2))
            .Where(parts => parts[1].EndsWith("gif", StringComparison.OrdinalIgnoreCase) ||
                            parts[1].EndsWith("png", StringComparison.OrdinalIgnoreCase))
            .Select(parts => new FileListItem(parts[1], ApiConfig.GetDeviceImageUrl(deviceModel.DeviceId, parts[1]),
                $"{ByteSize.FromBytes(long.TryParse(parts[0].Trim(), out var size) ? size : 0)}", true))
            .ToList();
        await MainThread.InvokeOnMainThreadAsync(() => ReplaceFileListItems(items));
    }

    // Fills the storage label a "+TSS: bytes" (total) or "+FSS: bytes" (free) reply is about.
    private void ParseStorageInfoFromResponse(string response)
    {
        var total = ParseAtInt(response, "+TSS:");
        var free = ParseAtInt(response, "+FSS:");
        MainThread.BeginInvokeOnMainThread(() =>
        {
            if (total.HasValue)
                TotalSpaceLabel.Text = string.Format(AppResources.DeviceSettings_TotalSpaceValue, ByteSize.FromBytes(total.Value));
            if (free.HasValue)
                FreeSpaceLabel.Text = string.Format(AppResources.DeviceSettings_FreeSpaceValue, ByteSize.FromBytes(free.Value));
        });
    }
}
