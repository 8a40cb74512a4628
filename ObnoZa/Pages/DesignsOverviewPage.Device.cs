/*
 * Lets a user filter the designs gallery, reorder it by drag and drop, and send a chosen image to
 * the connected device, then follows that send until it ends. PlayCustomImage sends cloud devices
 * through PlayCustomImageCloud. For other devices it shows a file already on the device if the
 * sizes match, and otherwise uploads it. Device events for upload progress, upload completion, end
 * of storage writes and picture shown then move the status view forward. OperationInProgress is
 * the shared lock. It is set when a send starts and on each upload event, and it is cleared by
 * ReleaseLock or by either timeout timer.
 */
using ObnoZa.Lib;
using ObnoZa.Lib.Util;
using ObnoZa.Lib.Util.DevEventArgs;
using ObnoZa.Model.DataModel;
using ObnoZa.Model.Enum;
using ObnoZa.Popups;
using ObnoZa.Utils;
using ObnoZa.Resources.Strings;
using CommunityToolkit.Maui.Extensions;
using ObnoZa.Utils.Analytics;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System.Collections.ObjectModel;
using Application = Microsoft.Maui.Controls.Application;
using Color = Microsoft.Maui.Graphics.Color;

namespace ObnoZa.Pages
{
    public partial class DesignsOverviewPage : ContentPage
    {
        /// <summary>
        /// Builds two new collections from the saved designs list instead of changing the bound
        /// ones, then swaps both properties in. A design matches when its Name contains the search
        /// text, ignoring case, so "sun" matches "Sunset". A blank or whitespace-only search keeps
        /// every design and also puts the create-new tile first, but only in DesignsWithCreateNew.
        /// </summary>
        private void FilterDesigns()
        {
            var filteredWithCreateNew = new ObservableCollection<ObnoZaImageModel>();
            var filteredDesignsOnly = new ObservableCollection<ObnoZaImageModel>();

            // Always show the add new button when not searching
            if (string.IsNullOrWhiteSpace(_searchText))
            {
                filteredWithCreateNew.Add(new ObnoZaImageModel(AppResources.Designs_CreateNew, "", "#7D2BC4", 127, isFirstItem: true));
            }

            var searchLower = _searchText.ToLowerInvariant();
            
            foreach (var item in UserSettings.Instance.DesignsImageList)
            {
                if (string.IsNullOrWhiteSpace(searchLower) || 
                    item.Name.Contains(searchLower, StringComparison.InvariantCultureIgnoreCase))
                {
                    filteredWithCreateNew.Add(item);
                    filteredDesignsOnly.Add(item);
                }
            }

            DesignsWithCreateNew = filteredWithCreateNew;
            DesignsOnly = filteredDesignsOnly;
        }

        /// <summary>
        /// Device storage is addressed by bare file name, so only the last part of the path is
        /// used. The delete is tried only when the existence check returns true, and nothing
        /// happens when no device model is set.
        /// </summary>
        private async Task RemoveImageFromObnoZa(string path)
        {
            if (_deviceModel == null) return;

            var fileName = Path.GetFileName(path);

            if (await _deviceModel.FileExistsInDeviceStorageAsync(fileName))
            {
                _deviceModel.DeleteFileAsync(fileName);
            }
        }

