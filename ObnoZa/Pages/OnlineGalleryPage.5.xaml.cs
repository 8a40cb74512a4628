/*
 * This partial page code does three jobs: it refreshes localized texts and reloads the gif,
 * sticker and clip sections, it sends a solid color to the device in the background, and it turns
 * an online image into a saved design. The save flow downloads the image with a cancellable token,
 * reformats it, picks a color, saves it through _designModel and shows a popup. It restarts the
 * lock release timer at each stage so the page lock does not expire mid-operation. The exception
 * paths and the HTTP-failure path call ReleaseLock and hide the progress view.
 */
using ObnoZa.Controls;
using ObnoZa.Lib.Models;
using ObnoZa.Model.DataModel;
using ObnoZa.Model.Device;
using ObnoZa.Model.Enum;
using ObnoZa.Model.Util;
using ObnoZa.Popups;
using ObnoZa.Resources.Strings;
using ObnoZa.Services;
using ObnoZa.Utils;
using ObnoZa.Utils.Analytics;
using CommunityToolkit.Maui.Extensions;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using System.Collections.ObjectModel;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;


namespace ObnoZa.Pages;

[QueryProperty(nameof(Port), "port")]
public partial class OnlineGalleryPage : ContentPage
{
    /// <summary>
    /// Each save run cancels and replaces this source. Its token reaches the HTTP download and the
    /// content copy, and it is also checked after download and after formatting.
    /// </summary>
    private CancellationTokenSource? _operationCts;
    /// <summary>
    /// Set to true, together with clearing _cancelButtonPressed, at the start of each save run.
    /// </summary>
    private bool _operationInProgress = false;
    private bool _cancelButtonPressed = false;
    private int _lockReleaseSecondsRemaining;

    /// <summary>
    /// Refresh UI translations for labels/buttons and refresh visible Klipy sections.
    /// </summary>
    public void RefreshKlipySections()
    {
        // The outer catch swallows any failure in the label updates. Each section has its own try,
        // so one failing section does not stop the others from refreshing.
        try
        {
            // Update localized label and button texts
            msgLabel.Text = AppResources.LocalAdminERP_Robot_Text;
            uploadButton.Text = AppResources.Gallery_SendImageButton;
            downloadAndDisplayButton.Text = AppResources.Gallery_DownloadDisplayButton;
            ProgressStatus.SetProgressVisibility(false);

            // Rebind each Klipy section and refresh content
            try { GifSectionsMenuBindData(); } catch { }
            try { StickerSectionsMenuBindData(); } catch { }
            try { ClipSectionsMenuBindData(); } catch { }
            try
            {
                RestoreKlipyUi(_gifState);
                // The regex " ." removes every space plus the character after it, so a label "dogs
                // ab" gives the query "dogsb". Results are fetched again only while the saved page
                // is below 2; deeper pages are just restored from state. The returned task is
                // discarded.
                if (_gifState.Page < 2) _ = LoadKlipyResultAsync(KlipyImageType.Gif, Regex.Replace(GifMessageLabel.Text, " .", ""), _gifState.Page);
            }
            catch { }
            try
            {
                RestoreKlipyUi(_stickerState);
                if (_stickerState.Page < 2) _ = LoadKlipyResultAsync(KlipyImageType.Sticker, Regex.Replace(StickerMessageLabel.Text, " .", ""), _stickerState.Page);
            }
            catch { }
            try
            {
                RestoreKlipyUi(_clipState);
                if (_clipState.Page < 2) _ = LoadKlipyResultAsync(KlipyImageType.Clip, Regex.Replace(ClipMessageLabel.Text, " .", ""), _clipState.Page);
            }
            catch { }
        }
        catch { }
    }

