/*
 * Handles the device settings page's lifecycle, controls and device actions for a device model
 * held in `_deviceModel`. Most actions branch on connection type: a Cloud connection with a
 * non-empty DeviceId goes through DeviceStatusService or a cloud client, and any other connection
 * calls the device model directly. OnAppearing subscribes to page and model events and syncs the
 * cloud-sync switch and Wi-Fi section. OnDisappearing and a disconnect hand the model to
 * DeInitDeviceModel. The suppression flags are raised around code-driven switch changes so that
 * their toggle handlers ignore those changes. Brightness values picked on a Cloud connection are
 * held in pending fields while the slider is dragged and are sent when the drag completes.
 */
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Extensions;
using ObnoZa.Model.DataModel;
using ObnoZa.Model.Enum;
using ObnoZa.Popups;
using ObnoZa.Resources.Strings;
using ObnoZa.Utils;
using ObnoZa.Utils.Analytics;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.ApplicationModel;
using System.Linq;
using ObnoZa.Lib.Util;

namespace ObnoZa.Pages;

public partial class DeviceSettings : ContentPage
{
	/// <summary>
	/// Runs on every appearance. Each subscription is removed before it is added, so returning to
	/// the page several times still leaves exactly one handler per event.
	/// </summary>
	protected override void OnAppearing()
	{
		base.OnAppearing();
		SizeChanged -= OnPageSizeChanged;
		SizeChanged += OnPageSizeChanged;
		// Runs before the null check, so developer-mode visibility is applied even when there is
		// no device model.
		ApplyDeveloperModeVisibility();
		if (_deviceModel is null)
			return;
		_deviceModel.ConnectionStateChanged -= ConnectionStateChanged;
		_deviceModel.ConnectionStateChanged += ConnectionStateChanged;
		_deviceModel.PropertyChanged -= OnDeviceModelPropertyChanged;
		_deviceModel.PropertyChanged += OnDeviceModelPropertyChanged;
		// Cloud-connected models skip InitDeviceModelCallbacks. Their actions go through the cloud
		// services instead.
		if (_deviceModel.ConnectionType != ConnectionTypeEnum.Cloud)
		{
			InitDeviceModelCallbacks(_deviceModel);
		}
		// Sync CloudSync UI from device model (e.g. after Configure Cloud)
		var cloudSyncEnabled = _deviceModel.CloudSyncEnabled;
		// The switch is changed only when it disagrees with the model. The suppression flag stops
		// OnCloudSyncToggled from treating this code-driven change as a user action and running
		// enrollment again.
		if (CloudSyncSwitch.IsToggled != cloudSyncEnabled)
		{
			_suppressCloudSyncToggle = true;
			CloudSyncSwitch.IsToggled = cloudSyncEnabled;
			_suppressCloudSyncToggle = false;
			UpdateCloudSyncStatusLabel(cloudSyncEnabled);
			ShareDeviceButton.IsVisible = cloudSyncEnabled;
		}
		
		// Update WiFi section visibility and status
		_ = UpdateWifiSectionAsync();
		
		// If navigated with autoEnableCloudSync, enable cloud sync now so the setup flow runs (deferred so page is fully loaded)
		if (_autoEnableCloudSyncRequested)
		{
			// The request is cleared first so that a later appearance does not repeat it.
			_autoEnableCloudSyncRequested = false;
			if (!CloudSyncSwitch.IsToggled)
			{
				// Set without the suppression flag on purpose. This raises OnCloudSyncToggled,
				// which runs the enrollment flow as if the user had flipped the switch. If the
				// switch is already on, nothing runs.
				CloudSyncSwitch.IsToggled = true;
			}
		}
	}

	/// <summary>
	/// Mirrors OnAppearing: it detaches the size handler and hands the model to DeInitDeviceModel.
	/// </summary>
	protected override void OnDisappearing()
	{
		base.OnDisappearing();
		SizeChanged -= OnPageSizeChanged;
		if (_deviceModel is not null)
		{
			DeInitDeviceModel(_deviceModel);
		}
	}

	#region Event Handlers

	private void BackImageButtonOnPressed(object? sender, EventArgs e)
	{
		if (sender is not ImageButton imageButton)
		{
			return;
		}
		// Puts the image button back in its released state before the page navigates away.
		imageButton.SendReleased();
		GoBack();
	}

	/// <summary>
	/// The model's name is updated on every keystroke, but nothing is saved here. The save button
	/// is enabled only while the text differs from the last saved name, with null treated as empty.
	/// For example, with a saved name "Desk", typing "Desk" again disables the button.
	/// </summary>
	private void OnDeviceNameEntryTextChanged(object? sender, TextChangedEventArgs e)
	{
		if (sender is not Entry entry)
		{
			return;
		}
		if (_deviceModel is null)
		{
			return;
		}
		_deviceModel.Name = entry.Text;
		SaveDeviceNameButton.IsEnabled = (entry.Text ?? "") != (_savedDeviceName ?? "");
	}