        /// <summary>
        /// The OperationInProgress guard stops a second send while one is running. The cancel flag
        /// is reset so that a cancel from an earlier upload does not stop this one, because
        /// OnFileUploadProgress checks that flag. The inactivity timer starts right away so the
        /// lock clears even if the device never answers.
        /// </summary>
        private async Task PlayCustomImage(string path)
        {
            if (OperationInProgress) return;

            OperationInProgress = true;
            _cancelButtonPressed = false;
            RestartLockReleaseTimer();

            // Assign field so _playFileName can be used in callbacks
            _playFileName = Path.GetFileName(path);

            // Use cloud upload for cloud-connected devices
            if (_deviceModel?.ConnectionType == ConnectionTypeEnum.Cloud && !string.IsNullOrEmpty(_deviceModel.DeviceId))
            {
                // The cloud path releases the lock on its own, either on failure, once the device
                // reports back, or at once when the device is offline.
                await PlayCustomImageCloud(path);
                return;
            }

            // Without a serial device no device events will arrive to end the operation, so the
            // lock is released here before the popup is shown.
            if (_deviceModel?.SerialDevice == null)
            {
                ReleaseLock();
                var errorPopup = new InfoPopup(AppResources.Upload_CannotActivateDisconnected);
                this.ShowPopup(errorPopup);
                return;
            }

            this.FileUploadStatusView.SetProgressMessage(
                AppResources.Status_PreparingDisplay,
                isVisible: true,
                announce: true
                  );
            FileUploadStatusView.SetFileInfoTooltip(path);

            // Existence is checked by file name only, so a different local file with the same name
            // counts as present until the size check below.
            bool fileExists =
                    await _deviceModel.FileExistsInDeviceStorageAsync(_playFileName);

            if (fileExists)
            {
                long fileSizeOnPC = new FileInfo(path).Length;

                long? fileSizeOnDevice =
                    _deviceModel.GetFileInfo(_playFileName)?.Size;


                // Equal sizes are taken to mean the same file. For example, 20480 bytes on both
                // sides means the image is shown without uploading again. If the device has no
                // file info, the device size is null, the comparison is false, and the file is
                // uploaded.
                if (fileSizeOnPC == fileSizeOnDevice)
                {
                    FileUploadStatusView.SetProgressMessage(
                        AppResources.FocusSession_SwitchingImage,
                        isVisible: true,
                        announce: true);

                    await _deviceModel.ShowPictureAsync(_playFileName);
                    // If no ShowingPictureReceived event arrives within ImageSwitchTimeoutSeconds,
                    // this timer calls ReleaseLock.
                    StartSwitchImageTimer();
                }
                else
                {
                    // The upload continues through events. OnFileUploadProgress reports the
                    // percentage, and OnFileUploadCompleted decides when to show the picture.
                    await _deviceModel.SendNewFileAsync(path);
                }
            }
            else
            {
                // File does not exist on the device
                await _deviceModel.SendNewFileAsync(path);
            }
        }

