/*
 * Runs a device firmware update inside a popup whose bound properties show a step, a sub-step and
 * two progress fractions. The constructor subscribes to device events and starts AutomaticUpdate.
 * AutomaticUpdate fetches the latest version, compares it with the current one, downloads the
 * firmware file into app data and calls PrepareDevice. After that, device events drive the flow: a
 * finished update image upload runs ContinuePrepareDevice, which sends the firmware file, and a
 * finished firmware upload requests a storage scan and cleans up. A shared cancellation source
 * stops pending steps on disconnect or error, and the _afssSent and _firmwareFileUploadCompleted
 * flags decide how a disconnect is reported.
 */
using System.Net.Http.Json;
using ObnoZa.Helpers;
using ObnoZa.Lib;
using ObnoZa.Lib.Util.DevEventArgs;
using ObnoZa.Resources.Strings;
using ObnoZa.Utils;
using CommunityToolkit.Maui.Views;
using StringUtils = ObnoZa.Utils.StringUtils;

namespace ObnoZa.Popups;

#pragma warning disable CA1416 // Validate platform compatibility

public partial class UpdateFirmwarePopup : Popup
{
    /// <summary>
    /// Image uploaded to and shown on the device during the update. When its upload reaches 100% in
    /// ObnoZaOnFileUploadProgress, preparation resumes.
    /// </summary>
    private const string UpdateFileName = "update.png";
    /// <summary>
    /// Firmware file name. It is used in the download path, for the app-data copy, and to recognise
    /// the firmware upload in the progress and finished handlers.
    /// </summary>
    private const string FileServerName = "file_server.bin";

    private ObnoZaDevice? _obnoZa;
    /// <summary>
    /// Shared by every step and handler, and cancelled on disconnect or firmware error. Cancellable
    /// delays and ThrowIfCancellationRequested then end the remaining work with
    /// OperationCanceledException, which the callers catch silently. It is never recreated, so a
    /// cancelled update cannot restart in this popup.
    /// </summary>
    private readonly CancellationTokenSource _updateCancellationSource = new();

    // Prevents executing actions twice
    private bool _disconnecting;
    /// <summary>
    /// True from the start of AutomaticUpdate until ShowMessage runs. The disconnect handler
    /// reports a disconnection only while this is set, so a message already on screen is not
    /// replaced.
    /// </summary>
    private bool _inProgress;

    private string _currentFirmwareVersion = "";
    private string _currentStep = "";
    private double _stepProgress;
    private string _currentSubStep = "";
    private double _subStepProgress;
    private string _finalMessage = "";

    /// <summary>
    /// Denominators for the progress fractions. For example, with _steps = 6 the firmware-update
    /// step sets StepProgress to 5/6, about 0.83.
    /// </summary>
    private int _steps;
    private int _subSteps;
    private bool _updateStarted;
    private bool _finishedProcess;
    /// <summary>
    /// Holds the result of ActivateFileStorageScanAsync. Both the progress handler and the finished
    /// handler may try to send the scan request, and this flag lets only the first successful one
    /// count. A later disconnect also counts as success when it is set.
    /// </summary>
    private bool _afssSent;
    /// <summary>
    /// Ensures the firmware file is sent at most once, even if ContinuePrepareDevice is reached
    /// again.
    /// </summary>
    private bool _firmwareUploadStarted;
    private bool _firmwareFileUploadCompleted;

    /// <summary>
    /// The device and version are assigned before AutomaticUpdate starts, because it reads
    /// _currentFirmwareVersion for the product ID and the version comparison. Setting
    /// BindingContext to this lets the XAML bind to the properties below.
    /// </summary>
    public UpdateFirmwarePopup(ObnoZaDevice obnoZa, string currentFirmwareVersion)
    {
        InitializeComponent();
        BindingContext = this;

        _obnoZa = obnoZa;
        CurrentFirmwareVersion = currentFirmwareVersion;

        // Hook to events
        InitObnoZaCallbacks(_obnoZa);

        // Runs synchronously up to its first await, the version request, so the first step text is
        // already set when the constructor returns. The returned Task is not awaited;
        // AutomaticUpdate reports its own failures through ShowMessage.
        AutomaticUpdate();
    }