	/// <summary>
	/// Pressing return in the entry saves the name the same way the save button does.
	/// </summary>
	private async void OnDeviceNameEntryCompleted(object? sender, EventArgs e)
	{
		if (sender is not Entry entry)
		{
			return;
		}

		await SaveDeviceNameAsync();
	}

	private async void OnSaveDeviceNameButtonClicked(object? sender, EventArgs e)
	{
		await SaveDeviceNameAsync();
	}

	/// <summary>
	/// Persists the whole device list locally first, then records the saved name so
	/// OnDeviceNameEntryTextChanged can compare against it. The name is also pushed to the cloud,
	/// but only for Cloud connections or USB connections with cloud sync on, and only with a
	/// non-empty DeviceId. The analytics event is sent in every case.
	/// </summary>
	private async Task SaveDeviceNameAsync()
	{
		// Save device settings
		UserSettings.Instance.SaveDeviceList();
		_savedDeviceName = _deviceModel?.Name;
		SaveDeviceNameButton.IsEnabled = false;

		// If connected via Cloud or Cloud Sync enabled via USB, sync name to cloud
		if (_deviceModel is not null && !string.IsNullOrEmpty(_deviceModel.DeviceId))
		{
			bool isCloudConnected = _deviceModel.ConnectionType == ConnectionTypeEnum.Cloud;
			bool isUsbWithCloudSync = _deviceModel.ConnectionType == ConnectionTypeEnum.USB && _deviceModel.CloudSyncEnabled;

			if (isCloudConnected || isUsbWithCloudSync)
			{
				try
				{
					// The using block disposes the client after the single registration call.
					using (var cloudClient = new Lib.ObnoZaCloudClient(ApiConfig.CloudApiBaseUrl, _deviceModel.DeviceId))
					{
						await cloudClient.RegisterDeviceAsync(_deviceModel.Name, _deviceModel.FirmwareVersion ?? "");
					}
				}
				catch (Exception)
				{
					// Silently fail - device might not be in cloud yet, but local settings are saved
				}
			}
		}
		AnalyticsClient.Instance.FireAndForgetSendEvent("/DeviceSettings", "device-name-changed");
	}

	/// <summary>
	/// The value is rounded to an integer percent, so 42.6 becomes 43. On a Cloud connection the
	/// value is only stored as pending and sent once the drag completes. Otherwise the change is
	/// sent to the device immediately, so one drag can send many updates. The model's brightness
	/// fields are updated in both cases.
	/// </summary>
	private async void OnSliderValueChanged(object? sender, ValueChangedEventArgs e)
	{
		try
		{
			if (sender is not Slider slider)
			{
				return;
			}

			int newBrightness = (int)Math.Round(e.NewValue);

			if (slider == ScreenBrightnessSlider)
			{
				ScreenBrightnessLabel.Text = string.Format(AppResources.DeviceSettings_ScreenBrightnessPercent,
					newBrightness);

				// Updates the on-screen preview immediately, whatever the connection type.
				ObnoZaDisplay.DisplayBrightness = newBrightness;

				if (_deviceModel?.ConnectionType == ConnectionTypeEnum.Cloud && !string.IsNullOrEmpty(_deviceModel.DeviceId))
				{
					_pendingScreenBrightness = newBrightness;
				}
				else if (_deviceModel is not null)
				{
					// Awaited before the model's DisplayBrightness is set. A failure here skips
					// that assignment and ends in the catch below.
					await _deviceModel.SetDisplayBrightnessAsync(newBrightness);
				}
				if (_deviceModel is not null)
				{
					_deviceModel.DisplayBrightness = newBrightness;
				}
			}

			else if (sender == LedBrightnessSlider)
			{
				LedBrightnessLabel.Text = string.Format(AppResources.DeviceSettings_LEDBrightnessPercent,
					newBrightness);

				if (_deviceModel is not null)
				{
					// LedBrightness is written before SetLedColor is called, so the re-sent
					// unadjusted color goes out after the new brightness is stored.
					_deviceModel.LedBrightness = newBrightness;
					if (_deviceModel.ConnectionType == ConnectionTypeEnum.Cloud &&
						!string.IsNullOrEmpty(_deviceModel.DeviceId))
					{
						_pendingLedBrightness = newBrightness;
					}
					else
					{
						var currentColor = _deviceModel.UnadjustedColor;
						_deviceModel.SetLedColor(currentColor);
					}
				}
			}
		}
		catch (Exception)
		{
			// Slider value change error in DeviceSettings
		}
	}

