using ObnoZa.Lib;
using ObnoZa.Lib.Util.DevEventArgs;
using ObnoZa.Model.DataModel;
using ObnoZa.Model.Enum;
using SkiaSharp;

namespace ObnoZa.Plugins;

/// <summary>
/// Central manager for all device interactions from plugins.
/// Handles serialization of commands to prevent conflicts.
/// </summary>
public class DeviceInteractionManager
{
    private DeviceModel? _currentDevice;
    private ObnoZaDevice? _obnoZaDevice;
    private string _playFileName = string.Empty;
    private readonly object _fileIndexLock = new object();
    private bool _imageUpdateInProgress;
    private bool _cancelButtonPressed;
    private byte[]? _pendingImageData;
    private string? _pendingStorageWriteFileName;
    private int _currentFileIndex;
    private string? _currentPluginName;

    private string? _pendingLedColor;
    private int _pendingLedBits = 127;
    private string? _pendingPatternName;
    private bool _pendingPatternLoop;

    private Microsoft.Maui.Dispatching.IDispatcherTimer? _switchImageTimeoutTimer;
    private const int ImageSwitchTimeoutSeconds = 8;

    // Last uploaded content per ping-pong slot, for skipping re-upload of identical content.
    private readonly Dictionary<string, byte[]> _pingPongContentHash = new(StringComparer.OrdinalIgnoreCase);

    // One sweep per device per app run for pre-ping-pong pl_*.ext leftovers.
    private readonly HashSet<string> _legacySweepDoneFor = new();

    public DeviceModel? CurrentDevice => _currentDevice;

    // Event for when image update starts
    public event EventHandler<string>? ImageUpdateStarted;

    // Event for when image upload progress changes
    public event EventHandler<UploadProgressArgs>? ImageUploadProgress;

    // Event for when image update completes
    public event EventHandler<bool>? ImageUpdateCompleted;

    /// <summary>
    /// Initialize the manager with a device
    /// </summary>
    public void Initialize(DeviceModel device)
    {
        _currentDevice = device;
        _obnoZaDevice = device.SerialDevice;

        // If using direct BLE and we have a device, register for relevant events
        if (_obnoZaDevice != null)
        {
            RegisterObnoZaEvents();
        }

        // This runs fire-and-forget. The method catches its own failures, so nothing escapes to
        // the caller.
        _ = CleanupLegacyPluginFilesAsync();
    }

    private async Task CleanupLegacyPluginFilesAsync()
    {
        var device = _obnoZaDevice;
        var deviceId = _currentDevice?.DeviceId;
        if (device == null || string.IsNullOrEmpty(deviceId)) return;
        // Add returns false when the id is already present, so each device is swept at most once
        // per run. The lock guards against overlapping calls to Initialize.
        lock (_legacySweepDoneFor)
        {
            if (!_legacySweepDoneFor.Add(deviceId))
                return;  // already swept this device this run
        }
        try
        {
            var fileList = await device.GetFileListAsync();
            var currentImage = device.CurrentImageName;
            var legacyNames = fileList
                .Where(f => IsLegacyPluginFile(f.Name))
                .Where(f => !string.Equals(f.Name, currentImage, StringComparison.OrdinalIgnoreCase))
                .Select(f => f.Name)
                .ToList();
            if (legacyNames.Count == 0) return;
            foreach (var name in legacyNames)
            {
                try { await device.DeleteFile(name); }
                catch (Exception) { }
            }
        }
        catch (Exception) { }
    }