    /// <summary>
    /// Each property setter below raises PropertyChanged on every assignment, with no equality
    /// check, so bound views refresh on each progress update.
    /// </summary>
    public bool Disconnecting
    {
        get => _disconnecting;
        set
        {
            _disconnecting = value;
            OnPropertyChanged(nameof(Disconnecting));
        }
    }

    public bool InProgress
    {
        get => _inProgress;
        set
        {
            _inProgress = value;
            OnPropertyChanged(nameof(InProgress));
        }
    }

    public string CurrentFirmwareVersion
    {
        get => _currentFirmwareVersion;
        set
        {
            _currentFirmwareVersion = value;
            OnPropertyChanged(nameof(CurrentFirmwareVersion));
        }
    }

    public string CurrentStep
    {
        get => _currentStep;
        set
        {
            _currentStep = value;
            OnPropertyChanged(nameof(CurrentStep));
        }
    }

    /// <summary>
    /// StepProgress and SubStepProgress are fractions of 1 meant for progress bars.
    /// </summary>
    public double StepProgress
    {
        get => _stepProgress;
        set
        {
            _stepProgress = value;
            OnPropertyChanged(nameof(StepProgress));
        }
    }

    public string CurrentSubStep
    {
        get => _currentSubStep;
        set
        {
            _currentSubStep = value;
            OnPropertyChanged(nameof(CurrentSubStep));
        }
    }

    public double SubStepProgress
    {
        get => _subStepProgress;
        set
        {
            _subStepProgress = value;
            OnPropertyChanged(nameof(SubStepProgress));
        }
    }

    /// <summary>
    /// Set only by ShowMessage, together with FinalMessage, to mark that the run has ended with a
    /// message.
    /// </summary>
    public bool FinishedProcess
    {
        get => _finishedProcess;
        set
        {
            _finishedProcess = value;
            OnPropertyChanged(nameof(FinishedProcess));
        }
    }

    public string FinalMessage
    {
        get => _finalMessage;
        set
        {
            _finalMessage = value;
            OnPropertyChanged(nameof(FinalMessage));
        }
    }


    #region Lib Callbacks


    /// <summary>
    /// After PrepareDevice, every stage advances only through these events, because upload and
    /// flashing progress arrive nowhere else.
    /// </summary>
    private void InitObnoZaCallbacks(ObnoZaDevice obnoZa)
    {
        obnoZa.ConnectionStateChanged += ObnoZaOnConnectionStateChanged;
        obnoZa.FileUploadProgress += ObnoZaOnFileUploadProgress;
        obnoZa.FileUploadFinished += ObnoZaOnFileUploadFinished;
        obnoZa.FirmwareUpdateStatus += ObnoZaOnFirmwareUpdateStatus;
        obnoZa.FirmwareUpdateError += ObnoZaOnFirmwareUpdateError;
    }