	/// <summary>
	/// On a Cloud connection, sends the pending value of the slider just released, and only if one
	/// was stored (zero or more). The pending value is reset to -1 afterwards even when sending
	/// failed or there was no color. The analytics events fire for every connection type.
	/// </summary>
	private async void OnSliderDragCompleted(object? sender, EventArgs e)
	{
		if (sender is not Slider slider)
		{
			return;
		}

		if (_deviceModel?.ConnectionType == ConnectionTypeEnum.Cloud &&
			!string.IsNullOrEmpty(_deviceModel.DeviceId))
		{
			if (slider == ScreenBrightnessSlider && _pendingScreenBrightness >= 0)
			{
				try
				{
					await Services.DeviceStatusService.Instance.SetDisplayBrightnessAsync(
						_deviceModel.DeviceId,
						(uint)_pendingScreenBrightness);
				}
				catch (Exception)
				{
					// Slider drag completed error
				}
				_pendingScreenBrightness = -1;
			}
			else if (slider == LedBrightnessSlider && _pendingLedBrightness >= 0)
			{
				if (_deviceModel.UnadjustedColor is not null)
				{
					// Each channel runs from 0 to 1, is scaled by 255, truncated and written as
					// two uppercase hex digits. For example, red 1.0, green 0.5 and blue 0 become
					// 255, 127 and 0, giving "FF7F00".
					var adjustedColor = _deviceModel.GetAdjustedColor();
					string hex = $"{(int)(adjustedColor.Red * 255):X2}" +
								 $"{(int)(adjustedColor.Green * 255):X2}" +
								 $"{(int)(adjustedColor.Blue * 255):X2}";

					try
					{
						await Services.DeviceStatusService.Instance.SetSolidColorAsync(
							_deviceModel.DeviceId,
							hex,
							127);
						// The model's color and LED bits are updated only after the cloud call
						// succeeds. A failed call leaves the previous values in place.
						_deviceModel.Color = adjustedColor;
						_deviceModel.LedBits = 127;
					}
					catch (Exception)
					{
						// LED program update error
					}
				}
				_pendingLedBrightness = -1;
			}
		}

		if (slider == ScreenBrightnessSlider)
		{
			AnalyticsClient.Instance.FireAndForgetSendEvent("/DeviceSettings", "screen-brightness-changed");
		}
		else if (sender == LedBrightnessSlider)
		{
			AnalyticsClient.Instance.FireAndForgetSendEvent("/DeviceSettings", "led-brightness-changed");
		}
	}

	/// <summary>
	/// Shows the selected file on the device. A null selection, which happens when the selection is
	/// cleared, returns early.
	/// </summary>
	private async void OnFileListItemSelected(object? sender, SelectionChangedEventArgs e)
	{
		try
		{
			if (sender == null)
			{
				return;
			}

			FileListItem item = (FileListItem)((CollectionView)sender).SelectedItem;
			if (item == null)
			{
				return;
			}

			if (_deviceModel?.ConnectionType == ConnectionTypeEnum.Cloud && !string.IsNullOrEmpty(_deviceModel.DeviceId))
			{
				try
				{
					// The plugin coordinator is notified before the picture request is sent. The
					// preview changes to the item's path only if the request succeeds.
					Plugins.PluginPlaybackCoordinator.NotifyExternalImageShown();
					await Services.DeviceStatusService.Instance.ShowPictureAsync(_deviceModel.DeviceId, item.Name);
					ObnoZaDisplay.ImageSource = item.Path;
				}
				catch (Exception)
				{
					// Picture display error
				}
				AnalyticsClient.Instance.FireAndForgetSendEvent("/DeviceSettings", "file-list-item-selected");
				return;
			}

			// A USB model that is not connected gets no picture request, but the analytics event
			// below still fires.
			if (_deviceModel != null && _deviceModel.IsDeviceConnected)
			{
				await _deviceModel.ShowPictureAsync(item.Name);
				string? currentImageName = _deviceModel.CurrentImageName;
				// The preview follows the device's reported current image after the request,
				// resolved through the file cache. It is cleared when the device reports no
				// current image.
				ObnoZaDisplay.ImageSource = currentImageName != null ? _deviceModel.GetFilePathFromCache(currentImageName) : null;
			}
			AnalyticsClient.Instance.FireAndForgetSendEvent("/DeviceSettings", "file-list-item-selected");
		}
		catch (Exception ex)
		{
			SentryHelper.CaptureManualException(ex, "Device file selection failed", showPopup: true, defaultAction: "continue");
		}
	}

