/*
 * Downloads an image from a URL into the app cache, formats it for the device, picks an LED color,
 * and then either hands it to a cloud-connected device through a cloud client and the status
 * service or sends it to a directly connected device, reusing a stored copy when name and size
 * match. The `_operationInProgress` busy flag is set while this work runs. It is cleared by
 * `ReleaseLock`, by terminal device events, or by the lock-release watchdog when no activity
 * restarts it in time. Device events for upload progress, upload completion, storage writes,
 * download state and picture shown move the progress panel forward and finally hide it.
 * Cancellation flows from the cancel button through the shared `_operationCts` and the
 * `_cancelButtonPressed` flag.
 */
using System.Diagnostics;
using ObnoZa.Components;
using ObnoZa.Lib;
using ObnoZa.Lib.Util.DevEventArgs;
using ObnoZa.Model.DataModel;
using ObnoZa.Model.Enum;
using ObnoZa.Popups;
using ObnoZa.Resources.Strings;
using ObnoZa.Services;
using Color = Microsoft.Maui.Graphics.Color;
using CommunityToolkit.Maui.Extensions;
using ObnoZa.Utils;
using ObnoZa.Utils.Analytics;


namespace ObnoZa.Pages;

public partial class OnlineGalleryPage : ContentPage
{
    /// <summary>
    /// Because this method is async void, callers cannot await it. Its own catch blocks are where
    /// failures end up, and they release the lock and hide the progress panel so the page is not
    /// left busy.
    /// </summary>
    private async void UploadAndDisplayImageFromUrlAsync(string url)
    {
        try
        {
            _operationInProgress = true;
            // Resetting the cancel flag matters because `OnFileUploadProgress` aborts any device
            // upload while it is set, which would kill this new upload after an earlier cancel.
            _cancelButtonPressed = false;

            // Cancel any previous operation
            _operationCts?.Cancel();
            // The cancel button cancels whichever source is stored here, so each run gets a fresh
            // one.
            _operationCts = new CancellationTokenSource();

            var ct = _operationCts.Token;

            // Restart the timeout timer (in case device is locked for contition checks)
            RestartLockReleaseTimer();

            // After awaits the method may resume off the UI thread, so every progress-panel update
            // is marshalled to the main thread.
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                ProgressStatus.ShowCancelButton = true;
                ProgressStatus.ContentAlignment = LayoutOptions.End;
                ProgressStatus.SetProgressMessage(AppResources.Progress_Downloading, true, true);
            });

            // Get filename from URL
            var fileName = Path.GetFileName(url);
            // The shortened name is also the name used in the cache and on device storage. For
            // example, `holiday_photo_from_summer_trip.png` becomes `holiday_photo_from_s.png`,
            // and URLs sharing those first 20 characters and extension map to the same name.
            var nameWithoutExt = Path.GetFileNameWithoutExtension(fileName);
            var ext = Path.GetExtension(fileName);

            // Truncate filename if it is too long
            if (nameWithoutExt.Length > 20)
                fileName = nameWithoutExt.Substring(0, 20) + ext;

            // Create a temp file path
            var tempPath = Path.Combine(FileSystem.Current.CacheDirectory, fileName);

            // Download the image manually with cancellation support
            using (var httpClient = new HttpClient())
            {
                // Cancellation makes `GetAsync` or `CopyToAsync` throw, which lands in the
                // `OperationCanceledException` catch below.
                var response = await httpClient.GetAsync(url, ct);
                // A non-success status ends the run here: the lock is released and the numeric
                // status code is shown in a popup.
                if (response.IsSuccessStatusCode)
                {
                    // Restart the timeout timer (in case device is locked for contition checks)
                    RestartLockReleaseTimer();

                    // `FileMode.Create` overwrites any earlier cache file of the same name. The
                    // stream is disposed when this if-block ends, so the file is closed before
                    // `FormatImageForDevice` reads it.
                    using var fileStream = new FileStream(tempPath, FileMode.Create);
                    await response.Content.CopyToAsync(fileStream, ct);

                    await MainThread.InvokeOnMainThreadAsync(() =>
                    {
                        ProgressStatus.SetProgressMessage(AppResources.Progress_Preparing, true, true);
                    });
                }
                else
                {
                    // Error
                    ReleaseLock();
                    await MainThread.InvokeOnMainThreadAsync(() =>
                    {
                        ProgressStatus.SetProgressVisibility(false);
                        var errorPopup = new InfoPopup(string.Format(AppResources.Upload_FailedDownloadImage, (int)response.StatusCode));
                        this.ShowPopup(errorPopup);
                    });
                    return;
                }
            }

