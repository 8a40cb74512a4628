/*
 * Declares what a plugin exposes: descriptive string metadata, an asynchronous lifecycle started
 * with a host object and ended by Shutdown, and configuration passed as strings.
 */
namespace ObnoZa.Plugins;

public interface IPlugin
{
    string Id { get; }
    string Name { get; }
    string Description { get; }
    string Version { get; }
    string Author { get; }

    Task Initialize(IPluginHost host);
    Task Shutdown();
    Task<string> GetConfigurationHtml();
    Task SaveConfiguration(string config);
    Task<string> LoadConfiguration();

    /// <summary>When true, the plugin has an interactive mode.</summary>
    bool HasInteractiveMode { get; }
}