	/// <summary>
	/// The file item comes from the delete button's BindingContext, and IsDeleting marks it busy
	/// while the delete runs. On a Cloud connection the device must report itself online first, and
	/// the delete is sent as a raw command. Afterwards free storage is re-read: via a second raw
	/// command for Cloud, or directly for USB.
	/// </summary>
	private async void OnDeleteButtonClicked(object? sender, EventArgs e)
	{
		try
		{
			if (sender == null)
			{
				return;
			}

			ImageButton button = (ImageButton)sender;
			FileListItem item = (FileListItem)button.BindingContext;

			item.IsDeleting = true;
			try
			{
				if (_deviceModel?.ConnectionType == ConnectionTypeEnum.Cloud && !string.IsNullOrEmpty(_deviceModel.DeviceId))
				{
					using (var cloudClient = new Lib.ObnoZaCloudClient(ApiConfig.CloudApiBaseUrl, _deviceModel.DeviceId))
					{
						var status = await cloudClient.GetDeviceStatusAsync();
						if (status == null || !status.Online)
						{
							await MainThread.InvokeOnMainThreadAsync(() =>
								DisplayAlertAsync(AppResources.Common_Error,
									AppResources.DeviceSettings_ErrorDeviceNotOnline,
									AppResources.Button_OK));
							item.IsDeleting = false;
							return;
						}

						string commandId = await Services.DeviceStatusService.Instance.SendRawCommandAsync(
							_deviceModel.DeviceId, "AT+DF=" + item.Name);
						// Waits up to 30 seconds for the command's outcome, a tuple whose first
						// element is the state.
						var result = await Services.DeviceStatusService.Instance.WaitForCommandAsync(
							commandId, TimeSpan.FromSeconds(30));

						// Only a "completed" state counts as success. Any other state, or a
						// timeout result, shows the delete-failed alert.
						if (result is ("completed", _))
						{
							_fileListsItems.Remove(item);

							string freeStorageCommandId = await Services.DeviceStatusService.Instance.SendRawCommandAsync(
								_deviceModel.DeviceId, "AT+GFSS", CancellationToken.None);
							var freeStorageResult = await Services.DeviceStatusService.Instance.WaitForCommandAsync(
								freeStorageCommandId, TimeSpan.FromSeconds(10), CancellationToken.None);

							// Storage info is parsed only when the second tuple element is a
							// non-empty string.
							if (freeStorageResult is (_, string storageInfo) && storageInfo.Length > 0)
							{
								ParseStorageInfoFromResponse(storageInfo);
							}
						}
						else
						{
							await MainThread.InvokeOnMainThreadAsync(() =>
								DisplayAlertAsync(AppResources.Common_Error,
									AppResources.DeviceSettings_ErrorFailedDeleteFile,
									AppResources.Button_OK));
							item.IsDeleting = false;
						}
					}
				}
				else if (_deviceModel == null || !_deviceModel.IsDeviceConnected)
				{
					item.IsDeleting = false;
					return;
				}
				else
				{
					await _deviceModel.DeleteFileAsync(item.Name);
					_fileListsItems.Remove(item);
					FreeSpaceLabel.Text = string.Format(
						AppResources.DeviceSettings_FreeSpaceValue,
						ByteSizeLib.ByteSize.FromBytes(await _deviceModel.GetFreeStorageSizeAsync()));
				}

				AnalyticsClient.Instance.FireAndForgetSendEvent("/DeviceSettings", "delete-button-clicked");
			}
			finally
			{
				// Only items still in the list have their busy flag cleared. A removed item keeps
				// IsDeleting set to true.
				if (_fileListsItems.Contains(item))
				{
					item.IsDeleting = false;
				}
			}
		}
		catch (Exception ex)
		{
			SentryHelper.CaptureManualException(ex, "Device file delete failed", showPopup: true, defaultAction: "continue");
		}
	}

