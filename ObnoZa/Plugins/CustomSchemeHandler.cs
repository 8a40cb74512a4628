using SkiaSharp;
using System.Web;

namespace ObnoZa.Plugins;

/// <summary>
/// 自定义 URL Scheme 处理器
/// 通过 obnoza:// URL Scheme 使 WebView 调用 C# 功能
/// </summary>
public class CustomSchemeHandler
{
    /// <summary>
    /// Receives every device, file, storage and HTTP call made on behalf of this plugin instance.
    /// </summary>
    private readonly IPluginHost _host;
    private readonly string _instanceId;
    private readonly string _pluginId;
    /// <summary>
    /// When true, only the preview and shared actions have an effect, and a leading "config_" is
    /// stripped from the instance id for file and storage access; when false, device output is
    /// enabled.
    /// </summary>
    private readonly bool _isConfigMode;

    /// <summary>
    /// 预览图更新回调
    /// </summary>
    public event Action<string>? UpdatePreview;

    /// <summary>
    /// 灯色预览回调（仅配置模式）
    /// 参数：colorHex（如 "#FF0000"），ledBitsStr
    /// </summary>
    public event Action<string, string>? UpdateLedPreview;

    /// <summary>
    /// 保存配置回调
    /// </summary>
    public event Action<string>? SaveConfig;

    /// <summary>
    /// 获取场景列表回调
    /// </summary>
    public event Action? GetPatterns;

    /// <summary>
    /// pluginlibrary.js 库加载完成回调
    /// </summary>
    public event Action? LibraryLoaded;

    /// <summary>
    /// 日志记录回调
    /// </summary>
    public event Action<string>? LogMessage;

    /// <summary>
    /// 安全存储响应回调
    /// </summary>
    public event Action<string, string?, string?>? SecureStorageResponse;

    /// <summary>
    /// 文件桥接响应回调
    /// </summary>
    public event Action<string, string?, string?>? FileBridgeResponse;

    /// <summary>
    /// HTTP桥接响应回调
    /// </summary>
    public event Action<string, string?, string?>? HttpBridgeResponse;

    /// <summary>
    /// 帧缓冲回调
    /// </summary>
    public event Func<string, Task<string?>>? GetBuffer;

    public CustomSchemeHandler(IPluginHost host, string instanceId, string pluginId, bool isConfigMode)
    {
        _host = host;
        _instanceId = instanceId;
        _pluginId = pluginId;
        _isConfigMode = isConfigMode;
    }

    /// <summary>
    /// 处理自定义 URL Scheme 调用
    /// 格式: obnoza://action?param1=value1&param2=value2
    /// </summary>
    /// <param name="url">完整的 URL</param>
    /// <returns>如果处理成功返回 true</returns>
    public bool HandleCustomScheme(string url)
    {
        // 应用正在退出时不再处理
        if (App.IsShuttingDown)
        {
            // Returning true reports the URL as consumed, so nothing is dispatched while the app
            // is shutting down.
            return true;
        }

        // 检查是否为 obnoza:// 协议
        if (!url.StartsWith("obnoza://"))
        {
            return false;
        }

        try
        {
            // 解析 URL
            var uri = new Uri(url);
            // The action is lowercased, so "SetImage" and "setimage" reach the same case.
            var action = uri.Host.ToLowerInvariant();

            // 解析查询参数
            var queryParams = HttpUtility.ParseQueryString(uri.Query);

            // 根据操作类型进行处理
            switch (action)
            {
                // A missing query key arrives as null and each handler checks its own arguments;
                // an unlisted action matches no case but the method still returns true.
                case "openurl":
                    HandleOpenUrl(queryParams["url"]);
                    break;

                case "setimage":
                    HandleSetImage(queryParams["data"], queryParams["bufferKey"]);
                    break;

                case "setledcolor":
                    HandleSetLedColor(queryParams["color"], queryParams["ledBits"]);
                    break;

                case "setanimation":
                    HandleSetAnimation(queryParams["bufferKey"], queryParams["loop"], queryParams["loopCount"]);
                    break;

                case "saveconfig":
                    HandleSaveConfig(queryParams["data"]);
                    break;

                case "updatepreview":
                    HandleUpdatePreview(queryParams["data"], queryParams["bufferKey"]);
                    break;

                case "setledpreview":
                    HandleSetLedPreview(queryParams["color"], queryParams["ledBits"]);
                    break;

                case "log":
                    HandleLog(queryParams["message"]);
                    break;

                case "libraryloaded":
                    HandleLibraryLoaded();
                    break;

                case "getpatterns":
                    HandleGetPatterns();
                    break;

                case "playpattern":
                    HandlePlayPattern(queryParams["name"], queryParams["loop"]);
                    break;

                case "stoppattern":
                    HandleStopPattern();
                    break;

                case "securestorage":
                    HandleSecureStorage(queryParams["action"], queryParams["key"], queryParams["value"], queryParams["callbackId"]);
                    break;

                case "filebridge":
                    // The returned Task is not awaited, so this method returns true before the
                    // file work finishes; the result arrives later through FileBridgeResponse (the
                    // httpbridge case behaves the same way).
                    HandleFileBridge(queryParams["action"], queryParams["path"], queryParams["callbackId"]);
                    break;

                case "httpbridge":
                    HandleHttpBridge(queryParams["payload"], queryParams["callbackId"]);
                    break;
            }

            return true;
        }
        catch (Exception)
        {
            return true; // 即使处理失败也返回 true 以阻止默认导航
        }
    }

