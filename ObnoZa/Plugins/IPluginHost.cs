using System.Collections.Generic;
using System.Threading.Tasks;

namespace ObnoZa.Plugins;

/// <summary>
/// This picks whether a single plugin or a playlist drives playback.
/// </summary>
public enum PluginPlaybackMode
{
    Plugin,
    Playlist,
    Single
}

public interface IPluginHost
{
    PluginInstance? GetInstance(string instanceId);
    Task SendImageToDevice(byte[] imageData, string? pluginName = null);

    /// <summary>Sets the color of the device LEDs selected by <paramref name="ledBits"/>.</summary>
    Task SetLedColor(string hexColor, int ledBits = 127);

    /// <summary>Starts a new animation sequence for the given plugin.</summary>
    void StartAnimationSequence(string? pluginName = null);

    /// <summary>Queues an animation frame. Call between
    /// <see cref="StartAnimationSequence"/> and <see cref="FinalizeAnimation"/>.</summary>
    /// <param name="frameData">Encoded frame bytes.</param>
    /// <param name="frameDelay">Delay of the frame.</param>
    void AddAnimationFrame(byte[] frameData, uint frameDelay);

    /// <summary>Batch overload of <see cref="AddAnimationFrame"/>. Frames queue in list order.</summary>
    void AddAnimationFrames(List<PluginAnimationFrame> frames);

    /// <summary>Finalizes the queued animation frames.</summary>
    /// <param name="loop">Whether the animation repeats.</param>
    /// <param name="loopCount">Number of repetitions.</param>
    Task FinalizeAnimation(bool loop, uint loopCount);

    /// <summary>Plays the named pattern on the device.</summary>
    /// <seealso cref="StartAnimationSequence"/>
    /// <seealso cref="AddAnimationFrame"/>
    /// <seealso cref="AddAnimationFrames"/>
    /// <seealso cref="FinalizeAnimation"/>
    Task PlayPattern(string patternName, bool loop = false);
    Task StopPattern();
    Task<string?> GetPluginConfig(string instanceId);
    Task SavePluginConfig(string instanceId, string config);
    Task<byte[]?> GetPluginResource(string templateId, string resourcePath);
    bool IsPluginActive(string instanceId);
    Task OpenUrlInPanel(string url, string pluginInstanceId);
    bool IsBrowserPanelOpen { get; }
    /// <summary>
    /// Every secure storage entry is keyed by both instance id and key, so plugin instances don't
    /// share entries.
    /// </summary>
    public void SecureStorageSetItem(string instanceId, string key, string value);
    public string? SecureStorageGetItem(string instanceId, string key);
    public void SecureStorageRemoveItem(string instanceId, string key);
    // Common async agnostic methods working with string (file reading, bytes encoded to base64)
    public Task<string?> ReadPluginFileTextAsync(string instanceId, string path);
    /// <summary>
    /// The file's bytes come back base64-encoded as a string, so callers must decode before use.
    /// </summary>
    public Task<string?> ReadPluginFileBytesAsync(string instanceId, string path);
    bool PluginFileExists(string instanceId, string path);
    string? ListPluginDir(string instanceId, string path);

    /// <summary>Performs an HTTP request described as JSON and returns the response as JSON.</summary>
    Task<string?> RequestHttpAsync(string requestJson);
}
