/*
 * Copies the helper script embedded in the assembly to pluginlibrary.js in a Plugins folder under
 * the custom app data directory, creating that folder when it is missing.
 */
namespace ObnoZa.Plugins
{
    internal class PluginsLibraryHelper
    {
        public static void UpdatePluginLibrary()
        {
            var pluginsDir = Path.Combine(CustomAppInfoService.CustomAppDataDirectory(), "Plugins");
            if (!Directory.Exists(pluginsDir))
            {
                Directory.CreateDirectory(pluginsDir);
            }

            var libraryPath = Path.Combine(pluginsDir, "pluginlibrary.js");
            using var stream = typeof(PluginsLibraryHelper).Assembly.GetManifestResourceStream("ObnoZa.Resources.Scripts.pluginlibrary.js");
            // If the embedded resource is not found, the method returns and any existing file is
            // left as it is.
            if (stream == null)
            {
                return;
            }

            using var reader = new StreamReader(stream);
            var content = reader.ReadToEnd();
            // Overwrites the file on each call, so the copy on disk follows the embedded content.
            File.WriteAllText(libraryPath, content);
        }
    }
}