    /// <summary>
    /// 处理打开 URL 请求
    /// </summary>
    private void HandleOpenUrl(string? url)
    {
        // A null or empty url is ignored without any response to the page.
        if (!string.IsNullOrEmpty(url))
        {
            // 在面板容器内导航显示
            _host.OpenUrlInPanel(url, _instanceId);
        }
    }

    /// <summary>
    /// 处理设置图片请求
    /// </summary>
    private async void HandleSetImage(string? imageData, string? bufferKey)
    {
        // Both gates return silently, so the page gets no signal that the image was dropped.
        if (_isConfigMode) return;
        if (!_host.IsPluginActive(_instanceId)) return;

        // Any failure, such as invalid Base64 in Convert.FromBase64String or a failed send, is
        // swallowed here.
        try
        {
            string? base64Data = imageData;

            // 如果有 bufferKey，尝试从缓冲区获取数据
            if (!string.IsNullOrEmpty(bufferKey) && GetBuffer != null)
            {
                // A bufferKey overrides inline data whenever a GetBuffer handler is attached. If
                // the buffer yields null or empty, nothing is sent, even when data was also
                // supplied.
                base64Data = await GetBuffer(bufferKey);
            }

            if (string.IsNullOrEmpty(base64Data))
                return;

            // Base64 解码
            var imageBytes = Convert.FromBase64String(base64Data);

            // 重新编码为设备支持的格式
            imageBytes = ReencodeImageForDevice(imageBytes);

            // 发送到设备
            await _host.SendImageToDevice(imageBytes);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// 重新编码图片为设备支持的格式
    /// </summary>
    private byte[] ReencodeImageForDevice(byte[] imageData)
    {
        // Decodes any format SkiaSharp can read and stretches it to exactly 240x280 without
        // keeping the aspect ratio, so 480x480 becomes 240x280. It then re-encodes as PNG. Any
        // decode, resize or encode failure returns the input bytes unchanged.
        try
        {
            // 强制调整到设备分辨率
            using var inputStream = new MemoryStream(imageData);
            using var originalBitmap = SKBitmap.Decode(inputStream);

            if (originalBitmap == null)
                return imageData;

            // 设备目标尺寸 240x280，不透明
            var targetSize = new SKImageInfo(240, 280, SKColorType.Rgb565, SKAlphaType.Opaque);

            // 强制缩放到设备目标尺寸（最佳渲染质量）
            using var resizedBitmap = originalBitmap.Resize(targetSize, new SKSamplingOptions(SKCubicResampler.Mitchell));
            if (resizedBitmap == null)
                return imageData;

            // 编码为 PNG 格式
            using var image = SKImage.FromBitmap(resizedBitmap);
            // The bitmap is already RGB565, so colors are reduced to 5/6/5 bits before the PNG is
            // written.
            using var encodedData = image.Encode(SKEncodedImageFormat.Png, 100);
            if (encodedData == null)
                return imageData; // 编码失败时返回原始数据

            return encodedData.ToArray();
        }
        catch (Exception)
        {
            // 编码失败时返回原始数据
            return imageData;
        }
    }

    /// <summary>
    /// 处理设置 LED 颜色请求
    /// </summary>
    private void HandleSetLedColor(string? color, string? ledBitsStr)
    {
        if (_isConfigMode) return;
        if (!_host.IsPluginActive(_instanceId)) return;

        if (!string.IsNullOrEmpty(color))
        {
            // 默认值 127
            int ledBits = 127;
            // ledBits falls back to 127 when absent or not an integer; "abc" gives 127, "3" gives
            // 3, and negative values pass through unchanged.
            if (!string.IsNullOrEmpty(ledBitsStr) && int.TryParse(ledBitsStr, out var parsed))
                ledBits = parsed;

            _host.SetLedColor(color, ledBits);
        }
    }

    /// <summary>
    /// 处理设置动画请求
    /// </summary>
    private async void HandleSetAnimation(string? bufferKey, string? loopStr, string? loopCountStr)
    {
        if (_isConfigMode) return;
        if (!_host.IsPluginActive(_instanceId)) return;

        // The work is marshalled to the main thread. The buffer content is treated as a JSON array
        // of PluginAnimationFrame objects, not raw Base64, and is parsed with case-insensitive
        // property names.
        if (!string.IsNullOrEmpty(bufferKey))
        {
            string key = bufferKey;
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                try
                {
                    // 从缓冲区获取
                    var base64Data = GetBuffer != null ? await GetBuffer(key) : null;

                    if (string.IsNullOrEmpty(base64Data))
                        return;

                    // 如果有数据，进行多帧动画设置
                    var loop = loopStr?.ToLowerInvariant() == "true";
                    // loop is true only for "true" in any letter case, so "1" gives false.
                    // loopCount becomes 0 when it is absent or fails uint parsing, so "-1" also
                    // gives 0.
                    uint loopCount = !string.IsNullOrEmpty(loopCountStr) && uint.TryParse(loopCountStr, out var lc) ? lc : 0u;

                    var options = new System.Text.Json.JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    };

                    // Deserialize directly into PluginAnimationFrame
                    var frames = System.Text.Json.JsonSerializer.Deserialize<List<PluginAnimationFrame>>(base64Data, options);

                    // Returning before StartAnimationSequence means no sequence is opened for an
                    // empty list. The host calls must stay in order: start, add frames, then
                    // finalize with the loop settings.
                    if (frames == null || frames.Count == 0)
                        return;

                    // Start new animation sequence
                    _host.StartAnimationSequence(_pluginId);

                    // Add frames directly without decoding Base64 to byte[]
                    _host.AddAnimationFrames(frames);

                    // Finalize
                    await _host.FinalizeAnimation(loop, loopCount);
                }
                catch (Exception)
                {
                }
            });
        }
    }

    /// <summary>
    /// 处理保存配置请求
    /// </summary>
    private void HandleSaveConfig(string? configData)
    {
        // Unlike device actions, saving config is not gated by mode or active state.
        if (!string.IsNullOrEmpty(configData))
        {
            SaveConfig?.Invoke(configData);
        }
    }

    /// <summary>
    /// 处理更新预览请求
    /// </summary>
    private async void HandleUpdatePreview(string? imageData, string? bufferKey)
    {
        // Uses the same buffer lookup as HandleSetImage but passes the Base64 string to
        // UpdatePreview as is, with no decoding or resizing.
        if (!_isConfigMode) return;

        try
        {
            string? base64Data = imageData;

            // 如果有 bufferKey，尝试从缓冲区获取数据
            if (!string.IsNullOrEmpty(bufferKey) && GetBuffer != null)
            {
                base64Data = await GetBuffer(bufferKey);
            }

            if (!string.IsNullOrEmpty(base64Data))
            {
                UpdatePreview?.Invoke(base64Data);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// 处理更新LED预览请求（仅在配置模式下有效）
    /// </summary>
    private void HandleSetLedPreview(string? color, string? ledBitsStr)
    {
        if (!_isConfigMode) return;

        if (!string.IsNullOrEmpty(color))
        {
            // "127" is substituted only for null. An empty or non-numeric ledBitsStr passes
            // through as a string, unlike HandleSetLedColor, which falls back for both.
            UpdateLedPreview?.Invoke(color, ledBitsStr ?? "127");
        }
    }

    /// <summary>
    /// 处理日志记录请求
    /// </summary>
    private void HandleLog(string? message)
    {
        // Logging, library-loaded and pattern-list requests run in either mode and regardless of
        // active state.
        if (!string.IsNullOrEmpty(message))
        {
            LogMessage?.Invoke(message);
        }
    }

    /// <summary>
    /// 处理 pluginlibrary.js 库加载完成回调
    /// </summary>
    private void HandleLibraryLoaded()
    {
        LibraryLoaded?.Invoke();
    }

    /// <summary>
    /// 处理获取场景列表请求
    /// </summary>
    private void HandleGetPatterns()
    {
        GetPatterns?.Invoke();
    }

    /// <summary>
    /// 处理播放预设场景请求
    /// </summary>
    private async void HandlePlayPattern(string? patternName, string? loopStr)
    {
        // Uses the same gating as other device actions; loop is true only for "true" in any letter
        // case.
        if (_isConfigMode) return;
        if (!_host.IsPluginActive(_instanceId)) return;

        if (!string.IsNullOrEmpty(patternName))
        {
            var loop = loopStr?.ToLowerInvariant() == "true";
            await _host.PlayPattern(patternName, loop);
        }
    }

    /// <summary>
    /// 处理停止预设场景请求
    /// </summary>
    private void HandleStopPattern()
    {
        if (_isConfigMode) return;
        if (!_host.IsPluginActive(_instanceId)) return;

        // 停止预设场景
        _host.StopPattern();
    }

    /// <summary>
    /// 处理文件系统桥接请求（Node.js fs 模块替代方案）
    ///
    /// JS 侧通过 `obnoza://filebridge?action=...&path=...&callbackId=...` 触发请求，
    /// 读取 / 列目录等结果通过 `FileBridgeResponse` 事件回传。
    /// 错误分为 "PermissionDenied" / "NotFound" / 其它错误。
    /// </summary>
    private async Task HandleFileBridge(string? action, string? path, string? callbackId)
    {
        // Without both action and callbackId no response is raised at all, so a page waiting on
        // that callbackId never hears back.
        if (string.IsNullOrEmpty(action) || string.IsNullOrEmpty(callbackId))
        {
            return;
        }

        // 配置模式下去掉 instanceId 的 "config_" 前缀
        var instanceId = _isConfigMode && _instanceId.StartsWith("config_")
                                            ? _instanceId.Substring("config_".Length) : _instanceId;
        // Only in config mode is a leading "config_" dropped from the instance id, so "config_abc"
        // becomes "abc" and the config page uses the running instance's id. A null path is passed
        // to the host as an empty string.
        var relativePath = path ?? string.Empty;

        try
        {
            string? payload = null;
            // The action matches case-insensitively. An unknown action raises an error response
            // and returns before the success response below.
            switch (action.ToLowerInvariant())
            {
                case "readtext":
                    payload = await _host.ReadPluginFileTextAsync(instanceId, relativePath);
                    break;
                case "readbytes":
                    payload = await _host.ReadPluginFileBytesAsync(instanceId, relativePath);
                    break;
                case "exists":
                    payload = _host.PluginFileExists(instanceId, relativePath) ? "true" : "false";
                    break;
                case "listdir":
                    payload = _host.ListPluginDir(instanceId, relativePath);
                    break;
                default:
                    FileBridgeResponse?.Invoke(callbackId, null, $"Unknown file bridge action: {action}");
                    return;
            }
            // A success always carries a null error; the payload is whatever the host returned,
            // including null.
            FileBridgeResponse?.Invoke(callbackId, payload, null);
        }
        catch (UnauthorizedAccessException ex)
        {
            // The error text is prefixed so the page can tell the cases apart. "PermissionDenied"
            // covers access errors, "NotFound" covers both missing files and missing directories,
            // and other exceptions send only their message.
            FileBridgeResponse?.Invoke(callbackId, null, $"PermissionDenied: {ex.Message}");
        }
        catch (FileNotFoundException ex)
        {
            FileBridgeResponse?.Invoke(callbackId, null, $"NotFound: {ex.Message}");
        }
        catch (DirectoryNotFoundException ex)
        {
            FileBridgeResponse?.Invoke(callbackId, null, $"NotFound: {ex.Message}");
        }
        catch (Exception ex)
        {
            FileBridgeResponse?.Invoke(callbackId, null, ex.Message);
        }
    }

    /// <summary>
    /// 处理 HTTP 桥接请求（Node.js http/https 模块替代方案）
    ///
    /// JS 侧通过 obnoza://httpbridge?payload=... 下发请求参数，
    /// 由 <see cref="IPluginHost.RequestHttpAsync"/> 执行请求后，通过 `HttpBridgeResponse` 事件回传。
    /// </summary>
    private async Task HandleHttpBridge(string? payloadJson, string? callbackId)
    {
        // With no callbackId there is nowhere to reply, so the request is dropped. An empty
        // payload still gets an error reply.
        if (string.IsNullOrEmpty(callbackId))
        {
            return;
        }
        if (string.IsNullOrEmpty(payloadJson))
        {
            HttpBridgeResponse?.Invoke(callbackId, null, "Empty request payload");
            return;
        }

        try
        {
            // The payload JSON is handed to the host unparsed. Either the host's response string
            // or the exception message goes back under the same callbackId.
            var responseJson = await _host.RequestHttpAsync(payloadJson);
            HttpBridgeResponse?.Invoke(callbackId, responseJson, null);
        }
        catch (Exception ex)
        {
            HttpBridgeResponse?.Invoke(callbackId, null, ex.Message);
        }
    }

    /// <summary>
    /// 处理加密存储请求
    /// </summary>
    private async void HandleSecureStorage(string? action, string? key, string? value, string? callbackId)
    {
        // Without both action and key the request ends with no reply, even for getitem.
        if (string.IsNullOrEmpty(action) || string.IsNullOrEmpty(key))
        {
            return;
        }

        try
        {
            
            // Strips the "config_" prefix the same way as the file bridge, so both modes read and
            // write the same instance's entries.
            var instanceId = _instanceId;
            
            if (_isConfigMode)
            {
                // 清理instanceId
                if (_instanceId.StartsWith("config_"))
                {
                    instanceId = _instanceId.Substring("config_".Length);
                }
            }

            switch (action.ToLowerInvariant())
            {
                // Only getitem replies. setitem with a null value does nothing, and neither
                // setitem nor removeitem sends a confirmation.
                case "setitem":
                    if (value != null)
                    {
                        _host.SecureStorageSetItem(instanceId, key, value);
                    }
                    break;
                case "getitem":
                    var storedValue = _host.SecureStorageGetItem(instanceId, key);
                    if (!string.IsNullOrEmpty(callbackId))
                    {
                        this.SecureStorageResponse?.Invoke(callbackId, storedValue, null);
                    }
                    break;
                case "removeitem":
                    _host.SecureStorageRemoveItem(instanceId, key);
                    break;
            }
        }
        catch (Exception ex)
        {
            // Failures are reported only for getitem with a callbackId; setitem and removeitem
            // errors are silent.
            if (action.ToLowerInvariant() == "getitem" && !string.IsNullOrEmpty(callbackId))
            {
                this.SecureStorageResponse?.Invoke(callbackId, null, ex.Message);
            }
        }
    }
}
