/*
 * Scans the plugins folder, turns each readable manifest.json into a PluginTemplate keyed by its
 * folder name, and then replaces the lookup table, the developer-only set and the observable list.
 * The list is refilled on the main thread for binding. GetPluginTemplate and GetPluginResource
 * read the table, so they find templates only after a discovery run.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using ObnoZa.Utils;

namespace ObnoZa.Plugins;

/// <summary>
/// Finds the plugin templates: each folder under Plugins in app data that holds a manifest.json.
/// Developer-only templates are listed only in Developer Mode.
/// </summary>
public class PluginDiscoveryService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly string _pluginsDir;
    /// <summary>
    /// Ids compare without regard to case, so folders whose names differ only in case share one
    /// entry, and the later one replaces the earlier.
    /// </summary>
    private readonly Dictionary<string, PluginTemplate> _templates = new(StringComparer.OrdinalIgnoreCase);
    private HashSet<string> _developerOnlyIds = new(StringComparer.OrdinalIgnoreCase);

    public PluginDiscoveryService(string appDataPath)
    {
        _pluginsDir = Path.Combine(appDataPath, DefaultPluginsHelper.PluginsDirName);
    }

    public ObservableCollection<PluginTemplate> AvailablePlugins { get; } = new();

    public IReadOnlySet<string> DeveloperOnlyPluginIds => _developerOnlyIds;

    /// <summary>
    /// Results are gathered in locals and published only after every folder has been read.
    /// </summary>
    public async Task DiscoverPluginTemplates(HashSet<string> customIds)
    {
        var templates = new List<PluginTemplate>();
        var developerOnlyIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var dirs = Directory.Exists(_pluginsDir) ? Directory.GetDirectories(_pluginsDir) : [];
        foreach (var dir in dirs.Order(StringComparer.OrdinalIgnoreCase))
        {
            var manifestPath = Path.Combine(dir, "manifest.json");
            if (!File.Exists(manifestPath))
                continue;
            try
            {
                var manifest = JsonSerializer.Deserialize<PluginManifest>(await File.ReadAllTextAsync(manifestPath), JsonOptions);
                // A manifest holding JSON null is skipped without a report.
                if (manifest == null)
                    continue;
                // The folder name is the id: the plugin's pages and files are found under it.
                var id = Path.GetFileName(dir);
                var iconPath = Path.Combine(dir, "icon.png");
                // An empty name falls back to the id, a missing icon.png to an empty path and an
                // empty colour to #7D2BC4. Absent fileAccess rules become an empty list, which
                // lets FileAccessProvider allow no file.
                templates.Add(new PluginTemplate
                {
                    Id = id,
                    Name = string.IsNullOrEmpty(manifest.Name) ? id : manifest.Name,
                    Description = manifest.Description,
                    Version = manifest.Version,
                    Author = manifest.Author,
                    DirectoryPath = dir,
                    IconPath = File.Exists(iconPath) ? iconPath : string.Empty,
                    PreviewImage = manifest.PreviewImage,
                    IconBackgroundColor = string.IsNullOrEmpty(manifest.IconBackgroundColor) ? "#7D2BC4" : manifest.IconBackgroundColor,
                    HasInteractiveMode = manifest.HasInteractiveMode,
                    FileAccess = manifest.FileAccess ?? [],
                    IsCustom = customIds.Contains(id)
                });
                if (manifest.DeveloperOnly)
                    developerOnlyIds.Add(id);
            }
            catch (Exception ex)
            {
                // A bad manifest is reported and skipped, and the scan goes on with the next
                // folder.
                SentryHelper.CaptureManualException(ex, "Plugin manifest unreadable", false, "continue");
            }
        }

        _templates.Clear();
        foreach (var template in templates)
            _templates[template.Id] = template;
        // The set is replaced, not cleared, so a reference already taken from
        // DeveloperOnlyPluginIds keeps the old ids.
        _developerOnlyIds = developerOnlyIds;

        // Developer Mode is read at discovery time, so switching it changes the list only after
        // another run.
        var visible = templates.Where(t => UserSettings.IsDeveloperMode || !developerOnlyIds.Contains(t.Id)).ToList();
        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            AvailablePlugins.Clear();
            foreach (var template in visible)
                AvailablePlugins.Add(template);
        });
    }

    public PluginTemplate? GetPluginTemplate(string templateId) =>
        _templates.GetValueOrDefault(templateId);

    /// <summary>A file of the template's folder; null when it is missing or outside the folder.</summary>
    public async Task<byte[]?> GetPluginResource(string templateId, string resourcePath)
    {
        if (GetPluginTemplate(templateId) is not { } template)
            return null;
        // The trailing separator makes "Plugins/clock2" fail the prefix check for the root
        // "Plugins/clock". GetFullPath has already resolved any ".." segments before the check.
        var root = Path.GetFullPath(template.DirectoryPath) + Path.DirectorySeparatorChar;
        var path = Path.GetFullPath(Path.Combine(root, resourcePath));
        if (!path.StartsWith(root, StringComparison.Ordinal) || !File.Exists(path))
            return null;
        return await File.ReadAllBytesAsync(path);
    }
}