            // The cancel button has already hidden the panel and released the lock, so a cancelled
            // run simply returns.
            if (ct.IsCancellationRequested) return;

            // Auto-format/crop image for display
            var formattedPath = await FormatImageForDevice(tempPath);
            // When formatting yields no path, the downloaded file is used unchanged.
            if (!string.IsNullOrEmpty(formattedPath))
            {
                fileName = Path.GetFileName(formattedPath);
                tempPath = formattedPath;
            }

            // If cancel was pressed, return
            if (ct.IsCancellationRequested) return;

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                ProgressStatus.SetFileInfoTooltip(tempPath);
            });

            // Default color: black
            Color color = Colors.Black;
            // Try to extract color=xxxxxx from query string (if present)
            try
            {
                // `new Uri` throws on a relative or malformed URL, and the empty catch keeps the
                // default color. Example: `?color=%23FF8800` unescapes to `#FF8800`, giving R=255,
                // G=136, B=0 and so (1.0, 0.533, 0.0, 1.0).
                var query = new Uri(url).Query;
                if (!string.IsNullOrWhiteSpace(query))
                {
                    if (query.StartsWith("?"))
                        query = query.Substring(1);

                    // Empty segments such as those from `a=1&&color=...` are dropped before
                    // key/value splitting.
                    foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
                    {
                        var kv = pair.Split('=', 2);
                        if (kv.Length == 2 && kv[0].Equals("color", StringComparison.OrdinalIgnoreCase))
                        {
                            var colorValue = Uri.UnescapeDataString(kv[1]);
                            // Only the six-digit `#RRGGBB` form is accepted; `#F80` or a value
                            // without `#` leaves the color black.
                            if (!string.IsNullOrEmpty(colorValue) && colorValue.StartsWith("#") && colorValue.Length == 7)
                            {
                                var c = System.Drawing.ColorTranslator.FromHtml(colorValue);
                                color = Color.FromRgba(c.R / 255f, c.G / 255f, c.B / 255f, 1f);
                            }
                            // The first `color` key ends the search even when its value was
                            // rejected.
                            break;
                        }
                    }
                }
            }
            catch
            {
                // ignore parse failures, keep default
            }

            // If no explicit color, use dominant color of image
            if (color == Colors.Black)
                color = ColorUtils.GetDominantColor(tempPath);


            // The whole device dispatch runs on the main thread and is awaited, so the outer catch
            // blocks also see exceptions thrown in it.
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                // Restart the timeout timer (in case device is locked for contition checks)
                RestartLockReleaseTimer();

                // Represent main field text for active page
                _playFileName = fileName;

                // For cloud devices, upload image to cloud service and set device to cloud mode
                if (_deviceModel?.ConnectionType == ConnectionTypeEnum.Cloud && !string.IsNullOrEmpty(_deviceModel.DeviceId))
                {
                    // Upload and set to display
                    await UploadAndDisplayImageCloud(tempPath, fileName, color, ct);
                    // This return only leaves the lambda. The cloud method decides on its own when
                    // to release the lock.
                    return;
                }

                if (_deviceModel == null || _deviceModel.IsDeviceConnected == false)
                {
                    ReleaseLock();

                    // Error: no device selected
                    ProgressStatus.SetProgressVisibility(false);
                    var errorPopup = new InfoPopup(AppResources.Error_ActivationFailed);
                    this.ShowPopup(errorPopup);
                    return;
                }

                // The LED color is sent before any file transfer or image switch.
                await _deviceModel.SetLedColor(color);

                // Check if the same file is already on device
                if (await _deviceModel.FileExistsInDeviceStorageAsync(fileName))
                {
                    var LocalFileSize = new FileInfo(tempPath).Length;
                    var existingFileSize = _deviceModel.GetFileInfo(fileName)?.Size;

                    // Example: local 48,213 bytes against 48,213 on the device means switch
                    // without uploading. When `GetFileInfo` returns null, the nullable comparison
                    // is false and the file is uploaded.
                    if (LocalFileSize == existingFileSize)    // same size and name: switch image, no flash
                    {
                        ProgressStatus.SetProgressMessage(AppResources.FocusSession_SwitchingImage, true, true);

                        await _deviceModel.ShowPictureAsync(fileName);      // switch image
                        // The lock stays held until `OnShowingPictureReceived` or this timer
                        // releases it.
                        StartSwitchImageTimer();
                        return;
                    }
                    else    // same file name, but different content: upload new
                    {
                        // Completion arrives through `OnFileUploadCompleted`. Until then, progress
                        // events keep restarting the watchdog.
                        await _deviceModel.SendNewFileAsync(tempPath);   // Upload new file
                    }
                }
                else    // new file
                {
                    await _deviceModel.SendNewFileAsync(tempPath);   // Upload new file
                }
            });

        }
        catch (OperationCanceledException)
        {
            // Cancel pressed: release lock and revert UI
            ReleaseLock();
            // Reached when the download or copy is cancelled. The panel is hidden again here even
            // though the cancel handler already hid it.
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                ProgressStatus.SetProgressVisibility(false);
            });
        }
        catch (Exception ex)
        {
            // The failure is reported to Sentry before the lock is released and the message is
            // shown.
            Utils.SentryHelper.CaptureManualException(ex, "Online gallery image download failed", true, "continue");
            // Error: release lock and revert UI
            ReleaseLock();
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                ProgressStatus.SetProgressVisibility(false);
                var errorPopup = new InfoPopup(string.Format(AppResources.Upload_FailedDownloadImageError, ex.Message));
                this.ShowPopup(errorPopup);
            });
        }

        // Runs only when the method reaches its end. The early returns after a failed download or
        // a cancellation skip it, while returns inside the main-thread lambda only leave the
        // lambda.
        AnalyticsClient.Instance.FireAndForgetSendEvent("/OnlineGallery", "download-and-display-clicked");
    }

    /// <summary>
    /// Uploads the file bytes to the cloud service, then starts the show-picture request and, when
    /// a non-black color was picked, a solid-color request as background tasks. For an online
    /// device, the lock is held until `OnDevicePictureShown`, `OnDeviceDownloadStateChanged` or the
    /// watchdog releases it. For an offline device, it is released at the end.
    /// </summary>
    private async Task UploadAndDisplayImageCloud(string tempPath, string fileName, Color color, CancellationToken ct = default)
    {
        // The caller invokes this inside a main-thread lambda, so UI calls here run on the main
        // thread without marshalling.
        if (_deviceModel == null || string.IsNullOrEmpty(_deviceModel.DeviceId))
        {
            ReleaseLock();
            ProgressStatus.SetProgressVisibility(false);
            var infoPopup = new InfoPopup(AppResources.Upload_CannotActivateNoDeviceId);
            this.ShowPopup(infoPopup);
            return;
        }

        try
        {
            // The whole image is read into memory for the upload.
            var imageData = await File.ReadAllBytesAsync(tempPath, ct);
            
            using var cloudClient = new ObnoZaCloudClient(ApiConfig.CloudApiBaseUrl, _deviceModel.DeviceId);
            // Cancellation thrown here or below is caught by this method's general catch, which
            // shows the generic error popup.
            ct.ThrowIfCancellationRequested();
            
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                ProgressStatus.SetProgressMessage(
                    string.Format(AppResources.Upload_UploadingFile, fileName), 
                    true, 
                    true);
            });
            
            var uploadResult = await cloudClient.UploadImageAsync(imageData, fileName);
            
            if (!uploadResult.Success)
            {
                ReleaseLock();
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    ProgressStatus.SetProgressVisibility(false);
                    var errorPopup = new InfoPopup(string.Format(AppResources.Upload_FailedUploadImage, uploadResult.ErrorMessage));
                    this.ShowPopup(errorPopup);
                });
                return;
            }

            ct.ThrowIfCancellationRequested();

            // The server-returned name is preferred over the local one, and trailing semicolons
            // are stripped; `img.png;;` becomes `img.png`.
            var cleanFileName = (uploadResult.FileName ?? fileName).TrimEnd(';');
            // The device id and online state are copied now, so the background tasks do not read
            // `_deviceModel` later, after it may have changed.
            var showDeviceId = _deviceModel.DeviceId;
            var deviceOnline = _deviceModel.Connected;

            if (deviceOnline)
            {
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    ProgressStatus.SetProgressMessage(AppResources.FocusSession_SwitchingImage, true, true);
                });
                // `OnDevicePictureShown` releases the lock only when the reported file name
                // matches this value. An offline device gets no pending name.
                _pendingShowFileName = cleanFileName;
            }

            // Fire-and-forget: the show request is not awaited, and its exceptions go only to
            // debug output.
            _ = Task.Run(async () =>
            {
                try
                {
                    await DeviceStatusService.Instance.ShowPictureReliablyAsync(showDeviceId, cleanFileName);
                }
                catch (Exception e)
                {
                    Debug.WriteLine(e);
                }
            });

            if (color != Colors.Black && _deviceModel != null)
            {
                var deviceId = _deviceModel.DeviceId;
                var deviceModel = _deviceModel;
                _deviceModel.UnadjustedColor = color;
                var adjustedColor = _deviceModel.GetAdjustedColor();
                // Hex is built without `#` from truncated channel values. For example, adjusted
                // (1.0, 0.5, 0.0) gives 255, 127 and 0, so the result is `FF7F00`.
                var adjustedHex = $"{(int)(adjustedColor.Red * 255):X2}{(int)(adjustedColor.Green * 255):X2}{(int)(adjustedColor.Blue * 255):X2}";
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await DeviceStatusService.Instance.SetSolidColorAsync(deviceId, adjustedHex);
                        // `LastSentColor` is recorded only after the service call returns without
                        // throwing.
                        deviceModel.LastSentColor = color;
                    }
                    catch (Exception e)
                    {
                        Debug.WriteLine(e);
                    }
                });
            }

            // No show confirmation is expected from an offline device, so the busy state ends
            // immediately.
            if (!deviceOnline)
            {
                ReleaseLock();
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    ProgressStatus.SetProgressVisibility(false);
                });
            }
            
        }
        catch (Exception ex)
        {
            // Catches every failure, including cancellation, releases the lock and shows the
            // message.
            ReleaseLock();
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                ProgressStatus.SetProgressVisibility(false);
                var errorPopup = new InfoPopup(string.Format(AppResources.Upload_ErrorGeneric, ex.Message));
                this.ShowPopup(errorPopup);
            });
        }
    }

    /// <summary>
    /// Sets the flag so the next upload-progress event cancels the device transfer and deletes the
    /// partial file. It also cancels the download token and frees the page immediately.
    /// </summary>
    private void OnCancelButtonPressed(object sender, EventArgs e)
    { 
        _cancelButtonPressed = true;
        _operationCts?.Cancel();
        ReleaseLock();
        ProgressStatus.SetProgressVisibility(false);
    }

    /// <summary>
    /// Watchdog that clears the busy flag after `LockReleaseTimeoutSeconds` without another
    /// restart. Each progress or storage event restarts it, so the timeout counts from the last
    /// activity. Its tick does not hide the progress panel.
    /// </summary>
    private void RestartLockReleaseTimer()
    {
        _operationInProgress = true;
        MainThread.BeginInvokeOnMainThread(() =>
        {
            StopLockReleaseTimer();
            // Without a current application no timer is created, and the busy flag stays set until
            // `ReleaseLock`.
            _lockReleaseTimer = Application.Current?.Dispatcher.CreateTimer();
            if (_lockReleaseTimer == null)
                return;
            _lockReleaseTimer.Interval = TimeSpan.FromSeconds(LockReleaseTimeoutSeconds);
            _lockReleaseTimer.Tick += (_, _) =>
            {
                _operationInProgress = false;
                _lockReleaseTimer?.Stop();
            };
            _lockReleaseTimer.Start();
        });
    }

    private void StopLockReleaseTimer()
    {
        if (_lockReleaseTimer == null)
            return;
        _lockReleaseTimer.Stop();
        // Clearing the field lets the next restart begin from scratch and turns the tick's
        // `_lockReleaseTimer?.Stop()` into a no-op.
        _lockReleaseTimer = null;
    }

    /// <summary>
    /// Common exit for every terminal path: clears the busy flag and the pending cloud show name
    /// and stops both timers. Repeated calls are harmless because the stop methods return early on
    /// null.
    /// </summary>
    private void ReleaseLock()
    {
        _operationInProgress = false;
        _pendingShowFileName = null;
        StopLockReleaseTimer();
        StopSwitchImageTimer();
    }

    /// <summary>
    /// Fallback for when the device never reports the shown picture. After
    /// `ImageSwitchTimeoutSeconds` it hides the panel and releases the lock.
    /// </summary>
    private void StartSwitchImageTimer()
    {
        StopSwitchImageTimer();
        _switchImageTimeoutTimer = Application.Current?.Dispatcher.CreateTimer();
        if (_switchImageTimeoutTimer != null)
        {
            _switchImageTimeoutTimer.Interval = TimeSpan.FromSeconds(ImageSwitchTimeoutSeconds);
            _switchImageTimeoutTimer.Tick += (_, _) =>
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    ProgressStatus.SetProgressVisibility(false);
                    ReleaseLock();
                });
                _switchImageTimeoutTimer?.Stop();
            };
            _switchImageTimeoutTimer.Start();
        }
    }

    private void StopSwitchImageTimer()
    {
        if (_switchImageTimeoutTimer == null)
            return;
        _switchImageTimeoutTimer.Stop();
        _switchImageTimeoutTimer = null;
    }

    #region Device Interaction

    private void InitDeviceModel(DeviceModel deviceModel)
    {
        // Removing the handlers before adding them keeps repeated calls from registering each
        // handler twice.
        deviceModel.ConnectionStateChanged -= ConnectionStateChanged;
        deviceModel.FileUploadCompleted -= OnFileUploadCompleted;
        deviceModel.FileUploadProgressChanged -= OnFileUploadProgress;
        deviceModel.WritingInStorageChanged -= OnWritingInStorage;
        deviceModel.ShowingPictureReceived -= OnShowingPictureReceived;
        deviceModel.ConnectionStateChanged += ConnectionStateChanged;
        deviceModel.FileUploadCompleted += OnFileUploadCompleted;
        deviceModel.FileUploadProgressChanged += OnFileUploadProgress;
        deviceModel.WritingInStorageChanged += OnWritingInStorage;
        deviceModel.ShowingPictureReceived += OnShowingPictureReceived;
        _operationInProgress = false;
    }
    
    private void DeInitDeviceModel(DeviceModel deviceModel)
    {
        deviceModel.ConnectionStateChanged -= ConnectionStateChanged;
        deviceModel.FileUploadCompleted -= OnFileUploadCompleted;
        deviceModel.FileUploadProgressChanged -= OnFileUploadProgress;
        deviceModel.WritingInStorageChanged -= OnWritingInStorage;
        deviceModel.ShowingPictureReceived -= OnShowingPictureReceived;
    }

    /// <summary>
    /// Announces the model's connection text for screen readers whenever the connection state
    /// changes.
    /// </summary>
    private void ConnectionStateChanged(object? sender, bool data)
    {
        if (_deviceModel != null)
            AccessibilityHelper.SafeAnnounce(_deviceModel.ConnectionText);
    }

    /// <summary>
    /// Firmware 2.0 or newer is told to show the picture right after a successful upload, for
    /// example on 2.1. Older firmware, such as 1.8, keeps the name in
    /// `_pendingStorageWriteFileName` and shows it only when `OnWritingInStorage` reports the write
    /// finished. A failed upload on older firmware ends the operation.
    /// </summary>
    private void OnFileUploadCompleted(object? sender, FileUploadFinishedArgs fileUploadFinishedArgs)
    {
        if (_deviceModel == null)
            return;
        // Completion events for files other than the one this page started are ignored.
        if (fileUploadFinishedArgs.FileName != _playFileName)
            return;

        if (_deviceModel.FirmwareVersionFloat >= 2.0d)
        {
            if (fileUploadFinishedArgs.Success)
                _deviceModel.ShowPictureAsync(_playFileName);
        }
        else
        {
            if (!fileUploadFinishedArgs.Success)
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    ProgressStatus.SetProgressVisibility(false);
                    ReleaseLock();
                });
                return;
            }
            // Defer showing the picture until device confirms storage write is finished
            _pendingStorageWriteFileName = _playFileName;
            // Keep busy panel until storage write completes; watchdog extends timeout while "writing in storage" arrives
            RestartLockReleaseTimer();
            MainThread.BeginInvokeOnMainThread(() =>
            {
                ProgressStatus.SetProgressMessage(
                    AppResources.Progress_Saving, 
                    true, 
                    true);
            });
        }
        
    }

    /// <summary>
    /// Each progress event restarts the watchdog, so a long but active upload keeps the lock.
    /// Example: `ProgressLevel` 42.6 formats as `43` in the message.
    /// </summary>
    private void OnFileUploadProgress(object? sender, UploadProgressArgs data)
    {
        RestartLockReleaseTimer();
        
        // After a cancel, the first progress event stops the device transfer and deletes the
        // partial file instead of updating the panel.
        if (_cancelButtonPressed && _deviceModel != null)
        {
            _deviceModel.CancelFileUpload();
            _deviceModel.DeleteFileAsync(data.FileName);
            return;
        }
        
        var uploadFileName = data.FileName;
        
        MainThread.BeginInvokeOnMainThread(() =>
        {
            ProgressStatus.SetProgressMessage(
                string.Format(AppResources.Progress_UploadingToDevice, 
                    data.ProgressLevel.ToString("0"), 
                    uploadFileName,
                    StringUtils.FormatUploadSpeed(data.SpeedBytesPerSecond)), 
                true,
                true);
        });
        
        
    }

    /// <summary>
    /// Every storage-write event restarts the watchdog. Only the transition to not-writing with a
    /// pending name triggers the show.
    /// </summary>
    private void OnWritingInStorage(object? sender, bool data)
    {
        RestartLockReleaseTimer();

        if (!data && !string.IsNullOrEmpty(_pendingStorageWriteFileName))
        {
            // The pending name is cleared before posting, so a repeated not-writing event does not
            // show the picture twice.
            var fileToShow = _pendingStorageWriteFileName;
            _pendingStorageWriteFileName = null;
            MainThread.BeginInvokeOnMainThread(() =>
            {
                ProgressStatus.SetProgressMessage(AppResources.FocusSession_SwitchingImage, true, true);
                _deviceModel?.ShowPictureAsync(fileToShow);
                StartSwitchImageTimer();
            });
        }
    }

    /// <summary>
    /// Any picture-shown report ends the operation; the reported name is not compared.
    /// </summary>
    private void OnShowingPictureReceived(object? sender, string pictureName)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            ProgressStatus.SetProgressVisibility(false);
            ReleaseLock();
        });
    }

    /// <summary>Show progress only for the device we activated. Hide to READY when the download ends.</summary>
    private void OnDeviceDownloadStateChanged(object? sender, DeviceDownloadStateEventArgs e)
    {
        // Events for other devices are ignored.
        if (_deviceModel == null || _deviceModel.DeviceId != e.DeviceId)
            return;
        // Clearing the pending name when the download ends means a later picture-shown event
        // cannot match and release the lock a second time.
        if (!e.IsDownloading)
            _pendingShowFileName = null;
        MainThread.BeginInvokeOnMainThread(() =>
        {
            if (e.IsDownloading)
                ProgressStatus.SetProgressMessage(AppResources.Upload_DeviceDownloading, true, true);
            else
            {
                ProgressStatus.SetProgressVisibility(false);
                ReleaseLock();
            }
        });
    }

    /// <summary>Terminal state from status API: show-picture completed. Hide to READY only when we had an activation and filename matches.</summary>
    private void OnDevicePictureShown(object? sender, DevicePictureShownEventArgs e)
    {
        // Releases only when the event is for this device, an operation is still running, and the
        // name matches the pending one ignoring case; `img.png` matches `IMG.PNG`.
        if (_deviceModel == null || _deviceModel.DeviceId != e.DeviceId)
            return;
        if (!_operationInProgress)
            return;
        if (string.IsNullOrEmpty(_pendingShowFileName) || !string.Equals(e.Filename, _pendingShowFileName, StringComparison.OrdinalIgnoreCase))
            return;
        MainThread.BeginInvokeOnMainThread(() =>
        {
            ProgressStatus.SetProgressVisibility(false);
            ReleaseLock();
        });
    }

    #endregion
}