        /// <summary>
        /// Reads the whole image into memory and uploads it with a cloud client tied to the device
        /// id. It then asks the device status service to show the returned file name. On a failed
        /// upload response or any exception in the outer block, the lock is released and an error
        /// popup appears. On success with the device online, the lock stays held until
        /// OnDevicePictureShown sees the matching name, OnDeviceDownloadStateChanged reports the
        /// download finished, or the inactivity timer fires.
        /// </summary>
        private async Task PlayCustomImageCloud(string path)
        {
            if (_deviceModel == null || string.IsNullOrEmpty(_deviceModel.DeviceId))
            {
                ReleaseLock();
                var errorPopup = new InfoPopup(AppResources.Upload_CannotActivateNoDeviceId);
                this.ShowPopup(errorPopup);
                return;
            }

            try
            {
                FileUploadStatusView.SetProgressMessage(
                    AppResources.Status_PreparingDisplay,
                    isVisible: true,
                    announce: true
                );
                FileUploadStatusView.SetFileInfoTooltip(path);

                // Read the file
                var imageData = await File.ReadAllBytesAsync(path);
                var fileName = Path.GetFileName(path);

                // Upload via cloud API
                string cloudApiUrl = ApiConfig.CloudApiBaseUrl;
                // The using declaration disposes the client when control leaves the try block,
                // including on the early return after a failed upload.
                using var cloudClient = new ObnoZaCloudClient(cloudApiUrl, _deviceModel.DeviceId);
                 FileUploadStatusView.SetProgressMessage(
                     string.Format(AppResources.Upload_UploadingFile, fileName),
                     isVisible: true,
                     announce: true
                 );
                var uploadResponse = await cloudClient.UploadImageAsync(imageData, fileName);

                if (!uploadResponse.Success)
                {
                    ReleaseLock();
                    var errorPopup = new InfoPopup(string.Format(AppResources.Upload_FailedUploadImage, uploadResponse.ErrorMessage));
                    this.ShowPopup(errorPopup);
                    return;
                }

                // Use the filename returned by the cloud API (strip trailing delimiters)
                var cloudFileName = (uploadResponse.FileName ?? fileName).TrimEnd(';');

                // Check if device is currently online
                var deviceOnline = _deviceModel.Connected;

                // Only update UI state if device is online and we expect a response
                if (deviceOnline)
                {
                    // Update UI to show switching state
                    FileUploadStatusView.SetProgressMessage(
                        AppResources.FocusSession_SwitchingImage,
                        isVisible: true,
                        announce: true
                    );

                    // Set pending show filename - lock is released when the device confirms the shown picture
                    _pendingShowFileName = cloudFileName;
                }

                // Ask the device to show the uploaded image
                try
                {
                    // Notify the playback coordinator that an image is shown outside the playlist
                    Plugins.PluginPlaybackCoordinator.NotifyExternalImageShown();

                    // Exceptions from the show request are swallowed, so the offline lock release
                    // below still runs.
                    await ObnoZa.Services.DeviceStatusService.Instance.ShowPictureAsync(
                        _deviceModel.DeviceId, cloudFileName);
                }
                catch (Exception)
                {
                    // ignored
                }

                // If device was offline, release lock immediately since there's no confirmation coming
                if (!deviceOnline)
                {
                    // An offline device sends no picture-shown confirmation, so waiting would keep
                    // the lock until the inactivity timeout.
                    ReleaseLock();
                }
            }
            catch (Exception ex)
            {
                // Reached for failures while reading the file, building the client or uploading.
                // Exceptions from the show request never get here because they are caught above.
                ReleaseLock();
                var errorPopup = new InfoPopup(string.Format(AppResources.Upload_ErrorGeneric, ex.Message));
                this.ShowPopup(errorPopup);
            }
        }

        /// <summary>
        /// Cloud devices get a color string built here after global adjustment. Local devices pass
        /// the raw color to the device model, which does its own handling.
        /// </summary>
        private async Task SetLedColor(string hexColor)
        {
            if (_deviceModel == null) return;

            // Use cloud API for cloud-connected devices
            if (_deviceModel.ConnectionType == ConnectionTypeEnum.Cloud && !string.IsNullOrEmpty(_deviceModel.DeviceId))
            {
                // For cloud devices, set the color through the cloud API
                var unadjustedColor = Color.FromArgb(hexColor);
                // Stored before the adjustment because GetAdjustedColor reads the unadjusted color
                // from the model.
                _deviceModel.UnadjustedColor = unadjustedColor;

                // Apply global brightness and color correction
                var adjustedColor = _deviceModel.GetAdjustedColor();

                // Format as RRGGBB hex string (6 chars, 3 bytes)
                int r = (int)(adjustedColor.Red * 255);
                int g = (int)(adjustedColor.Green * 255);
                int b = (int)(adjustedColor.Blue * 255);
                // Each channel runs from 0 to 1 and is scaled to 0 to 255 by truncation, then
                // written as two uppercase hex digits. For example, 1.0, 0.5 and 0.0 give 255, 127
                // and 0, which becomes "FF7F00".
                var colorHex = $"{r:X2}{g:X2}{b:X2}";

                try
                {
                    // Set color via DeviceStatusService
                    await ObnoZa.Services.DeviceStatusService.Instance.SetSolidColorAsync(_deviceModel.DeviceId, colorHex, 127);
                    // Color and LedBits change only when the service call returns without
                    // throwing, while UnadjustedColor was already set above.
                    _deviceModel.Color = adjustedColor;
                    _deviceModel.LedBits = 127; // Keep at default for UI consistency
                }
                catch (Exception)
                {
                    // ignored
                }
            }
            else
            {
                // For local devices, use the original approach
                var color = Color.FromArgb(hexColor);
                // The device model applies the color on its own for non-cloud connections.
                await _deviceModel.SetLedColor(color);
            }
        }