	/// <summary>
	/// On a Cloud connection the refresh runs on a background task that is not awaited, so the
	/// analytics event fires before it finishes. Its errors are logged without a popup. For USB,
	/// each step is awaited in order, and UI updates are marshalled to the main thread.
	/// </summary>
	private async void OnRefreshBtnClicked(object? sender, EventArgs e)
	{
		try
		{
			// For WiFi devices, refresh via cloud
			if (_deviceModel?.ConnectionType == ConnectionTypeEnum.Cloud && !string.IsNullOrEmpty(_deviceModel.DeviceId))
			{
				_ = Task.Run(async () =>
				{
					try
					{
						await LoadFileListForWiFiDevice();
						await UpdateStorageInfoForWiFiDevice();
					}
					catch (Exception ex)
					{
						SentryHelper.CaptureManualException(ex, "WiFi refresh failed", showPopup: false, defaultAction: "continue");
					}
				});
			}
			// For USB devices, refresh locally
			else if (_deviceModel is not null)
			{
				// Refresh temperature if temperature display is enabled
				await UpdateTemperatureLabelAsync();
				
				var fileList = await _deviceModel.GetFileListAsync();
				await MainThread.InvokeOnMainThreadAsync(() =>
				{
					ReplaceFileListItems(
						fileList
							.Where(item => item.Name.EndsWith("gif", StringComparison.OrdinalIgnoreCase) || item.Name.EndsWith("png", StringComparison.OrdinalIgnoreCase))
							.Select(item => new FileListItem(item.Name, _deviceModel.GetFilePathFromCache(item.Name), $"{ByteSizeLib.ByteSize.FromBytes(item.Size)}", true)));
				});

				// Free and total storage are read one after the other, then both labels are set in
				// one main-thread call.
				long freeStorage = await _deviceModel.GetFreeStorageSizeAsync();
				long totalStorage = await _deviceModel.GetTotalStorageSizeAsync();
				await MainThread.InvokeOnMainThreadAsync(() =>
				{
					FreeSpaceLabel.Text = string.Format(AppResources.DeviceSettings_FreeSpaceValue,
						ByteSizeLib.ByteSize.FromBytes(freeStorage));
					TotalSpaceLabel.Text = string.Format(AppResources.DeviceSettings_TotalSpaceValue, 
						ByteSizeLib.ByteSize.FromBytes(totalStorage));
				});
			}

			AnalyticsClient.Instance.FireAndForgetSendEvent("/DeviceSettings", "refresh-button-clicked");
		}
		catch (Exception ex)
		{
			SentryHelper.CaptureManualException(ex, "Device file list refresh failed", showPopup: true, defaultAction: "continue");
		}
	}

	/// <summary>
	/// Opens the share popup only when the model has a DeviceId. Otherwise the click does nothing
	/// and no event is sent.
	/// </summary>
	private void OnShareDeviceButtonClicked(object? sender, EventArgs e)
	{
		try
		{
			if (_deviceModel is not null && !string.IsNullOrEmpty(_deviceModel.DeviceId))
			{
				var popup = new ShareDevicePopup(_deviceModel);
				this.ShowPopup(popup);
				AnalyticsClient.Instance.FireAndForgetSendEvent("/DeviceSettings", "share-device-button-clicked");
			}
		}
		catch (Exception ex)
		{
			SentryHelper.CaptureManualException(ex, "Device share failed", showPopup: true, defaultAction: "continue");
		}
	}

	private async void OnRestartButtonClicked(object? sender, EventArgs e)
	{
		try
		{
			// For WiFi devices connected via cloud, restart via cloud
			if (_deviceModel?.ConnectionType == ConnectionTypeEnum.Cloud && !string.IsNullOrEmpty(_deviceModel.DeviceId))
			{
				try
				{
					// A cloud restart failure is swallowed, whereas a USB restart failure reaches
					// the outer catch and shows a popup. The analytics event fires after a
					// swallowed failure too.
					await Services.DeviceStatusService.Instance.RestartDeviceViaCloudAsync(_deviceModel.DeviceId);
				}
				catch (Exception)
				{
					// Device restart failed
				}
			}
			else if (_deviceModel is not null)
			{
				await _deviceModel.RestartDeviceAsync();
			}

			AnalyticsClient.Instance.FireAndForgetSendEvent("/DeviceSettings", "restart-button-clicked");
		}
		catch (Exception ex)
		{
			SentryHelper.CaptureManualException(ex, "Device restart failed", showPopup: true, defaultAction: "continue");
		}
	}

	private async void OnFormatButtonClicked(object? sender, EventArgs e)
	{
		try
		{
			if (_deviceModel is not null)
			{
				// Formats with no confirmation step here. The analytics event is sent even when
				// there is no model.
				await _deviceModel.FormatDiskAsync();
			}

			AnalyticsClient.Instance.FireAndForgetSendEvent("/DeviceSettings", "format-disk-button-clicked");
		}
		catch (Exception ex)
		{
			SentryHelper.CaptureManualException(ex, "Device format failed", showPopup: true, defaultAction: "continue");
		}
	}

