/*
 * Immutable record of a playback mode, plugin id and device key.
 */
namespace ObnoZa.Plugins
{
    public sealed record PluginPlaybackState(PluginPlaybackMode Mode, string PluginId, string DeviceKey);
}