        /// <summary>
        /// Removing each handler before adding it keeps exactly one subscription per event, even
        /// when this runs more than once for the same model.
        /// </summary>
        private void InitDeviceModel(DeviceModel deviceModel)
        {
            // Unsubscribe first to prevent double subscription
            deviceModel.ConnectionStateChanged -= ConnectionStateChanged;
            deviceModel.FileUploadCompleted -= OnFileUploadCompleted;
            deviceModel.FileUploadProgressChanged -= OnFileUploadProgress;
            deviceModel.WritingInStorageChanged -= OnWritingInStorage;
            deviceModel.ShowingPictureReceived -= OnShowingPictureReceived;
            
            // Now subscribe
            deviceModel.ConnectionStateChanged += ConnectionStateChanged;
            deviceModel.FileUploadCompleted += OnFileUploadCompleted;
            deviceModel.FileUploadProgressChanged += OnFileUploadProgress;
            deviceModel.WritingInStorageChanged += OnWritingInStorage;
            deviceModel.ShowingPictureReceived += OnShowingPictureReceived;
            
            // The lock is cleared only when a serial device is attached. Otherwise
            // OperationInProgress keeps its current value.
            if (deviceModel.SerialDevice == null) return;

            OperationInProgress = false;
        }

        /// <summary>
        /// Needs the same model instance given to InitDeviceModel, so its events stop reaching this
        /// page.
        /// </summary>
        private void DeInitDeviceModel(DeviceModel deviceModel)
        {
            deviceModel.ConnectionStateChanged -= ConnectionStateChanged;
            deviceModel.FileUploadCompleted -= OnFileUploadCompleted;
            deviceModel.FileUploadProgressChanged -= OnFileUploadProgress;
            deviceModel.WritingInStorageChanged -= OnWritingInStorage;
            deviceModel.ShowingPictureReceived -= OnShowingPictureReceived;
        }

        /// <summary>
        /// The event can arrive off the UI thread, so the announcement is posted to the main
        /// thread. It reads ConnectionText when it runs, not when the event fires.
        /// </summary>
        private void ConnectionStateChanged(object? sender, bool data)
        {
            if (_deviceModel != null)
            {
                MainThread.BeginInvokeOnMainThread(() => { AccessibilityHelper.SafeAnnounce(_deviceModel.ConnectionText); });
            }
        }

        /// <summary>
        /// Ignores completion events for any file other than the one this page is sending.
        /// </summary>
        private void OnFileUploadCompleted(object? sender, FileUploadFinishedArgs fileUploadFinishedArgs)
        {
            if (fileUploadFinishedArgs.FileName != _playFileName) { return; }

            // With firmware 2 or later, a successful upload is shown at once. With older firmware,
            // or when the version or model is null so the comparison is false, the device first
            // writes the file to storage. The name is kept for OnWritingInStorage, which shows it
            // when writing ends.
            if (_deviceModel?.FirmwareVersionFloat >= 2)
            {
                if (fileUploadFinishedArgs.Success)
                {
                    _deviceModel?.ShowPictureAsync(_playFileName);
                }
            }
            else
            {
                if (fileUploadFinishedArgs.Success)
                {
                    _pendingStorageWriteFileName = _playFileName;
                }

                // Keeps the lock alive while the older firmware writes to storage.
                RestartLockReleaseTimer();
                MainThread.BeginInvokeOnMainThread(() =>
                    {
                        if (fileUploadFinishedArgs.Success)
                        {
                            FileUploadStatusView.SetProgressMessage(
                                AppResources.FocusSession_SavingToDevice,
                                isVisible: true,
                                announce: true);
                        }
                        else
                        {
                            // A failed upload only hides the progress view, and the lock stays
                            // until the inactivity timer fires.
                            FileUploadStatusView.SetProgressVisibility(false);
                        }
                    });
            }
        }