	/// <summary>
	/// A confirmation and a factory reset happen only for a connected, Wi-Fi-capable USB device or
	/// a Cloud device with a DeviceId. Any other device is removed without a prompt. A failed
	/// factory reset is reported, but the disconnect still goes ahead.
	/// </summary>
	private async void OnDisconnectButtonClicked(object? sender, EventArgs e)
	{
		try
		{
			// Check if this is a USB WiFi-capable device
			var usbWifiDevice = _deviceModel?.ConnectionType == ConnectionTypeEnum.USB 
				&& _deviceModel.IsDeviceConnected
				&& _deviceModel.SerialDevice?.IsWifiCapable == true
				? _deviceModel.SerialDevice
				: null;
			var isCloudDevice = _deviceModel?.ConnectionType == ConnectionTypeEnum.Cloud && !string.IsNullOrEmpty(_deviceModel.DeviceId);
			if (usbWifiDevice != null || isCloudDevice)
			{
				// Show confirmation alert
				bool confirmed = await DisplayAlertAsync(
					AppResources.DeviceSettings_DisconnectConfirmTitle,
					AppResources.DeviceSettings_DisconnectConfirmMessage,
					AppResources.DeviceSettings_Disconnect,
					AppResources.Button_Cancel);

				if (!confirmed)
					return;

				// Factory reset device before disconnecting
				if (usbWifiDevice != null)
				{
					try
					{
						await usbWifiDevice.FactoryResetAsync();
					}
					catch (Exception ex)
					{
						SentryHelper.CaptureManualException(ex, "Factory reset on disconnect failed", showPopup: true, defaultAction: "continue");
					}
				}
				else
				{
					try
					{
						// The null-forgiving operators hold because this branch is reached only
						// when isCloudDevice is true, which requires a model with a non-empty
						// DeviceId.
						await Services.DeviceStatusService.Instance.FactoryResetViaCloudAsync(_deviceModel!.DeviceId!);
					}
					catch (Exception ex)
					{
						SentryHelper.CaptureManualException(ex, "Factory reset on disconnect failed (cloud)", showPopup: true, defaultAction: "continue");
					}
				}
			}

			// Remove device from list and close connection
			if (_deviceModel?.Key is not null)
			{
				// Teardown order: remove the device from saved settings, close the connection if
				// open, drop the serial device, detach the model, refresh the shell's device list,
				// then navigate back.
				UserSettings.Instance.RemoveDeviceModel(_deviceModel.Key);
			}
			if (_deviceModel is not null && _deviceModel.IsDeviceConnected)
			{
				_deviceModel.Disconnect();
			}
			if (_deviceModel is not null)
			{
				_deviceModel.SerialDevice = null;
				DeInitDeviceModel(_deviceModel);
			}
			if (Shell.Current is AppShell appShell)
			{
				appShell.RefreshDeviceList();
			}
			GoBack();

			AnalyticsClient.Instance.FireAndForgetSendEvent("/DeviceSettings", "disconnect-button-clicked");
		}
		catch (Exception ex)
		{
			SentryHelper.CaptureManualException(ex, "Device disconnect failed", showPopup: true, defaultAction: "continue");
		}
	}

	/// <summary>
	/// Retries up to this many times per API until we get mode + station status (first control message after connect often fails).
	/// </summary>
	private const int WifiStatusLoadRetryAttempts = 6;
	/// <summary>
	/// With 6 attempts and a 300 ms pause after each incomplete attempt, the status load can wait
	/// up to 1.8 seconds in delays, on top of the device calls themselves.
	/// </summary>
	private const int WifiStatusLoadRetryDelayMs = 300;

