/*
 * Holds a plugin's descriptive metadata as plain settable properties: identity and display fields,
 * platform and developer-only flags, file-access rules, and the main and config UI pages. The
 * strings start empty and UI starts as an empty PluginUI, so none of those need a null check.
 */
namespace ObnoZa.Plugins
{
    public class PluginManifest
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
        public string Author { get; set; } = string.Empty;
        public string PreviewImage { get; set; } = string.Empty;
        public string IconBackgroundColor { get; set; } = string.Empty;
        public bool HasInteractiveMode { get; set; }
        /// <summary>
        /// This list has no initializer, and neither does FileAccess, so both stay null unless a
        /// value is assigned.
        /// </summary>
        public List<string> SupportedPlatforms { get; set; }
        public bool DeveloperOnly { get; set; }
        public List<FileAccessRule> FileAccess { get; set; }
        public PluginUI UI { get; set; } = new PluginUI();

        public class PluginUI
        {
            public string Main { get; set; } = string.Empty;
            public string Config { get; set; } = string.Empty;
        }

        public class FileAccessRule
        {
            public string Pattern { get; set; } = string.Empty;
            public string Purpose { get; set; } = string.Empty;
        }
    }
}