        /// <summary>
        /// Each progress report restarts the inactivity timer, so only a stall in reports lets the
        /// lock time out.
        /// </summary>
        private void OnFileUploadProgress(object? sender, UploadProgressArgs data)
        {
            RestartLockReleaseTimer();

            // The cancel flag is checked only here, so a cancel takes effect at the next progress
            // report. The partial file is then deleted from the device.
            if (_cancelButtonPressed && _deviceModel != null)
            {
                _deviceModel.CancelFileUpload();
                _deviceModel.DeleteFileAsync(data.FileName);
            }
            else
            {
                // The "0" format rounds the percentage to a whole number, so 42.6 is shown as
                // "43".
                MainThread.BeginInvokeOnMainThread(() =>
                    FileUploadStatusView.SetProgressMessage(
                        string.Format(
                            AppResources.FocusSession_UploadingPercent,
                            data.ProgressLevel.ToString("0"),
                            data.FileName,
                            StringUtils.FormatUploadSpeed(data.SpeedBytesPerSecond)),
                        isVisible: true,
                        announce: true));
            }
        }

        /// <summary>
        /// The flag is true while the device writes to storage and false when it finishes. Only a
        /// false report with a pending file name shows the picture. The name is cleared first, so a
        /// repeated false report does not show it twice.
        /// </summary>
        private void OnWritingInStorage(object? sender, bool data)
        {
            RestartLockReleaseTimer();

            if (!data && !string.IsNullOrEmpty(_pendingStorageWriteFileName))
            {
                var fileToShow = _pendingStorageWriteFileName;
                _pendingStorageWriteFileName = null;

                MainThread.BeginInvokeOnMainThread(() =>
                {
                    FileUploadStatusView.SetProgressMessage(
                        AppResources.FocusSession_SwitchingImage,
                        isVisible: true,
                        announce: true);
                    // The switch timer starts before the show request, so a missing confirmation
                    // still ends in ReleaseLock.
                    StartSwitchImageTimer();
                    _deviceModel?.ShowPictureAsync(fileToShow);
                });
            }
        }

        /// <summary>
        /// A serial device confirming any picture ends the current operation: the progress view is
        /// hidden and the lock is released on the main thread. The image-sent event and the review
        /// request fire on every confirmation.
        /// </summary>
        private void OnShowingPictureReceived(object? sender, string pictureName)
        {
            MainThread.BeginInvokeOnMainThread(() =>
                {
                    FileUploadStatusView.SetProgressVisibility(false);
                    ReleaseLock();
                });

            // Track when an image is sent to the device
            AnalyticsClient.Instance.FireAndForgetSendEvent("/Designs", "image-sent-to-device");

            // Request app review after showing an image
            ObnoZa.Services.AppReviewService.TryRequestReviewAsync();
        }

        /// <summary>
        /// Restarts the lock release timer. Called when upload activity occurs.
        /// </summary>
        private void RestartLockReleaseTimer()
        {
            // The lock is set at once on the calling thread, while the timer is rebuilt on the
            // main thread. Each call replaces the previous timer, so the timeout counts from the
            // most recent activity.
            OperationInProgress = true;

            MainThread.BeginInvokeOnMainThread(() =>
            {
                StopLockReleaseTimer();

                if (Application.Current != null)
                {
                    // Without a current Application the field stays null after the stop above, so
                    // no timeout runs and only ReleaseLock clears the lock.
                    _lockReleaseTimer = Application.Current.Dispatcher.CreateTimer();
                }

                if (_lockReleaseTimer is null)
                {
                    return;
                }

                _lockReleaseTimer.Interval = TimeSpan.FromSeconds(LockReleaseTimeoutSeconds);
                _lockReleaseTimer.Tick += (_, _) =>
                {
                    // The tick clears only the lock and the progress view, and leaves
                    // _pendingShowFileName and the switch timer as they are.
                    OperationInProgress = false;
                    _lockReleaseTimer?.Stop();
                    FileUploadStatusView.SetProgressVisibility(false);
                };
                _lockReleaseTimer.Start();
            });
        }