	/// <summary>
	/// Applies only to USB connections. The section is shown only for a Wi-Fi-capable device with
	/// cloud sync on, and a device that is not Wi-Fi-capable returns right after hiding it. The
	/// device's Wi-Fi mode is then kept consistent with the cloud-sync setting in both directions.
	/// Any failure is swallowed, which can leave the section partly updated.
	/// </summary>
	private async Task UpdateWifiSectionAsync()
	{
		try
		{
			// Only for WiFi-capable USB devices
			var device = _deviceModel?.ConnectionType == ConnectionTypeEnum.USB
				? _deviceModel?.SerialDevice
				: null;
			bool isWifiCapable = device is not null && device.IsWifiCapable;
			bool cloudEnabled = _deviceModel?.CloudSyncEnabled ?? false;
			bool showCloudFeatures = isWifiCapable && cloudEnabled;

			// Show/hide WiFi section (title and border) so both appear or hide together
			WifiSectionTitle.IsVisible = showCloudFeatures;
			WifiSectionBorder.IsVisible = showCloudFeatures;

			if (!isWifiCapable || device is null)
				return;

			// Load mode + station status until both are available (retry on transient empty/failure right after connect)
			WifiMode? mode = null;
			WifiStationStatus? status = null;
			for (int attempt = 0; attempt < WifiStatusLoadRetryAttempts; attempt++)
			{
				// The ??= keeps a value once it has been read, so later attempts re-query only
				// whichever of the two is still null.
				mode ??= await device.GetWifiModeAsync();
				status ??= await device.GetWifiStationStatusAsync();
				if (mode is not null && status is not null)
					break;
				await Task.Delay(WifiStatusLoadRetryDelayMs);
			}

			// If device is in Station mode, enforce cloud-enabled: enable cloud (app setting) and show WiFi section
			// cloudEnabled, read before the awaits, is tested rather than the model: another call
			// running at once (OnAppearing and UpdateDeviceInfoUi) may have enabled it meanwhile.
			if (mode == WifiMode.Station && _deviceModel != null && !cloudEnabled)
			{
				// Turning cloud sync on here persists the device list. It updates the switch under
				// the suppression flag, so enrollment in OnCloudSyncToggled does not run.
				_deviceModel.CloudSyncEnabled = true;
				UserSettings.Instance.SaveDeviceList();
				cloudEnabled = true;
				_suppressCloudSyncToggle = true;
				CloudSyncSwitch.IsToggled = true;
				_suppressCloudSyncToggle = false;
				UpdateCloudSyncStatusLabel(true);
				ShareDeviceButton.IsVisible = true;
				WifiSectionTitle.IsVisible = true;
				WifiSectionBorder.IsVisible = true;
			}
			// If cloud (app) is disabled, device must be in Off mode
			if (!cloudEnabled && mode != null && mode != WifiMode.Off)
			{
				// The mode is forced to Off and the station status is re-read, so the UI reflects
				// the device after the change.
				await device.SetWifiModeAsync(WifiMode.Off);
				mode = WifiMode.Off;
				status = await device.GetWifiStationStatusAsync();
			}

			// If retries ran out, status may be null, and the section then shows Wi-Fi as off.
			ApplyWifiStatusToUi(status, mode);

			// Enforce status overlays: with WiFi on use device "Show WiFi icons" switch and hide app switch; when WiFi off use app "Show Messages" and hide device switch
			if (mode is not null)
			{
				await ApplyToolbarVisibilityForWifiModeAsync(device, mode.Value);
			}
		}
		catch (Exception)
		{
			// WiFi settings section update error — could not read device WiFi status
		}
	}

	/// <summary>
	/// Apply toolbar visibility for WiFi mode: with WiFi enabled use device "Show WiFi icons" (display info bit0) and grey out app "Show Messages" toggle; when WiFi off use app "Show Messages" and turn off device info bit0 and grey out its switch.
	/// </summary>
	private async Task ApplyToolbarVisibilityForWifiModeAsync(Lib.ObnoZaDevice device, WifiMode mode)
	{
		// The device is updated first and the switches afterwards. The switches move under the
		// suppression flag, and the finally block ensures the flag is lowered even if setting a
		// switch throws.
		bool wifiOff = mode == WifiMode.Off;
		await device.ApplyToolbarForWifiModeAsync(mode);
		_suppressStatusOverlayEvents = true;
		try
		{
			// Reflect enforced state: WiFi on → device shows icons; WiFi off → app shows Show Messages
			TopToolbarSwitch.IsToggled = !wifiOff;
			ShowMessagesSwitch.IsToggled = wifiOff;
		}
		finally
		{
			_suppressStatusOverlayEvents = false;
		}
	}

	/// <summary>
	/// Mode values not listed here fall back to the enum member's name.
	/// </summary>
	private static string FormatWifiModeLabel(WifiMode mode)
	{
		string modeName = mode switch
		{
			WifiMode.Off => AppResources.WiFiSettings_ModeOff,
			WifiMode.Station => AppResources.WiFiSettings_ModeStation,
			WifiMode.AccessPoint => AppResources.WiFiSettings_ModeAccessPoint,
			WifiMode.StationPlusAp => AppResources.WiFiSettings_ModeStationPlusAp,
			_ => mode.ToString()
		};
		return AppResources.WiFiSettings_Mode + ": " + modeName;
	}

	/// <summary>
	/// The mode label is hidden when the mode is unknown. The status is shown in three tiers: off
	/// (null or disabled), enabled but not connected, or connected with the SSID.
	/// </summary>
	private void ApplyWifiStatusToUi(WifiStationStatus? status, WifiMode? mode)
	{
		// Mode row outside box (black)
		if (mode is not null)
		{
			WifiModeLabel.Text = FormatWifiModeLabel(mode.Value);
			WifiModeLabel.IsVisible = true;
		}
		else
		{
			WifiModeLabel.IsVisible = false;
		}

		// Connection status inside box (black text)
		if (status is null || !status.Enabled)
		{
			WifiSsidLabel.Text = AppResources.DeviceSettings_WiFiOff;
			WifiIpLabel.IsVisible = false;
			WifiSignalContainer.IsVisible = false;
			return;
		}
		if (!status.Connected)
		{
			WifiSsidLabel.Text = AppResources.DeviceSettings_WiFiNotConnected;
			WifiIpLabel.IsVisible = false;
			WifiSignalContainer.IsVisible = false;
			return;
		}
		WifiSsidLabel.Text = string.Format(AppResources.DeviceSettings_WiFiConnectedTo, status.Ssid);
		// The IP row appears only when an address was reported.
		if (!string.IsNullOrEmpty(status.IpAddress))
		{
			WifiIpLabel.Text = string.Format(AppResources.DeviceSettings_WiFiIpLabel, status.IpAddress);
			WifiIpLabel.IsVisible = true;
		}
		else
		{
			WifiIpLabel.IsVisible = false;
		}
		// An RSSI of 0 hides the signal row entirely, so no icon or value is shown for it.
		if (status.Rssi != 0)
		{
			WifiSignalIcon.Source = DeviceModel.SignalIconFromRssi(status.Rssi);
			WifiSignalLabel.Text = string.Format(AppResources.DeviceSettings_WiFiSignalLabel, status.Rssi);
			WifiSignalContainer.IsVisible = true;
		}
		else
		{
			WifiSignalContainer.IsVisible = false;
		}
	}