    /// <summary>
    /// A true argument means connected and is ignored, so only disconnects are handled. The handler
    /// is async void, so nothing awaits it.
    /// </summary>
    private async void ObnoZaOnConnectionStateChanged(object? sender, bool e)
    {
        if (e)
            return;

        // Cancel any pending update operations
        await _updateCancellationSource.CancelAsync();

        // If firmware file upload was completed, the update process was successful
        // (FW 0.9.5 and below do a soft reset instead of hard reset)
        if (_afssSent || _firmwareFileUploadCompleted)
        {
            // The event may come from a non-UI thread, so the bound properties are changed on the
            // main thread. ClosePopup() closes after its default 8 seconds.
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                ShowMessage(AppResources.FwUpdate_Success);
                ClosePopup();
            });
        }
        else
        {
            // When InProgress is false, a result message is already showing, for example "already
            // latest" or a failure, and the disconnect stays silent.
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                if (InProgress)
                {
                    ShowMessage(AppResources.FwUpdate_Disconnected);
                }
            });
        }
    }

    /// <summary>
    /// ProgressLevel is treated as a percentage. The text shows it rounded by the "0" format (42.6
    /// shows as "43"), and the bar gets it divided by 100. Only a report of 100 or more moves the
    /// flow on, and the file name picks the next action.
    /// </summary>
    private async void ObnoZaOnFileUploadProgress(object? sender, UploadProgressArgs e)
    {
        try
        {
            var ct = _updateCancellationSource.Token;
            var obnoZa = sender as ObnoZaDevice;

            CurrentSubStep = string.Format(AppResources.FwUpdate_UploadingFile,
                e.FileName, $"{e.ProgressLevel:0}", StringUtils.FormatUploadSpeed(e.SpeedBytesPerSecond));
            SubStepProgress = e.ProgressLevel / 100;

            if (e.ProgressLevel < 100) return;

            if (e.FileName.Equals(FileServerName))
            {
                // For device firmware 0.8 or newer, the storage scan is requested once, after the
                // device stops writing to storage.
                if (obnoZa != null && !_afssSent && obnoZa.FirmwareVersionFloat >= 0.8f)
                {
                    if (obnoZa.IsWritingToStorage)
                    {
                        CurrentSubStep = AppResources.FwUpdate_WaitingStorageWrite;
                        // The task completes when WritingInStorage reports false. The linked token
                        // cancels it after 30 seconds or on update cancellation. A timeout is
                        // swallowed and the scan request goes ahead, while an update cancellation
                        // propagates to the outer catch.
                        var tcs = new TaskCompletionSource<bool>();
                        void OnWritingInStorage(object? s, bool isWriting)
                        {
                            if (!isWriting)
                                tcs.TrySetResult(true);
                        }
                        obnoZa.WritingInStorage += OnWritingInStorage;
                        try
                        {
                            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
                            // Using declarations dispose in reverse order, so this registration is
                            // removed before the token sources it depends on.
                            await using var ctr = linkedCts.Token.Register(() => tcs.TrySetCanceled());
                            try { await tcs.Task; }
                            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { /* Timed out waiting; continue */ }
                        }
                        finally { obnoZa.WritingInStorage -= OnWritingInStorage; }
                    }
                    _afssSent = await obnoZa.ActivateFileStorageScanAsync();
                }

                // Fourth of six steps, so StepProgress becomes 4/6, about 0.67.
                CurrentStep = AppResources.FwUpdate_CleaningUpDevice;
                StepProgress = 4.0f / _steps;

                // Delete files
                try
                {
                    // wait some secs for device to be ready
                    await Task.Delay(3000, CancellationToken.None);

                    // Removes the update image. Any failure here, including cancellation inside
                    // CleanupDevice, is swallowed by the empty catch, so the text still moves on
                    // to waiting.
                    await CleanupDevice();

                    if (obnoZa != null)
                    {
                        CurrentSubStep = AppResources.FwUpdate_RemovingReadme;
                        await Task.Delay(4000, CancellationToken.None);
                        await obnoZa.DeleteFile("readme.txt");
                    }
                }
                catch (Exception) { }

                // From here ObnoZaOnFirmwareUpdateStatus takes over as the device reports flashing
                // progress.
                CurrentSubStep = AppResources.FwUpdate_WaitingDeviceBeginUpdate;
                SubStepProgress = 0;
            }
            else if (e.FileName.Equals(UpdateFileName))
            {
                // The update image is on the device, so preparation continues: show the image,
                // then send the firmware.
                await ContinuePrepareDevice();
            }
            else
            {
                // A completed upload of any other file name is unexpected, so the popup shows an
                // error and closes after 4 seconds.
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    ShowMessage(AppResources.FwUpdate_SomethingWentWrong);
                    ClosePopup(4);
                });
            }
        }
        catch (OperationCanceledException) { /* Update was cancelled intentionally */ }
    }

    /// <summary>
    /// On success, only the firmware file needs action. The storage wait and scan request repeat
    /// the progress handler's logic, guarded by _afssSent, so whichever event arrives first sends
    /// it.
    /// </summary>
    private async void ObnoZaOnFileUploadFinished(object? sender, FileUploadFinishedArgs fileUploadFinishedArgs)
    {
        try
        {
            // When file gets uploaded
            if (fileUploadFinishedArgs.Success)
            {
                // Firmware file has been sent
                if (fileUploadFinishedArgs.FileName.Equals(FileServerName))
                {
                    var obnoZa = sender as ObnoZaDevice;
                    var ct = _updateCancellationSource.Token;
                    // Set before any awaiting, so a disconnect during the waits below already
                    // counts as success.
                    _firmwareFileUploadCompleted = true;

                    if (!_afssSent && obnoZa != null && obnoZa.FirmwareVersionFloat >= 0.8f)
                    {
                        if (obnoZa.IsWritingToStorage)
                        {
                            var tcs = new TaskCompletionSource<bool>();
                            void OnWritingInStorage(object? s, bool isWriting)
                            {
                                if (!isWriting)
                                    tcs.TrySetResult(true);
                            }
                            obnoZa.WritingInStorage += OnWritingInStorage;
                            try
                            {
                                using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                                using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
                                await using var ctr = linkedCts.Token.Register(() => tcs.TrySetCanceled());
                                try { await tcs.Task; }
                                catch (OperationCanceledException) when (!ct.IsCancellationRequested) { /* Timed out waiting; continue */ }
                            }
                            finally { obnoZa.WritingInStorage -= OnWritingInStorage; }
                        }
                        _afssSent = await obnoZa.ActivateFileStorageScanAsync();
                    }

                    try
                    {
                        // The delay ignores cancellation, so the readme deletion is attempted even
                        // after a disconnect. Any exception it raises is swallowed.
                        await Task.Delay(8000, CancellationToken.None);
                        await obnoZa?.DeleteFile("readme.txt");
                    }
                    catch (Exception) { }

                    return;
                }
            }
            else
            {
                // Any failed upload, whatever its file, shows the device's error text and closes
                // after 4 seconds.
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    ShowMessage(string.Format(AppResources.FwUpdate_FileUploadFailed, fileUploadFinishedArgs.ErrorMessage));
                    ClosePopup(4);
                });
            }
        }
        catch (OperationCanceledException) { /* Update was cancelled intentionally */ }
    }

    /// <summary>
    /// The value is a percentage shown with two decimals, so 57.5 shows as "57.50" and the bar gets
    /// 0.575. Above 99 counts as success, and the popup closes after 8 seconds.
    /// </summary>
    private async void ObnoZaOnFirmwareUpdateStatus(object? sender, float e)
    {
        if (!_updateStarted)
        {
            _updateStarted = true;
        }

        CurrentStep = AppResources.FwUpdate_UpdatingFirmware;
        StepProgress = 5f / _steps;
        CurrentSubStep = string.Format(AppResources.FwUpdate_UpdatingFirmwarePercent, $"{e:F2}");
        SubStepProgress = e / 100d;

        if (e > 99)
        {
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                ShowMessage(AppResources.FwUpdate_Success);
                ClosePopup();
            });
        }
    }

    private async void ObnoZaOnFirmwareUpdateError(object? sender, string errorMessage)
    {
        // Cancelling first stops later steps from overwriting the failure message. The popup stays
        // open, but ShowMessage makes it dismissible by tapping outside.
        await _updateCancellationSource.CancelAsync();

        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            ShowMessage(string.Format(AppResources.FwUpdate_Failed, errorMessage));
        });
    }

    #endregion

    #region Update Methods

    /// <summary>
    /// Tapping outside is blocked for the whole run and enabled again only by ShowMessage. An
    /// OperationCanceledException from either HTTP stage is rethrown and ends here silently instead
    /// of being reported as a download error.
    /// </summary>
    private async Task AutomaticUpdate()
    {
        var ct = _updateCancellationSource.Token;

        InProgress = true;
        CanBeDismissedByTappingOutsideOfPopup = false;

        try
        {
            // Update Layout
            _steps = 6;
            CurrentStep = AppResources.FwUpdate_FetchingFirmware;
            StepProgress = 0 / (float)_steps;

            _subSteps = 3;
            CurrentSubStep = AppResources.FwUpdate_FetchingLatestVersion;
            SubStepProgress = 0 / (float)_subSteps;

            #region Get Latest FW Version
            //Get Firmware Version from API
            string version;
            Version newVersion;
            try
            {
                using var httpClient = new HttpClient();
                // The product ID in the request path is derived from the current firmware version
                // string.
                var response = await httpClient.GetAsync(
                    $"{ApiConfig.FirmwareVersioningBaseUrl}/api/{LatestDeviceFirmwareHelper.GetProductId(_currentFirmwareVersion)}/latest", ct);
                var jsonString = await response.Content.ReadAsStringAsync(ct);
                var responseData = System.Text.Json.JsonSerializer.Deserialize<FirmwareResponse>(jsonString, JsonOptions);

                // The response counts as valid only with exactly this message text. An unparsable
                // body throws instead and is reported by the generic catch.
                if (responseData == null || responseData.Message != "Successfully got latest version")
                {
                    ShowMessage(AppResources.FwUpdate_CouldNotGetVersion);
                    return;
                }

                // A missing version falls back to "1.0", which is then compared like any other.
                version = responseData.Version ?? "1.0";
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) when (SentryHelper.IsNetworkUnavailableException(ex))
            {
                ShowMessage(AppResources.Error_NoInternetConnection);
                return;
            }
            catch (Exception ex)
            {
                SentryHelper.CaptureManualException(ex);
                ShowMessage(AppResources.FwUpdate_CouldNotGetVersion);
                return;
            }
            #endregion

            CurrentSubStep = AppResources.FwUpdate_ComparingVersions;
            // The float cast keeps fractions such as 1/3 (about 0.33) from becoming integer 0.
            SubStepProgress = 1 / (float)_subSteps;

            //Compare Versions
            newVersion = new Version(version);
            // System.Version compares component by component, so 1.10 is newer than 1.9. A string
            // it cannot parse, such as a single number without a dot, throws and ends in the
            // unknown-error message.
            if (newVersion.CompareTo(new Version(_currentFirmwareVersion)) <= 0)
            {
                ShowMessage(AppResources.FwUpdate_AlreadyLatest);
                return;
            }

            CurrentSubStep = AppResources.FwUpdate_DownloadingFirmware;
            SubStepProgress = 2 / (float)_subSteps;

            #region Download Firmware Update
            //Download FW asynchronously
            try
            {
                using var httpClient = new HttpClient();
                // The path combines the product ID, the new version and the firmware file name.
                var firmwareDownloadUrl =
                    $"{ApiConfig.FirmwareVersioningBaseUrl}/download/{LatestDeviceFirmwareHelper.GetProductId(_currentFirmwareVersion)}/{newVersion}/{FileServerName}";
                using var downloadResponse = await httpClient.GetAsync(firmwareDownloadUrl, ct);
                // An HTTP error status becomes an exception here and is reported as a download
                // failure.
                downloadResponse.EnsureSuccessStatusCode();
                var stream = await downloadResponse.Content.ReadAsStreamAsync(ct);

                //Save firmware to the app data folder's BundledFiles
                await BundledFileHelper.CopyFileToAppDataDirectory(FileServerName, stream);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) when (SentryHelper.IsNetworkUnavailableException(ex))
            {
                ShowMessage(AppResources.Error_NoInternetConnection);
                return;
            }
            catch (Exception ex)
            {
                SentryHelper.CaptureManualException(ex);
                ShowMessage(AppResources.FwUpdate_CouldNotDownload);
                return;
            }
            #endregion

            // Cancellation is checked between the download and the first device command.
            ct.ThrowIfCancellationRequested();

            //Upload and update device
            await PrepareDevice();

            ct.ThrowIfCancellationRequested();
        }
        catch (OperationCanceledException) { /* Update was cancelled intentionally */ }
        catch (Exception ex)
        {
            SentryHelper.CaptureManualException(ex);
            ShowMessage(AppResources.FwUpdate_UnknownError);
        }
    }
    #endregion

    #region Internal update methods
    /// <summary>
    /// If the update image is missing on the device, it is uploaded and the method returns.
    /// ContinuePrepareDevice then runs from the progress handler when that upload reaches 100%. If
    /// the image is present, or _obnoZa is null, preparation continues directly.
    /// </summary>
    private async Task PrepareDevice()
    {
        var ct = _updateCancellationSource.Token;

        CurrentStep = AppResources.FwUpdate_PreparingDevice;
        StepProgress = 2f / _steps;

        // If we are here, file upload is successful
        _subSteps = 5;
        CurrentSubStep = AppResources.FwUpdate_CheckingUpdateImage;
        SubStepProgress = 0 / (float)_subSteps;

        if (_obnoZa != null && !await _obnoZa.FileExistsInDeviceStorageAsync(UpdateFileName))
        {
            CurrentSubStep = AppResources.FwUpdate_UploadingUpdateImage;
            SubStepProgress = 1 / (float)_subSteps;

            ct.ThrowIfCancellationRequested();

            var filePath = BundledFileHelper.GetFullPath(UpdateFileName);
            // An empty path makes the method copy all bundled assets into app data and look the
            // path up again. If it is still empty, nothing is uploaded.
            if (string.IsNullOrEmpty(filePath))
            {
                // The file does not exist -> install all assets files
                await BundledFileHelper.CopyBundledFiles();

                filePath = BundledFileHelper.GetFullPath(UpdateFileName);
            }

            if (!string.IsNullOrEmpty(filePath))
                await (_obnoZa?.SendNewFile(filePath) ?? Task.CompletedTask);
        }
        else
        {
            await ContinuePrepareDevice();
        }
    }

    /// <summary>
    /// Reached either from PrepareDevice or from the update image upload event. Unlike the
    /// handlers' waits, these delays end early on cancellation.
    /// </summary>
    private async Task ContinuePrepareDevice()
    {
        var ct = _updateCancellationSource.Token;

        _subSteps = 5;
        CurrentSubStep = AppResources.FwUpdate_WaitingFilesystemChange;
        SubStepProgress = 2 / (float)_subSteps;

        await Task.Delay(5000, ct);

        CurrentSubStep = AppResources.FwUpdate_ShowingUpdateImage;
        SubStepProgress = 3 / (float)_subSteps;

        ct.ThrowIfCancellationRequested();

        await _obnoZa?.ShowPictureAsync(UpdateFileName)!;
        await Task.Delay(300, ct);

        CurrentSubStep = AppResources.FwUpdate_ChangingDeviceColor;
        SubStepProgress = 4 / (float)_subSteps;

        ct.ThrowIfCancellationRequested();

        if (_obnoZa != null)
        {
            await _obnoZa.SetSolidColorAsync("blue", 100, 127);
        }

        CurrentStep = AppResources.FwUpdate_UploadingFirmwareStep;
        StepProgress = 3f / _steps;
        CurrentSubStep = AppResources.FwUpdate_UploadingFileStep;
        SubStepProgress = 0;

        ct.ThrowIfCancellationRequested();

        // Firmware below 0.8 gets this custom command before the firmware upload.
        if (_obnoZa != null && _obnoZa.FirmwareVersionFloat < 0.8f)
        {
            CurrentSubStep = AppResources.FwUpdate_PreparingForUpdate;
            await _obnoZa.SendCustomCommandAsync("AT+SAD=1", 1000, true, true);
        }

        if (_firmwareUploadStarted) return;

        _firmwareUploadStarted = true;
        // The step ends when this upload starts. The next stage continues in the upload progress
        // and finished handlers.
        await (_obnoZa?.SendNewFile(BundledFileHelper.GetFullPath(FileServerName)) ?? Task.CompletedTask);
    }

    /// <summary>
    /// Returns early when there is no device or the update image is absent. Otherwise it requests
    /// deletion of the image.
    /// </summary>
    private async Task CleanupDevice()
    {
        var ct = _updateCancellationSource.Token;

        _subSteps = 2;
        CurrentSubStep = AppResources.FwUpdate_CheckingUpdateImage;
        SubStepProgress = 0 / (float)_subSteps;

        ct.ThrowIfCancellationRequested();

        if (_obnoZa == null || !await _obnoZa.FileExistsInDeviceStorageAsync(UpdateFileName))
            return;

        CurrentSubStep = AppResources.FwUpdate_RemovingUpdateImage;
        SubStepProgress = 1 / (float)_subSteps;

        ct.ThrowIfCancellationRequested();

        _obnoZa?.DeleteFile(UpdateFileName);
    }
    #endregion

    #region UI Handlers

    /// <summary>
    /// Waits sec seconds before closing: 8 by default after success, 4 after failures.
    /// </summary>
    private async void ClosePopup(int sec = 8)
    {
        await Task.Delay(1000 * sec);
        await CloseAsync();
    }

    /// <summary>
    /// Ends the run. Clearing InProgress also silences later disconnect messages.
    /// </summary>
    private void ShowMessage(string message)
    {
        CanBeDismissedByTappingOutsideOfPopup = true;
        FinalMessage = message;
        InProgress = false;
        FinishedProcess = true;
    }

    #endregion

    #region Utils


    /// <summary>
    /// Case-insensitive matching lets JSON keys such as "message" and "version" fill the
    /// properties.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
        { PropertyNameCaseInsensitive = true };

    private class FirmwareResponse
    {
        public string? Message { get; init; }
        public string? Version { get; init; }
    }

    #endregion
}