    private static bool IsLegacyPluginFile(string name)
    {
        if (string.IsNullOrEmpty(name)) return false;
        if (!name.StartsWith("pl_", StringComparison.Ordinal)) return false;

        int dot = name.LastIndexOf('.');
        // A dot at index 0 or no dot at all means there is no stem to inspect, so the file is
        // never treated as legacy.
        if (dot <= 0) return false;
        string stem = name.Substring(0, dot);

        int lastUnder = stem.LastIndexOf('_');
        if (lastUnder < 0) return false;
        string suffix = stem.Substring(lastUnder + 1);
        // A name like "pl_.png" leaves an empty suffix and is kept.
        if (suffix.Length == 0) return false;

        // A one-letter suffix of a or b counts as the current ping-pong form only when a numeric
        // block sits before it. For example, "pl_clock_3_a.png" is kept, while "pl_clock_a.png" is
        // treated as legacy.
        if (suffix.Length == 1 && (suffix[0] == 'a' || suffix[0] == 'b'))
        {
            string secondLast = stem.Substring(0, lastUnder);
            int blockUnder = secondLast.LastIndexOf('_');
            if (blockUnder >= 0)
            {
                string blockText = secondLast.Substring(blockUnder + 1);
                if (blockText.Length > 0 && blockText.All(static c => c >= '0' && c <= '9'))
                    return false; // current pl_{name}_{block}_{a|b} form — don't touch
            }
            return true;
        }

        // Any other suffix is legacy unless it is all digits. For example, "pl_clock_3.png" is
        // kept and "pl_clock_x.png" is removed.
        foreach (char c in suffix)
        {
            if (c < '0' || c > '9') return true;
        }
        return false;
    }

    /// <summary>
    /// Send an image to the device
    /// </summary>
    public async Task SendImageToDevice(byte[] imageData, string? pluginName = null)
    {
        // Store plugin name for filename generation
        if (pluginName != null)
        {
            // The name is stored even when the image only gets queued, so a queued image uses
            // whichever plugin name is set when it finally runs.
            _currentPluginName = pluginName;
        }

        // If an update is already in progress, queue this one
        if (_imageUpdateInProgress)
        {
            // Only the most recent queued image is kept; earlier pending images are replaced.
            _pendingImageData = imageData;
            return;
        }

        await PerformImageUpdate(imageData);
    }

    /// <summary>
    /// Set the LED to a solid color. Uses all LED bits (127) by default.
    /// </summary>
    public async Task SetLedColorAsync(string hexColor, int ledBits = 127)
    {
        if (_currentDevice == null)
        {
            return;
        }

        // If an image update is in progress, queue the color change unless the device
        // is reached through the cloud with a DeviceId.
        if (_imageUpdateInProgress)
        {
            // Cloud devices with a DeviceId skip the queue and are sent straight away, even during
            // an upload.
            if (_currentDevice.ConnectionType != ConnectionTypeEnum.Cloud ||
                string.IsNullOrEmpty(_currentDevice.DeviceId))
            {
                // Not cloud, or no DeviceId - queue it
                _pendingLedColor = hexColor;
                _pendingLedBits = ledBits;
                return;
            }
        }

        // Use cloud when the device is connected through the cloud.
        if (_currentDevice.ConnectionType == ConnectionTypeEnum.Cloud && !string.IsNullOrEmpty(_currentDevice.DeviceId))
        {
            var newColor = Color.FromArgb(hexColor);
            _currentDevice.UnadjustedColor = newColor;
            var adjustedColor = _currentDevice.GetAdjustedColor();

            // Each channel in the 0 to 1 range is scaled to a byte and written as two hex digits.
            // For example, 1.0 gives FF and 0.5 gives 7F, because the cast truncates 127.5 to 127.
            string hex = $"{(int)(adjustedColor.Red * 255):X2}{(int)(adjustedColor.Green * 255):X2}{(int)(adjustedColor.Blue * 255):X2}";
            uint bits = (uint)ledBits;

            try
            {
                await ObnoZa.Services.DeviceStatusService.Instance.SetSolidColorAsync(_currentDevice.DeviceId, hex, bits);

                // Update device state after successful cloud set
                _currentDevice.Color = adjustedColor;
                _currentDevice.LedBits = ledBits;
            }
            catch (Exception)
            {
            }
        }
        else
        {
            // Use direct BLE connection - SetLedColor handles brightness internally
            var newColor = Color.FromArgb(hexColor);
            await _currentDevice.SetLedColor(newColor);
        }
    }