    /// <summary>
    /// Captures the id, hex, color and model reference before starting the background task, so the
    /// send uses the values present at call time. The method has no await of its own, so the caller
    /// gets a completed task at once.
    /// </summary>
    private async Task SendToDeviceAsync()
    {
        var deviceId = _deviceModel.DeviceId;
        var adjustedHex = _deviceModel.ColorHex;
        var adjustedColor = _deviceModel.Color;
        var deviceModel = _deviceModel;

        // Fire and forget: never block/await, the page lock releases via timeout
        _ = Task.Run(async () =>
        {
            // Nothing awaits this task, so every exception is swallowed here rather than left
            // unobserved.
            try
            {
                // Try to set solid color and wait for confirmation
                bool success = await DeviceStatusService.Instance.SetSolidColorReliablyAsync(
                    deviceId,
                    adjustedHex,
                    127);

                // Only update if we got confirmation from device
                if (success)
                {
                    // Model properties change only after the device confirms, and the change is
                    // marshalled to the main thread. LedBits is set to the same 127 that was sent.
                    await MainThread.InvokeOnMainThreadAsync(() =>
                    {
                        deviceModel.Color = adjustedColor;
                        deviceModel.LedBits = 127;
                    });
                }
            }
            catch (Exception)
            {
            }
        });

        // Return immediately - UI shows success, lock will release via timeout
    }

    /// <summary>
    /// Runs download, format, color choice, save and popup in sequence. OperationCanceledException
    /// from the token lands in the cancel catch, and other exceptions go to the error catch, which
    /// reports the error and shows a popup.
    /// </summary>
    private async Task SaveAndPreviewImageFromUrlAsync(string url)
    {
        try
        {
            _operationInProgress = true;
            _cancelButtonPressed = false;

            // Cancel any previous operation
            _operationCts?.Cancel();
            _operationCts = new CancellationTokenSource();

            var ct = _operationCts.Token;

            // Restart the timeout timer (in case device is locked for contition checks)
            RestartLockReleaseTimer();

            // Read before any awaits; it decides which save branch runs later.
            bool isCloud = _deviceModel?.ConnectionType == ConnectionTypeEnum.Cloud;

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                ProgressStatus.ShowCancelButton = true;
                ProgressStatus.ContentAlignment = LayoutOptions.End;
                ProgressStatus.SetProgressMessage(AppResources.Progress_Downloading, true, true);
            });