        /// <summary>
        /// Nulling the field lets ReleaseLock and RestartLockReleaseTimer call this again without
        /// effect.
        /// </summary>
        private void StopLockReleaseTimer()
        {
            if (_lockReleaseTimer is null)
            {
                return;
            }

            _lockReleaseTimer.Stop();
            _lockReleaseTimer = null;
        }

        /// <summary>
        /// Clears the lock, the pending cloud file name and both timers at once on the calling
        /// thread. Only the view update is posted to the main thread.
        /// </summary>
        private void ReleaseLock()
        {
            OperationInProgress = false;
            _pendingShowFileName = null;
            StopLockReleaseTimer();
            StopSwitchImageTimer();
            MainThread.BeginInvokeOnMainThread(() =>
            {
                FileUploadStatusView.SetProgressVisibility(false);
            });
        }

        /// <summary>
        /// Unlike RestartLockReleaseTimer, this builds the timer on the calling thread. In
        /// OnWritingInStorage it already runs inside a main-thread callback.
        /// </summary>
        private void StartSwitchImageTimer()
        {
            StopSwitchImageTimer();

            if (Application.Current != null)
            {
                _switchImageTimeoutTimer = Application.Current.Dispatcher.CreateTimer();
            }

            if (_switchImageTimeoutTimer is null)
            {
                return;
            }

            _switchImageTimeoutTimer.Interval = TimeSpan.FromSeconds(ImageSwitchTimeoutSeconds);
            _switchImageTimeoutTimer.Tick += (_, _) =>
            {
                ReleaseLock();
                _switchImageTimeoutTimer?.Stop();
            };
            _switchImageTimeoutTimer.Start();
        }

        private void StopSwitchImageTimer()
        {
            if (_switchImageTimeoutTimer is null)
            {
                return;
            }

            _switchImageTimeoutTimer.Stop();
            _switchImageTimeoutTimer = null;
        }

        /// <summary>
        /// Tapping the info area starts the same add-new flow as the create-new tile.
        /// </summary>
        private void CustomInfoArea_OnTapped(object sender, TappedEventArgs e)
        {
            OnAddNewItem();
        }

        /// <summary>
        /// Drops reported by the reorder component go through the same ReorderDesign path as touch
        /// drops.
        /// </summary>
        private void OnDesignDropped(object sender, ObnoZa.Components.DesignReorderEventArgs e)
        {
            ReorderDesign(e.DraggedItem, e.TargetItem);
        }

        /// <summary>
        /// Puts the dragged design under the "DraggedDesign" key, which OnMobileDrop reads back.
        /// </summary>
        private void OnMobileDragStarting(object sender, DragStartingEventArgs e)
        {
            if (sender is Element element && element.BindingContext is Model.DataModel.ObnoZaImageModel item)
            {
                e.Data.Properties["DraggedDesign"] = item;
            }
        }

        private void OnMobileDragOver(object sender, DragEventArgs e)
        {
            // The drag is accepted as a copy so that the drop event fires on the target.
            e.AcceptedOperation = DataPackageOperation.Copy;
        }