    /// <summary>
    /// Play a pattern on the device
    /// </summary>
    public async Task PlayPattern(string patternName, bool loop = false)
    {
        if (_currentDevice == null)
        {
            return;
        }

        try
        {
            var patternLines = Lib.Util.PatternListCommands.PatternListByName(patternName)?.PatternLines;
            if (patternLines == null) return;

            // Use cloud when the device is connected through the cloud.
            if (_currentDevice.ConnectionType == ConnectionTypeEnum.Cloud && !string.IsNullOrEmpty(_currentDevice.DeviceId))
            {
                // loop: 255 repeats; non-loop: 5 repeats.
                int repeats = loop ? 255 : 5;
                try
                {
                    await ObnoZa.Services.DeviceStatusService.Instance.SendPatternAsync(_currentDevice.DeviceId, patternLines, playAfterSending: true, repeats);
                }
                catch (Exception)
                {
                }
            }
            else
            {
                // Use direct BLE if available
                if (_obnoZaDevice != null)
                {
                    // Queue if image update in progress
                    if (_imageUpdateInProgress)
                    {
                        _pendingPatternName = patternName;
                        _pendingPatternLoop = loop;
                        return;
                    }

                    await _obnoZaDevice.SetNewCustomPattern(patternLines, pushing: true, loop);
                }
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Stop pattern and return to solid color
    /// </summary>
    public void StopPattern()
    {
        if (_currentDevice == null || (_obnoZaDevice == null && _currentDevice.ConnectionType != ConnectionTypeEnum.Cloud))
        {
            return;
        }

        try
        {
            // Restore solid color
            _ = _currentDevice.SetLedColor(_currentDevice.UnadjustedColor ?? _currentDevice.Color);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Cancel an in-progress image update
    /// </summary>
    public void CancelImageUpdate()
    {
        _cancelButtonPressed = true;

        if (_obnoZaDevice != null)
        {
            _obnoZaDevice.CancelFileUpload(true, UploadErrorType.Unknown);
        }
    }

    /// <summary>
    /// Shutdown and clean up resources
    /// </summary>
    public void Shutdown()
    {
        DeregisterObnoZaEvents();
        StopSwitchImageTimer();
    }

    private void RegisterObnoZaEvents()
    {
        if (_obnoZaDevice == null)
        {
            return;
        }

        // Deregister first to avoid double registration
        DeregisterObnoZaEvents();

        _obnoZaDevice.FileUploadFinished += FileUploadFinished;
        _obnoZaDevice.FileUploadProgress += FileUploadProgress;
        _obnoZaDevice.WritingInStorage += WritingInStorage;
        _obnoZaDevice.ReceivedShowingPicture += ReceivedShowingPicture;
    }

    private void DeregisterObnoZaEvents()
    {
        if (_obnoZaDevice == null)
        {
            return;
        }

        _obnoZaDevice.FileUploadFinished -= FileUploadFinished;
        _obnoZaDevice.FileUploadProgress -= FileUploadProgress;
        _obnoZaDevice.WritingInStorage -= WritingInStorage;
        _obnoZaDevice.ReceivedShowingPicture -= ReceivedShowingPicture;
    }

    /// <summary>
    /// Generate plugin filename with proper extension.
    /// Uses block-indexed names so inactive plugins keep their old file.
    /// </summary>
    private string GetNextPluginFilename(string extension)
    {
        if (!extension.StartsWith("."))
            extension = "." + extension;

        var slotBase = GetPluginSlotBaseName();
        if (slotBase != null)
            return $"{slotBase}{extension}";

        lock (_fileIndexLock)
        {
            // This cycles 1, 2, 3, 1 and so on. The starting value 0 gives 1 first.
            _currentFileIndex = _currentFileIndex % 3 + 1;
            return $"plugin{_currentFileIndex}{extension}";
        }
    }

    private string? GetPluginSlotBaseName()
    {
        if (string.IsNullOrEmpty(_currentPluginName))
            return null;

        var cleanName = _currentPluginName.ToLowerInvariant().Replace(" ", "_").Replace("-", "_");
        cleanName = new string(cleanName.Where(c => char.IsLetterOrDigit(c) || c == '_').ToArray());
        // The name is truncated before the trailing underscores are trimmed. For example,
        // "Weather-App" becomes "weather_app" and then "weather_ap", and "my plugin x" becomes
        // "my_plugin_" and then "my_plugin".
        if (cleanName.Length > 10)
            cleanName = cleanName.Substring(0, 10);
        cleanName = cleanName.TrimEnd('_');

        // With no active plugin, or an id that is not in the list, the block is 0 and shares a
        // name with the first plugin's slot.
        int blockIndex = 0;
        var activeId = PluginManager.Instance.ActivePluginId;
        if (!string.IsNullOrEmpty(activeId))
        {
            var plugins = PluginManager.Instance.MyPlugins;
            for (int i = 0; i < plugins.Count; i++)
            {
                if (plugins[i].Id == activeId)
                {
                    blockIndex = i;
                    break;
                }
            }
        }

        // The name is pl_{name}_{block}. The ping-pong path appends _a or _b plus the extension,
        // which is the form IsLegacyPluginFile keeps.
        return $"pl_{cleanName}_{blockIndex}";
    }

    /// <summary>
    /// Preprocess image data to ensure it's in the correct format for device transmission.
    /// Converts to PNG format if needed and validates the image can be decoded.
    /// CRC is NOT included here - it will be added when creating the temp file.
    /// </summary>
    private async Task<byte[]> PreprocessImageForDevice(byte[] imageData)
    {
        return await Task.Run(() =>
        {
            try
            {
                // Validate the image can be decoded
                using var imageStream = new MemoryStream(imageData);
                using var sourceBitmap = SKBitmap.Decode(imageStream);

                if (sourceBitmap == null)
                {
                    // Every failure returns the original bytes unchanged, so the data may not
                    // match the .png or .jpg extension chosen earlier.
                    return imageData;
                }

                // Convert to device dimensions (240x280) - resize if needed
                var deviceWidth = 240;
                var deviceHeight = 280;

                // The target is Rgb565 and opaque, so alpha is dropped. The image is stretched to
                // 240x280 without keeping its aspect ratio.
                var imageInfo = new SKImageInfo(deviceWidth, deviceHeight, SKColorType.Rgb565, SKAlphaType.Opaque);
                using var resizedBitmap = sourceBitmap.Resize(imageInfo, new SKSamplingOptions(SKCubicResampler.Mitchell));

                if (resizedBitmap == null)
                {
                    return imageData;
                }

                // Encode to PNG at full quality
                using var skImage = SKImage.FromBitmap(resizedBitmap);
                using var encodedData = skImage.Encode(SKEncodedImageFormat.Png, 100);

                if (encodedData == null)
                {
                    return imageData;
                }

                return encodedData.ToArray();
            }
            catch (Exception)
            {
                return imageData;
            }
        });
    }

    /// <summary>
    /// Perform the actual image update
    /// </summary>
    private async Task PerformImageUpdate(byte[] imageData)
    {
        if (_currentDevice == null || imageData == null || imageData.Length == 0)
        {
            return;
        }

        // Cloud-connected device
        if (_currentDevice.ConnectionType == ConnectionTypeEnum.Cloud &&
            !string.IsNullOrEmpty(_currentDevice.DeviceId))
        {
            await PerformImageUpdateCloud(imageData);
            return;
        }

        // Direct BLE connection
        if (_obnoZaDevice == null)
        {
            return;
        }

        try
        {
            // From here the flag stays set until an upload, show, cancel or timeout handler clears
            // it. Requests that arrive in the meantime are queued.
            _imageUpdateInProgress = true;
            _cancelButtonPressed = false;

            // Determine file extension based on image data
            string extension = ".png"; // Default
            // Data shorter than 4 bytes always gets .png. The inner length check always passes
            // once this one has.
            if (imageData.Length >= 4)
            {
                // Check for JPEG magic bytes
                if (imageData[0] == 0xFF && imageData[1] == 0xD8)
                {
                    extension = ".jpg";
                }
                else if (imageData.Length >= 3)
                {
                    // GIF magic bytes "GIF" = 0x47 0x49 0x46 — pass through verbatim
                    // (preserve animation, skip PNG transcode).
                    if (imageData[0] == 0x47 && imageData[1] == 0x49 && imageData[2] == 0x46)
                    {
                        extension = ".gif";
                    }
                }
            }

            if (!string.IsNullOrEmpty(_currentPluginName))
            {
                await PerformPluginImageUpdatePingPong(imageData, extension);
                return;
            }

            string filename = GetNextPluginFilename(extension);

            // Plugin path handled by ping-pong above; non-plugin slot delete.
            if (string.IsNullOrEmpty(_currentPluginName))
            {
                // This is the slot used just before this one, wrapping 1 back to 3. For example,
                // index 2 gives "plugin1" plus the same extension.
                int prevIndex = _currentFileIndex == 1 ? 3 : _currentFileIndex - 1;
                string prevFilename = $"plugin{prevIndex}{extension}";
                try
                {
                    if (await _obnoZaDevice.FileExistsInDeviceStorageAsync(prevFilename))
                    {
                        _obnoZaDevice.DeleteFile(prevFilename);
                    }
                }
                catch (Exception)
                {
                }
            }

            string tempFile = Path.Combine(Path.GetTempPath(), filename);
            byte[] processedData;

            if (extension == ".gif")
            {
                // Pass GIF bytes through verbatim — preserves animation and skips
                // PNG transcode. Caller is responsible for GIFs already sized to
                // 240x280 or smaller.
                processedData = imageData;
            }
            else
            {
                // Preprocess the image for device (converts JPG/WEBP to PNG at 240x280)
                processedData = await PreprocessImageForDevice(imageData);
            }

            await File.WriteAllBytesAsync(tempFile, processedData);

            if (!File.Exists(tempFile) || new FileInfo(tempFile).Length == 0)
            {
                throw new Exception("Failed to create image file or file is empty");
            }

            // FileUploadFinished compares against this name to ignore uploads it did not start.
            _playFileName = Path.GetFileName(tempFile);

            // Notify that we're starting image update
            ImageUpdateStarted?.Invoke(this, _playFileName);

            // If file already exists with same size, just show it
            var exists = await _obnoZaDevice.FileExistsInDeviceStorageAsync(_playFileName);
            var fileInfo = new FileInfo(tempFile);
            // A missing file info gives -1, which never matches a real length, so the file is
            // uploaded.
            bool sameFileOnDevice = exists && fileInfo.Length == (_obnoZaDevice.GetFileInfo(_playFileName)?.Size ?? -1);

            if (sameFileOnDevice)
            {
                // File already on device - just show it; do not upload
                // Retry show: first show right after upload/reconnect can be unreliable
                bool shown = false;
                // There are up to three attempts with 200 ms between them, at most 400 ms of
                // waiting in total.
                for (int attempt = 0; attempt < 3 && !shown; attempt++)
                {
                    if (attempt > 0)
                        await Task.Delay(200);
                    shown = await _obnoZaDevice.ShowPictureAsync(_playFileName);
                }
                if (shown)
                {
                    _imageUpdateInProgress = false;
                    ProcessPendingImageUpdate();
                    ImageUpdateCompleted?.Invoke(this, true);
                }
                else
                {
                    // Show failed (e.g. stale/corrupt on-device copy) - re-upload.
                    await _obnoZaDevice.SendNewFile(tempFile);
                }
            }
            else
            {
                // File needs to be uploaded
                await _obnoZaDevice.SendNewFile(tempFile);
            }
        }
        catch (Exception)
        {
            _imageUpdateInProgress = false;
            ProcessPendingImageUpdate();
            ImageUpdateCompleted?.Invoke(this, false);
        }
    }

    /// <summary>
    /// Upload a plugin image into the dormant ping-pong slot, then swap to it when
    /// the upload reports success. Skips the upload entirely when the device is already
    /// showing one of the slots with matching content.
    /// </summary>
    private async Task PerformPluginImageUpdatePingPong(byte[] imageData, string extension)
    {
        if (_obnoZaDevice == null) return;

        var slotBase = GetPluginSlotBaseName();
        if (string.IsNullOrEmpty(slotBase))
        {
            return;
        }

        byte[] processedData;
        if (extension == ".gif")
        {
            processedData = imageData;
        }
        else
        {
            processedData = await PreprocessImageForDevice(imageData);
        }

        // The hash covers the bytes actually sent, so two sources that transcode to identical PNG
        // output count as the same content.
        var contentHash = System.Security.Cryptography.SHA256.HashData(processedData);

        var slotA = slotBase + "_a" + extension;
        var slotB = slotBase + "_b" + extension;
        var currentImageOnDevice = _obnoZaDevice.CurrentImageName ?? string.Empty;

        bool currentIsA = string.Equals(currentImageOnDevice, slotA, StringComparison.OrdinalIgnoreCase);
        bool currentIsB = string.Equals(currentImageOnDevice, slotB, StringComparison.OrdinalIgnoreCase);
        // Matching content already on screen finishes the request without any transfer, and still
        // drains whatever was queued.
        if ((currentIsA || currentIsB) &&
            _pingPongContentHash.TryGetValue(currentImageOnDevice, out var recordedHash) &&
            recordedHash.AsSpan().SequenceEqual(contentHash))
        {
            _imageUpdateInProgress = false;
            ProcessPendingImageUpdate();
            ImageUpdateCompleted?.Invoke(this, true);
            return;
        }

        // When the device shows slot B, or neither slot, the upload goes to A. Only a shown A
        // sends it to B, so the visible file is never overwritten while it is displayed.
        string targetName = currentIsA ? slotB : slotA;
        _playFileName = targetName;

        string tempFile = Path.Combine(Path.GetTempPath(), targetName);
        await File.WriteAllBytesAsync(tempFile, processedData);
        if (!File.Exists(tempFile) || new FileInfo(tempFile).Length == 0)
            throw new Exception("Failed to create image file or file is empty");

        ImageUpdateStarted?.Invoke(this, _playFileName);

        // The hash is recorded before the upload result is known. It is compared only when the
        // device later reports this slot as its current image.
        _pingPongContentHash[targetName] = contentHash;
        await _obnoZaDevice.SendNewFile(tempFile);
    }

    /// <summary>
    /// Perform image update via cloud upload
    /// </summary>
    private async Task PerformImageUpdateCloud(byte[] imageData)
    {
        if (_currentDevice == null || string.IsNullOrEmpty(_currentDevice.DeviceId) || imageData == null)
        {
            return;
        }

        try
        {
            _imageUpdateInProgress = true;
            _cancelButtonPressed = false;

            // Determine extension
            string extension = ".png";
            if (imageData.Length >= 4)
            {
                if (imageData[0] == 0xFF && imageData[1] == 0xD8)
                {
                    extension = ".jpg";
                }
                else if (imageData.Length >= 3)
                {
                    // GIF magic bytes "GIF" = 0x47 0x49 0x46 — pass through verbatim
                    // (preserve animation, skip PNG transcode).
                    if (imageData[0] == 0x47 && imageData[1] == 0x49 && imageData[2] == 0x46)
                    {
                        extension = ".gif";
                    }
                }
            }

            // Generate filename with plugin name
            string filename = GetNextPluginFilename(extension);

            // Set up for upload progress
            _playFileName = filename;

            // Notify that we're starting image update
            ImageUpdateStarted?.Invoke(this, _playFileName);

            // Preprocess image (for JPG/PNG 240x280; GIFs pass through verbatim)
            byte[] processedData;
            if (extension == ".gif")
            {
                processedData = imageData;
            }
            else
            {
                processedData = await PreprocessImageForDevice(imageData);
            }

            // A new client is created and disposed for each upload.
            using var cloudClient = new ObnoZaCloudClient(ObnoZa.Utils.ApiConfig.CloudApiBaseUrl, _currentDevice.DeviceId);

            // Upload image to cloud
            var uploadResult = await cloudClient.UploadImageAsync(processedData, filename);

            if (!uploadResult.Success)
            {
                _imageUpdateInProgress = false;
                ProcessPendingImageUpdate();
                ImageUpdateCompleted?.Invoke(this, false);
                return;
            }

            // Get the filename: prefer from response, else use the requested filename (same slot used for upload)
            var imageToShow = (uploadResult.FileName ?? filename).TrimEnd(';');

            // The flag is cleared before the show call, so requests arriving during the show are
            // sent directly rather than queued.
            _imageUpdateInProgress = false;

            // Show image via status service
            try
            {
                await ObnoZa.Services.DeviceStatusService.Instance.ShowPictureAsync(_currentDevice.DeviceId, imageToShow);
                ImageUpdateCompleted?.Invoke(this, true);
            }
            catch (Exception)
            {
                ImageUpdateCompleted?.Invoke(this, false);
            }

            ProcessPendingImageUpdate();
        }
        catch (Exception)
        {
            _imageUpdateInProgress = false;
            ProcessPendingImageUpdate();
            ImageUpdateCompleted?.Invoke(this, false);
        }
    }

    /// <summary>
    /// Process any pending image update after current one completes
    /// </summary>
    private async void ProcessPendingImageUpdate()
    {
        // Check for pending LED color change first
        if (_pendingLedColor != null)
        {
            var color = _pendingLedColor;
            var bits = _pendingLedBits;
            // The field is cleared before the await, so a colour queued again during the call is
            // kept for a later drain.
            _pendingLedColor = null;

            // Use SetLedColorAsync which handles routing properly
            try
            {
                await SetLedColorAsync(color, bits);
            }
            catch (Exception)
            {
            }
        }

        // Check for pending pattern
        if (_pendingPatternName != null)
        {
            var pattern = _pendingPatternName;
            var loop = _pendingPatternLoop;
            // The pattern field is cleared before PlayPattern runs, for the same reason.
            _pendingPatternName = null;

            try
            {
                await PlayPattern(pattern, loop);
            }
            catch (Exception)
            {
            }
        }

        // Check for pending image update
        if (_pendingImageData != null)
        {
            var imageData = _pendingImageData;
            _pendingImageData = null;

            // The next image runs on the thread pool, outside the event handler that triggered
            // this drain.
            _ = Task.Run(async () =>
            {
                await PerformImageUpdate(imageData);
            });
        }
    }

    /// <summary>
    /// Start timer to detect if device failed to show picture
    /// </summary>
    private void StartSwitchImageTimer()
    {
        StopSwitchImageTimer();

        // Create dispatcher timer (must be created on UI thread)
        if (Microsoft.Maui.Controls.Application.Current != null)
        {
            _switchImageTimeoutTimer = Microsoft.Maui.Controls.Application.Current.Dispatcher.CreateTimer();
        }

        if (_switchImageTimeoutTimer != null)
        {
            _switchImageTimeoutTimer.Interval = TimeSpan.FromSeconds(ImageSwitchTimeoutSeconds);
            // A timeout is reported as success: after 8 seconds without a showing-picture event,
            // the update is assumed to have worked and the queue is drained.
            _switchImageTimeoutTimer.Tick += (_, _) =>
            {
                _imageUpdateInProgress = false;
                ProcessPendingImageUpdate();
                ImageUpdateCompleted?.Invoke(this, true);
                _switchImageTimeoutTimer?.Stop();
            };
            // The timer is created only when a MAUI application exists. Otherwise completion
            // relies solely on the device events.
            _switchImageTimeoutTimer.Start();
        }
    }

    private void StopSwitchImageTimer()
    {
        if (_switchImageTimeoutTimer == null)
        {
            return;
        }

        _switchImageTimeoutTimer.Stop();
        _switchImageTimeoutTimer = null;
    }

    #region Event Handlers

    private void FileUploadFinished(object? sender, FileUploadFinishedArgs fileUploadFinishedArgs)
    {
        // Failures are handled before the filename filter, so a failed upload of any file ends the
        // current update.
        if (!fileUploadFinishedArgs.Success)
        {
            _imageUpdateInProgress = false;
            _pendingStorageWriteFileName = null;

            ProcessPendingImageUpdate();
            ImageUpdateCompleted?.Invoke(this, false);
            return;
        }

        // Only respond to our expected file; ignore legacy or other plugin uploads.
        if (string.IsNullOrEmpty(_playFileName) || fileUploadFinishedArgs.FileName != _playFileName)
            return;

        // Firmware 2.0+ shows the picture right away; ReceivedShowingPicture sets ImageUpdateCompleted
        var firmwareVersion = _obnoZaDevice?.FirmwareVersionFloat;
        // A null firmware version compares false and takes the storage-write path instead.
        if (firmwareVersion >= 2f)
        {
            _obnoZaDevice?.ShowPictureAsync(_playFileName);
            StartSwitchImageTimer();
        }
        else
        {
            // On older firmware the show is deferred until WritingInStorage reports that writing
            // has ended.
            _pendingStorageWriteFileName = _playFileName;
        }
    }

    private void FileUploadProgress(object? sender, UploadProgressArgs data)
    {
        var device = sender as ObnoZaDevice;

        // A cancel takes effect on the next progress report. The partial file is deleted there.
        if (_cancelButtonPressed)
        {
            device?.CancelFileUpload(true, UploadErrorType.Unknown);
            device?.DeleteFile(data.FileName);

            _imageUpdateInProgress = false;
            _pendingStorageWriteFileName = null;

            ProcessPendingImageUpdate();
            ImageUpdateCompleted?.Invoke(this, false);
            return;
        }

        // Forward progress to listeners
        ImageUploadProgress?.Invoke(this, data);
    }

    private void WritingInStorage(object? sender, bool isWriting)
    {
        // Only the end of a write triggers the show, and only when a file is waiting for one.
        if (!isWriting && !string.IsNullOrEmpty(_pendingStorageWriteFileName))
        {
            var fileToShow = _pendingStorageWriteFileName;
            _pendingStorageWriteFileName = null;

            if (_obnoZaDevice != null)
            {
                _obnoZaDevice.ShowPictureAsync(fileToShow);
                StartSwitchImageTimer();
            }
            else
            {
                _imageUpdateInProgress = false;
                ProcessPendingImageUpdate();
                ImageUpdateCompleted?.Invoke(this, false);
            }
        }
    }

    /// <summary>
    /// Any reported picture name completes the update, not only the one uploaded here.
    /// </summary>
    private void ReceivedShowingPicture(object? sender, string pictureName)
    {
        StopSwitchImageTimer();

        _imageUpdateInProgress = false;

        ProcessPendingImageUpdate();
        ImageUpdateCompleted?.Invoke(this, true);
    }

    #endregion
}