            // Get filename from URL
            var fileName = Path.GetFileName(url);
            // Names longer than 20 characters are cut, keeping the extension:
            // "abcdefghijklmnopqrstuvwxyz.png" becomes "abcdefghijklmnopqrst.png".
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
                // Cancelling during the request or the copy throws OperationCanceledException,
                // which the cancel catch handles.
                var response = await httpClient.GetAsync(url, ct);
                if (response.IsSuccessStatusCode)
                {
                    // Restart the timeout timer (in case device is locked for contition checks)
                    RestartLockReleaseTimer();

                    // FileMode.Create overwrites any cached file that has the same truncated name.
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
                        // The numeric status code goes into the message, for example 404.
                        var errorPopup = new InfoPopup(string.Format(AppResources.Upload_FailedDownloadImage, (int)response.StatusCode));
                        this.ShowPopup(errorPopup);
                    });
                    return;
                }
            }

            // FormatImageForDevice gets no token, so cancellation is checked before and after it.
            // A cancel seen here ends the method with a plain return.
            if (ct.IsCancellationRequested) return;

            // Auto-format/crop image for display
            var formattedPath = await FormatImageForDevice(tempPath);
            // A null or empty result keeps the original downloaded file and name.
            if (!string.IsNullOrEmpty(formattedPath))
            {
                fileName = Path.GetFileName(formattedPath);
                tempPath = formattedPath;
            }
            if (ct.IsCancellationRequested) return;

            // Default color: black
            Color color = Colors.Black;
            // Try to extract color=xxxxxx from query string (if present)
            try
            {
                var query = new Uri(url).Query;
                if (!string.IsNullOrWhiteSpace(query))
                {
                    if (query.StartsWith("?"))
                        query = query.Substring(1);

                    // Example: "?size=2&color=%23FF8000" splits into "size=2" and
                    // "color=%23FF8000"; the second pair unescapes to "#FF8000".
                    foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
                    {
                        var kv = pair.Split('=', 2);
                        // The key match ignores case. The first "color" key ends the loop even
                        // when its value is rejected.
                        if (kv.Length == 2 && kv[0].Equals("color", StringComparison.OrdinalIgnoreCase))
                        {
                            var colorValue = Uri.UnescapeDataString(kv[1]);
                            // Only the seven-character "#RRGGBB" form is accepted; any other value
                            // leaves the color black. A malformed URI or hex value throws into the
                            // catch and also keeps black.
                            if (!string.IsNullOrEmpty(colorValue) && colorValue.StartsWith("#") && colorValue.Length == 7)
                            {
                                var c = System.Drawing.ColorTranslator.FromHtml(colorValue);
                                // Channels scale from 0–255 to 0–1, so FF8000 gives 1, about 0.502
                                // and 0. An explicit "#000000" equals Colors.Black and is then
                                // replaced by the image's dominant color.
                                color = Color.FromRgba(c.R / 255f, c.G / 255f, c.B / 255f, 1f);
                            }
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


            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                // Restart the timeout timer (in case device is locked for contition checks)
                RestartLockReleaseTimer();

                // The timestamped name appears only in the confirmation popup text.
                var designName = string.Format(AppResources.Gallery_SaveImageFileNameFormat, DateTime.Now.ToString("dd-MMM-yyyy HH-mm-ss"));

                // Check for and add json file
                var folderPath = PathsUtil.GetFolderPath(Microsoft.Maui.Storage.FileSystem.AppDataDirectory);
                var jsonFilePath = PathsUtil.GetJsonFilePath(folderPath);

                string destinationFilePath;

                // A cloud device always writes to the default JSON path in AppData. A local device
                // reuses the file path stored in an existing JSON set when there is one.
                if (isCloud)
                {
                    // Cloud: save as design directly in AppData folder
                    destinationFilePath = PathsUtil.GetJsonFilePath(Microsoft.Maui.Storage.FileSystem.AppDataDirectory + "/");

                    // Only the cloud branch creates a model when none exists, and it saves without
                    // creating default designs.
                    _designModel ??= new DesignModel();
                    _designModel.SetColor(color);
                    await _designModel.SaveAsAsync(destinationFilePath, tempPath, createDefaultDesignsIfEmpty: false);
                }
                else
                {
                    // FilePathName from the stored WebpSet becomes the save target, so new designs
                    // join the existing set.
                    if (File.Exists(jsonFilePath))
                    {
                        // Read the JSON file to see if it has any sets
                        destinationFilePath = JsonSerializer<WebpSet>.ReadJsonFileToItem(jsonFilePath).FilePathName;
                    }
                    else
                    {
                        // No json file, create a new one
                        destinationFilePath = PathsUtil.GetJsonFilePath(Microsoft.Maui.Storage.FileSystem.AppDataDirectory + "/");
                    }

                    // This branch uses _designModel as it stands, with no null fallback.
                    _designModel.SetColor(color);
                    await _designModel.SaveAsAsync(destinationFilePath, tempPath);
                }

                // Shown after SaveAsAsync has finished.
                var infoPopup = new InfoPopup(string.Format(AppResources.Gallery_DesignSaved, designName));
                this.ShowPopup(infoPopup);

            });

            // Runs after the main-thread save and popup have completed.
            ReleaseLock();

            // Hide progress status
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                ProgressStatus.SetProgressVisibility(false);
            });
        }
        catch (OperationCanceledException)
        {
            // Cancel pressed: release lock and revert UI
            ReleaseLock();
            // Cancel path: the lock is released and the progress view hidden, with no popup.
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                ProgressStatus.SetProgressVisibility(false);
            });
        }
        catch (Exception ex)
        {
            // The failure is reported with the label "Online gallery save and preview failed"
            // before the user sees the error popup.
            Utils.SentryHelper.CaptureManualException(ex, "Online gallery save and preview failed", true, "continue");
            // Error: release lock and revert UI
            ReleaseLock();
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                ProgressStatus.SetProgressVisibility(false);
                var errorPopup = new InfoPopup(string.Format(AppResources.Upload_FailedDownloadImageError, ex.Message));
                this.ShowPopup(errorPopup);
            });

            // Waits on ConnectionLockTimeoutSeconds through the main thread before the method goes
            // on to the analytics event.
            await MainThread.InvokeOnMainThreadAsync(() => Task.Delay(ConnectionLockTimeoutSeconds));
        }

        // Sent after success and after either catch. The HTTP-failure return and the two
        // cancellation-check returns skip it.
        _ = AnalyticsClient.Instance.FireAndForgetSendEvent("/OnlineGallery", "save-and-preview-clicked");
    }
}
