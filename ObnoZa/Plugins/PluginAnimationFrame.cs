namespace ObnoZa.Plugins;

/// <summary>
/// One frame of a plugin's animation, as the plugin sends it in JSON: base64 image data and its
/// delay in milliseconds.
/// </summary>
public class PluginAnimationFrame
{
    public string ImageData { get; set; } = string.Empty;
    public uint Delay { get; set; }
}