	private async void OnConfigureWifiClicked(object? sender, EventArgs e)
	{
		try
		{
			if (_deviceModel?.Key != null)
			{
				// The model's Key is passed as the port query parameter of the Wi-Fi settings
				// route.
				await Shell.Current.GoToAsync($"WiFiSettings?port={_deviceModel.Key}");
				AnalyticsClient.Instance.FireAndForgetSendEvent("/DeviceSettings", "configure-wifi-button-clicked");
			}
		}
		catch (Exception ex)
		{
			SentryHelper.CaptureManualException(ex, "Open WiFi settings failed", showPopup: false, defaultAction: "continue");
		}
	}

	// Cloud sync on registers the device's bridge key with this controller (ControllerEnrollment);
	// off keeps the device local, and UpdateWifiSectionAsync then turns its Wi-Fi off.
	private async void OnCloudSyncToggled(object? sender, ToggledEventArgs e)
	{
		// Returns at once for code-driven toggles made under the suppression flag. Turning the
		// switch on requires a DeviceId and a successful enrollment. Either failure flips the
		// switch back without re-entering this handler, shows an alert and saves nothing. Turning
		// it off skips enrollment.
		if (_suppressCloudSyncToggle || _deviceModel is null)
			return;
		try
		{
			if (e.Value)
			{
				CloudSyncStatusLabel.Text = AppResources.DeviceSettings_Registering;
				string? failure = string.IsNullOrEmpty(_deviceModel.DeviceId) ? AppResources.DeviceSettings_FailedDeviceId
					: !await Services.ControllerEnrollment.TryEnrollAsync(_deviceModel.DeviceId, _deviceModel.Name, _deviceModel.FirmwareVersion) ? AppResources.DeviceSettings_FailedRegister
					: null;
				if (failure != null)
				{
					_suppressCloudSyncToggle = true;
					CloudSyncSwitch.IsToggled = false;
					_suppressCloudSyncToggle = false;
					CloudSyncStatusLabel.Text = AppResources.DeviceSettings_SyncFailed;
					await DisplayAlertAsync(AppResources.Common_Error, failure, AppResources.Button_OK);
					return;
				}
			}
			_deviceModel.CloudSyncEnabled = e.Value;
			UserSettings.Instance.SaveDeviceList();
			UpdateCloudSyncStatusLabel(e.Value);
			ShareDeviceButton.IsVisible = e.Value;
			// Awaited so that, when sync is turned off, the device's Wi-Fi is set to Off before
			// the event is logged.
			await UpdateWifiSectionAsync();
			AnalyticsClient.Instance.FireAndForgetSendEvent("/DeviceSettings", e.Value ? "cloud-sync-enabled" : "cloud-sync-disabled");
		}
		catch (Exception ex)
		{
			SentryHelper.CaptureManualException(ex, "Cloud sync toggle failed", showPopup: false, defaultAction: "continue");
		}
	}

	/// <summary>
	/// Shows the syncing text when sync is on and the description text when it is off.
	/// </summary>
	private void UpdateCloudSyncStatusLabel(bool cloudSyncEnabled)
	{
		CloudSyncStatusLabel.Text = cloudSyncEnabled ? AppResources.DeviceSettings_Syncing : AppResources.DeviceSettings_SyncDescription;
	}

	/// <summary>
	/// Navigates to the absolute Settings route. Being async void, it catches its own exceptions so
	/// they are reported rather than escaping from the void call.
	/// </summary>
	private static async void GoBack()
	{
		try
		{
			await Shell.Current.GoToAsync("//Settings", animate: true);
		}
		catch (Exception ex)
		{
			SentryHelper.CaptureManualException(ex);
		}
	}
	#endregion
}
