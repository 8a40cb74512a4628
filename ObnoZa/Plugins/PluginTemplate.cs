/*
 * Describes a plugin available on disk, with its metadata, directory and icon, and builds runnable
 * instances from it. Unlike PluginManifest, IconBackgroundColor starts from a fixed hex default
 * rather than empty.
 */
namespace ObnoZa.Plugins
{
    public class PluginTemplate
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
        public string Author { get; set; } = string.Empty;
        public string DirectoryPath { get; set; } = string.Empty;
        public string IconPath { get; set; } = string.Empty;
        public string PreviewImage { get; set; } = string.Empty;
        public string IconBackgroundColor { get; set; } = "#7D2BC4";
        public bool HasInteractiveMode { get; set; }
        public List<PluginManifest.FileAccessRule> FileAccess { get; set; }
        public bool IsCustom { get; set; }

        /// <summary>
        /// Each call returns a new object built from the same Id and DirectoryPath. The flag
        /// chooses the configuration-page plugin instead of the main display one.
        /// </summary>
        public IPlugin CreateInstance(bool isConfigInstance = false)
        {
            if (isConfigInstance)
            {
                return new ConfigWebViewPlugin(Id, DirectoryPath);
            }

            return new WebViewPlugin(Id, DirectoryPath);
        }
    }
}