        private void OnMobileDrop(object sender, DropEventArgs e)
        {
            if (e.Data.Properties.TryGetValue("DraggedDesign", out var data) && data is Model.DataModel.ObnoZaImageModel draggedItem)
            {
                if (sender is Element element && element.BindingContext is Model.DataModel.ObnoZaImageModel targetItem)
                {
                    // Dropping a design onto itself changes nothing.
                    if (draggedItem == targetItem) return;
                    
                    ReorderDesign(draggedItem, targetItem);
                }
            }
        }

        /// <summary>
        /// Indexes come from the full saved list, not the filtered view, so a design dropped during
        /// a search lands at the target's position in the full list. For example, dragging A onto C
        /// in [A,B,C,D] runs Move(0,2) and gives [B,C,A,D]. The list is then saved and the gallery
        /// rebuilt.
        /// </summary>
        private void ReorderDesign(Model.DataModel.ObnoZaImageModel draggedItem, Model.DataModel.ObnoZaImageModel targetItem)
        {
            if (draggedItem.IsFirstItem || targetItem.IsFirstItem) return;

            // We operate directly on the master list in UserSettings
            var masterList = UserSettings.Instance.DesignsImageList;

            var oldIndex = masterList.IndexOf(draggedItem);
            var newIndex = masterList.IndexOf(targetItem);

            // An item missing from the saved list has index -1 and is ignored. The create-new tile
            // is already excluded above.
            if (oldIndex < 0 || newIndex < 0 || oldIndex == newIndex) return;

            masterList.Move(oldIndex, newIndex);

            // Save changes to disk/preferences
            UserSettings.Instance.SaveDesignsImageList();

            // Refresh the gallery
            UpdateDesignsWithCreateNewButton();
        }

        /// <summary>
        /// Handles cloud download state for this page's device only. While downloading, a status
        /// message is shown. When the download ends, the pending name is cleared and the lock
        /// released without waiting for OnDevicePictureShown, and the image-sent event is fired.
        /// </summary>
        private void OnDeviceDownloadStateChanged(object? sender, ObnoZa.Services.DeviceDownloadStateEventArgs e)
        {
            if (_deviceModel == null || _deviceModel.DeviceId != e.DeviceId)
                return;

            // Clear pending show filename if upload completed without a sync command
            if (!e.IsDownloading)
                _pendingShowFileName = null;

            // Download events can arrive off the UI thread, so the view and lock updates run on
            // the main thread.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                if (e.IsDownloading)
                {
                    FileUploadStatusView.SetProgressMessage(
                        AppResources.Upload_DeviceDownloading,
                        isVisible: true,
                        announce: true);
                }
                else
                {
                    // Hide progress immediately - don't wait for sync
                    FileUploadStatusView.SetProgressVisibility(false);
                    ReleaseLock();
                    AnalyticsClient.Instance.FireAndForgetSendEvent("/Designs", "image-sent-to-device");
                    ObnoZa.Services.AppReviewService.TryRequestReviewAsync();
                }
            });
        }

        /// <summary>
        /// A cloud picture-shown event ends the operation only while the lock is held and the file
        /// name equals _pendingShowFileName, ignoring case, so "logo.png" matches "LOGO.PNG". Any
        /// other picture the device shows is ignored here.
        /// </summary>
        private void OnDevicePictureShown(object? sender, ObnoZa.Services.DevicePictureShownEventArgs e)
        {
            if (_deviceModel == null || _deviceModel.DeviceId != e.DeviceId)
                return;

            // Only release lock if this is the picture we're waiting for
            if (!OperationInProgress)
                return;

            if (string.IsNullOrEmpty(_pendingShowFileName) ||
                !string.Equals(e.Filename, _pendingShowFileName, StringComparison.OrdinalIgnoreCase))
                return;

            MainThread.BeginInvokeOnMainThread(() =>
            {
                FileUploadStatusView.SetProgressVisibility(false);
                ReleaseLock();
                AnalyticsClient.Instance.FireAndForgetSendEvent("/Designs", "image-sent-to-device");
                ObnoZa.Services.AppReviewService.TryRequestReviewAsync();
            });
        }
    }
}
