/*
 * Inspects, installs and uninstalls user plugin bundles, which are ZIP archives, under an app data
 * folder. The constructor loads the saved list of user-installed ids and wipes leftover staging,
 * and LoadDefaultPluginIdsAsync must then fill the built-in id set before inspection or uninstall
 * can tell reserved ids apart. InspectAsync opens the archive read-only and returns an
 * InstallPreview. That preview holds either a fatal error, or the manifest, icon, capability list
 * and warnings. InstallAsync takes the preview, reopens the same ZIP path, extracts it into a
 * unique staging folder and moves that folder to Plugins/{id}. Install and uninstall both update
 * the tracked id set and rewrite CustomPlugins.json.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Maui.Devices;

namespace ObnoZa.Plugins;

/// <summary>
///     High-level manager for user-installed plugin bundles (.obnozaplugin).
///     Keeps the list of user-installed plugin ids. Handles inspect
///     (validate + capability summary), install (extract to staging, then
///     move into place) and uninstall. Built-in plugins are rejected here.
/// </summary>
public class PluginInstallationService
{
    /// <summary>
    /// Extension of plugin bundle files, including the leading dot.
    /// </summary>
    public const string BundleExtension = ".obnozaplugin";

    /// <summary>
    ///     MIME type of a plugin bundle.
    /// </summary>
    public const string BundleMimeType = "application/vnd.obnoza.plugin";

    /// <summary>
    /// The id becomes a folder name in Path.Combine(_pluginsDir, id), and this anchored pattern
    /// allows only 1 to 64 ASCII letters, digits, '_' or '-'; e.g. "my-plugin_2" passes while "my
    /// plugin", "a.b" or a 65-character id fails.
    /// </summary>
    private static readonly Regex IdRegex =
        new(@"^[a-zA-Z0-9_-]{1,64}$", RegexOptions.Compiled);

    /// <summary>
    /// Entries that must sit at the archive root, matched case-insensitively by FindEntry; a
    /// missing one is the first check InspectArchive fails on.
    /// </summary>
    private static readonly string[] RequiredFiles =
    {
        "manifest.json",
        "main.html",
        "config.html"
    };

    /// <summary>
    /// A new options object is built on each access; case-insensitive names let manifest keys such
    /// as "id" bind to the Id property, and indenting applies to the saved id list.
    /// </summary>
    private static JsonSerializerOptions JsonOptions => new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Root folder holding one subfolder per installed plugin, named by its id.
    /// </summary>
    private readonly string _pluginsDir;
    /// <summary>
    /// Holds per-install extraction folders; it is deleted wholesale at construction, so nothing in
    /// it survives a restart.
    /// </summary>
    private readonly string _stagingRoot;
    /// <summary>
    /// JSON array of user-installed ids, read at construction and rewritten after each successful
    /// install or uninstall.
    /// </summary>
    private readonly string _customMetadataPath;

    /// <summary>
    /// Ids installed through this service; lookups ignore case, so "Clock" and "clock" count as one
    /// plugin. LoadCustomIds replaces the set outright when the metadata file parses.
    /// </summary>
    private HashSet<string> _customIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Built-in ids; empty until LoadDefaultPluginIdsAsync completes, and while empty no id counts
    /// as reserved.
    /// </summary>
    private IReadOnlySet<string> _defaultIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    public PluginInstallationService(string appDataPath)
    {
        _pluginsDir = Path.Combine(appDataPath, "Plugins");
        _stagingRoot = Path.Combine(appDataPath, ".plugin-staging");
        _customMetadataPath = Path.Combine(appDataPath, "CustomPlugins.json");
        // Both steps swallow their own exceptions, so construction does not fail on a corrupt id
        // list or a staging folder that can't be deleted.
        LoadCustomIds();
        TryCleanupStaleStaging();
    }

    /// <summary>
    ///     Wipes the staging root on startup so any half-installed bundle
    ///     left from a previous crashed install doesn't clutter the dir.
    /// </summary>
    private void TryCleanupStaleStaging()
    {
        try
        {
            // The recursive delete also removes the staging root itself; InstallAsync recreates it
            // through CreateDirectory on the next install.
            if (Directory.Exists(_stagingRoot)) Directory.Delete(_stagingRoot, true);
        }
        catch (Exception)
        {
            // best-effort: a leftover staging dir isn't load-bearing
        }
    }

    /// <summary>
    ///     Async load of the default (built-in) plugin ID set. Must be
    ///     awaited before any InspectAsync call to know which IDs collide.
    /// </summary>
    public async Task LoadDefaultPluginIdsAsync()
    {
        _defaultIds = await DefaultPluginsHelper.GetDefaultPluginIdsAsync();
    }

    public bool IsCustomPlugin(string pluginId)
    {
        // Reflects only ids recorded by an install or loaded from CustomPlugins.json; folders
        // placed under Plugins some other way are not counted.
        return _customIds.Contains(pluginId);
    }

    /// <summary>
    /// Returns the live set itself, so what callers hold changes with later installs and uninstalls
    /// until LoadCustomIds replaces the field.
    /// </summary>
    public IReadOnlyCollection<string> CustomPluginIds => _customIds;

    /// <summary>
    ///     Validates a .obnozaplugin file without writing anything to disk.
    ///     Returns a preview object describing what would happen on install
    ///     (new plugin vs. upgrade vs. blocker) and which file access the
    ///     plugin asks for.
    /// </summary>
    public async Task<InstallPreview> InspectAsync(string zipPath)
    {
        // Checked first so a missing file gives a clear message instead of an I/O exception text.
        if (!File.Exists(zipPath))
            return Fatal(zipPath, "ZIP file not found.");

        try
        {
            // The archive is open only for inspection; InstallAsync reopens the file by ZipPath
            // and reads whatever the file holds at that time.
            using var archive = ZipFile.OpenRead(zipPath);
            return await InspectArchive(archive, zipPath);
        }
        catch (InvalidDataException)
        {
            // ZipFile.OpenRead throws InvalidDataException for a file that isn't a ZIP, e.g. a
            // renamed text file.
            return Fatal(zipPath, "This file is not a valid ZIP archive.");
        }
        catch (Exception e)
        {
            return Fatal(zipPath, $"Couldn't read ZIP: {e.Message}");
        }
    }

    /// <summary>
    ///     Extracts a previously inspected bundle into Plugins/{id}/ via
    ///     a staging directory and a move. On failure, the staging dir
    ///     is cleaned up.
    /// </summary>
    public async Task<InstallResult> InstallAsync(InstallPreview preview)
    {
        // A preview from Fatal has FatalError set, so its message is passed through; the fallback
        // text covers a preview with neither an error nor a manifest.
        if (!preview.CanInstall || preview.Manifest == null)
            return new InstallResult
            {
                Success = false,
                ErrorMessage = preview.FatalError ?? "Preview not installable."
            };

        var pluginId = preview.Manifest.Id;
        var targetDir = Path.Combine(_pluginsDir, pluginId);
        // A fresh GUID suffix (32 hex digits, no dashes) keeps repeated installs of the same id in
        // separate staging folders.
        var stagingDir = Path.Combine(_stagingRoot, $"{pluginId}-{Guid.NewGuid():N}");

        try
        {
            // CreateDirectory also creates the staging root if the constructor's cleanup removed
            // it.
            Directory.CreateDirectory(stagingDir);

            using var archive = ZipFile.OpenRead(preview.ZipPath);
            foreach (var entry in archive.Entries)
            {
                // Directory entries such as "assets/" have an empty Name and are skipped; their
                // folders are created below from each file's parent path.
                if (string.IsNullOrEmpty(entry.Name))
                    continue;
                if (IsUnsafePath(entry.FullName))
                    continue; // already validated in InspectAsync, belt-and-suspenders

                // ZIP entry names use '/', so they are converted for Path.Combine; e.g.
                // "img/a.png" becomes "img\a.png" on Windows.
                var relative = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
                var dest = Path.Combine(stagingDir, relative);
                var parent = Path.GetDirectoryName(dest);
                if (!string.IsNullOrEmpty(parent) && !Directory.Exists(parent))
                    Directory.CreateDirectory(parent);

                // The entry stream and the file handle are disposed at the end of each loop
                // iteration, before the next entry is opened.
                await using var src = entry.Open();
                await using var dst = File.Create(dest);
                await src.CopyToAsync(dst);
            }

            // Remove old version (upgrade path), then move staging in
            if (Directory.Exists(targetDir)) Directory.Delete(targetDir, true);
            // Directory.Move throws when the destination already exists, which is why any old
            // folder is removed first.
            Directory.Move(stagingDir, targetDir);

            // The id is recorded only after the move succeeds; on an upgrade it is already present
            // and Add changes nothing.
            _customIds.Add(pluginId);
            // SaveCustomIds swallows its own errors, so a failed write still reports success and
            // the id stays tracked only in memory until a later save succeeds.
            await SaveCustomIds();

            return new InstallResult { Success = true, PluginId = pluginId };
        }
        catch (Exception e)
        {
            // Only the staging copy is removed here; _customIds and the metadata file are left as
            // they were.
            try
            {
                if (Directory.Exists(stagingDir)) Directory.Delete(stagingDir, true);
            }
            catch
            {
                /* best-effort cleanup */
            }

            return new InstallResult
            {
                Success = false,
                PluginId = pluginId,
                ErrorMessage = $"Installation failed: {e.Message}"
            };
        }
    }

    /// <summary>
    ///     Removes an installed user plugin by deleting Plugins/{id}/.
    ///     Built-in plugins (id in _defaultIds) are refused.
    /// </summary>
    public async Task<UninstallResult> UninstallAsync(string pluginId)
    {
        // Relies on LoadDefaultPluginIdsAsync having run; before that the set is empty and this
        // check lets every id through.
        if (_defaultIds.Contains(pluginId))
            return new UninstallResult
            {
                Success = false,
                ErrorMessage = "Built-in plugins can't be uninstalled."
            };

        // Only tracked ids can be removed, so a folder under Plugins that was never recorded stays
        // in place.
        if (!_customIds.Contains(pluginId))
            return new UninstallResult
            {
                Success = false,
                ErrorMessage = "This plugin isn't tracked as user-installed."
            };

        try
        {
            var dir = Path.Combine(_pluginsDir, pluginId);
            // A folder that is already gone is not an error; the id is still dropped from the
            // tracked set.
            if (Directory.Exists(dir)) Directory.Delete(dir, true);

            _customIds.Remove(pluginId);
            await SaveCustomIds();

            return new UninstallResult { Success = true };
        }
        catch (Exception e)
        {
            return new UninstallResult
            {
                Success = false,
                ErrorMessage = $"Uninstall failed: {e.Message}"
            };
        }
    }

    /// <summary>
    /// Runs the checks in a fixed order and returns at the first failure: required files, manifest
    /// parse, id, name, version, reserved id, then path safety. Only a bundle that passes all of
    /// them gets an icon, upgrade info, capabilities and warnings. Failures after the parse carry
    /// the manifest.
    /// </summary>
    private async Task<InstallPreview> InspectArchive(ZipArchive archive, string zipPath)
    {
        // FindEntry compares full entry names, so a file inside a subfolder such as
        // "plugin/main.html" does not satisfy this check.
        foreach (var required in RequiredFiles)
            if (FindEntry(archive, required) == null)
                return Fatal(zipPath, $"Missing {required} at the ZIP root.");

        PluginManifest manifest;
        try
        {
            // Non-null here because the required-files loop already found this entry.
            var entry = FindEntry(archive, "manifest.json")!;
            await using var stream = entry.Open();
            using var reader = new StreamReader(stream);
            // A JSON literal null deserializes to null and is turned into an exception, which
            // lands in the generic catch below.
            manifest = JsonSerializer.Deserialize<PluginManifest>(await reader.ReadToEndAsync(), JsonOptions)
                       ?? throw new InvalidOperationException("Manifest deserialized to null.");
        }
        catch (JsonException e)
        {
            return Fatal(zipPath, $"manifest.json isn't valid JSON: {e.Message}");
        }
        catch (Exception e)
        {
            return Fatal(zipPath, $"Couldn't read manifest.json: {e.Message}");
        }

        if (string.IsNullOrWhiteSpace(manifest.Id))
            return Fatal(zipPath, "manifest.json is missing \"id\".", manifest);
        if (!IdRegex.IsMatch(manifest.Id))
            return Fatal(zipPath,
                $"Plugin id \"{manifest.Id}\" is invalid. Use letters, digits, '-' and '_' only (max 64 chars).",
                manifest);
        if (string.IsNullOrWhiteSpace(manifest.Name))
            return Fatal(zipPath, "manifest.json is missing \"name\".", manifest);
        if (string.IsNullOrWhiteSpace(manifest.Version))
            return Fatal(zipPath, "manifest.json is missing \"version\".", manifest);
        // Runs after the format checks; while the default set is empty it never fires.
        if (_defaultIds.Contains(manifest.Id))
            return Fatal(zipPath,
                $"Plugin id \"{manifest.Id}\" is reserved by a built-in plugin.",
                manifest);

        // Every entry is scanned, directories included, and one unsafe name rejects the whole
        // bundle before anything else is read.
        foreach (var entry in archive.Entries)
            if (IsUnsafePath(entry.FullName))
                return Fatal(zipPath, $"ZIP contains an unsafe path: {entry.FullName}", manifest);

        // The icon is optional; a missing or unreadable icon.png leaves this null without failing
        // inspection.
        byte[] iconBytes = null;
        var iconEntry = FindEntry(archive, "icon.png");
        if (iconEntry != null)
            try
            {
                await using var s = iconEntry.Open();
                using var ms = new MemoryStream();
                await s.CopyToAsync(ms);
                iconBytes = ms.ToArray();
            }
            catch
            {
                /* optional, ignore */
            }

        var targetDir = Path.Combine(_pluginsDir, manifest.Id);
        // Upgrade is decided by whether the folder exists, not by the tracked id set.
        var isUpgrade = Directory.Exists(targetDir);
        string previousVersion = null;
        if (isUpgrade)
            try
            {
                var existingManifestPath = Path.Combine(targetDir, "manifest.json");
                if (File.Exists(existingManifestPath))
                {
                    var existing = JsonSerializer.Deserialize<PluginManifest>(
                        await File.ReadAllTextAsync(existingManifestPath), JsonOptions);
                    // Stays null when the old manifest is missing, parses to null or has no
                    // version.
                    previousVersion = existing?.Version;
                }
            }
            catch
            {
                /* old manifest unreadable, previous version stays unknown */
            }

        var matchesPlatform = MatchesCurrentPlatform(manifest.SupportedPlatforms);
        var capabilities = BuildCapabilityList(manifest);
        var warnings = new List<string>();
        if (string.IsNullOrWhiteSpace(manifest.Description))
            warnings.Add(ObnoZa.Resources.Strings.AppResources.InstallPlugin_Warning_NoDescription);
        if (string.IsNullOrWhiteSpace(manifest.Author))
            warnings.Add(ObnoZa.Resources.Strings.AppResources.InstallPlugin_Warning_NoAuthor);
        // A mismatch only adds a warning; CanInstall does not look at the platform.
        if (!matchesPlatform && manifest.SupportedPlatforms is { Count: > 0 })
            warnings.Add(string.Format(
                ObnoZa.Resources.Strings.AppResources.InstallPlugin_Warning_PlatformMismatch,
                string.Join(", ", manifest.SupportedPlatforms)));
        if (capabilities.Any(c => c.IsBroad))
            warnings.Add(ObnoZa.Resources.Strings.AppResources.InstallPlugin_Warning_BroadFileAccess);

        // FatalError stays null here, so CanInstall is true; SupportedPlatforms falls back to an
        // empty list when the manifest omits it.
        return new InstallPreview
        {
            ZipPath = zipPath,
            Manifest = manifest,
            IconBytes = iconBytes,
            Capabilities = capabilities,
            Warnings = warnings,
            IsUpgrade = isUpgrade,
            PreviousVersion = previousVersion,
            SupportedPlatforms = manifest.SupportedPlatforms ?? new List<string>(),
            MatchesCurrentPlatform = matchesPlatform
        };
    }

    private static List<CapabilityItem> BuildCapabilityList(PluginManifest manifest)
    {
        var list = new List<CapabilityItem>();

        if (manifest.FileAccess != null)
            foreach (var rule in manifest.FileAccess)
            {
                if (string.IsNullOrWhiteSpace(rule.Pattern))
                    continue;
                // Trimming before the comparison makes " ** " count as the bare "**" pattern.
                var trimmed = rule.Pattern.Trim();
                list.Add(new CapabilityItem
                {
                    Description = trimmed == "**"
                        ? ObnoZa.Resources.Strings.AppResources.InstallPlugin_Capability_BroadFileAccess
                        : string.Format(ObnoZa.Resources.Strings.AppResources.InstallPlugin_Capability_FileAccess,
                            trimmed),
                    Purpose = string.IsNullOrWhiteSpace(rule.Purpose)
                        ? null
                        : rule.Purpose,
                    IsBroad = trimmed.Contains("**")
                });
            }

        list.Add(new CapabilityItem
        {
            Description = ObnoZa.Resources.Strings.AppResources.InstallPlugin_Capability_BuiltIn_Display,
            IsBuiltIn = true
        });
        list.Add(new CapabilityItem
        {
            Description = ObnoZa.Resources.Strings.AppResources.InstallPlugin_Capability_BuiltIn_Settings,
            IsBuiltIn = true
        });

        return list;
    }

    /// <summary>
    /// Returns the first entry whose full name equals name ignoring case, so "Manifest.JSON"
    /// matches "manifest.json"; returns null when none does.
    /// </summary>
    private static ZipArchiveEntry FindEntry(ZipArchive archive, string name)
    {
        return archive.Entries.FirstOrDefault(e =>
            string.Equals(e.FullName, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Flags rooted names and any ".." segment after backslashes are normalized. "../x.js" and
    /// "a\..\b" are unsafe, while "a..b/c.js" passes because ".." must be a whole segment. Empty
    /// names count as not unsafe.
    /// </summary>
    private static bool IsUnsafePath(string entryName)
    {
        if (string.IsNullOrEmpty(entryName)) return false;
        if (Path.IsPathRooted(entryName)) return true;
        return entryName.Replace('\\', '/')
            .Split('/')
            .Any(p => p == "..");
    }

    /// <summary>
    /// A null or empty list means universal and returns true. Otherwise each non-blank name is
    /// trimmed, lowercased and compared with the running platform, and aliases match together:
    /// "mac" and "osx" both accept MacCatalyst and macOS. Unknown names such as "linux" are
    /// ignored, so a list made only of unknown names returns false.
    /// </summary>
    private static bool MatchesCurrentPlatform(IList<string> supported)
    {
        if (supported == null || supported.Count == 0) return true;
        var current = DeviceInfo.Current.Platform;
        foreach (var p in supported)
            if (!string.IsNullOrWhiteSpace(p))
                switch (p.Trim().ToLowerInvariant())
                {
                    case "windows":
                    case "winui":
                    case "win":
                        if (current == DevicePlatform.WinUI)
                            return true;
                        break;
                    case "macos":
                    case "mac":
                    case "osx":
                    case "maccatalyst":
                        if (current == DevicePlatform.MacCatalyst
                            || current == DevicePlatform.macOS)
                            return true;
                        break;
                    case "ios":
                        if (current == DevicePlatform.iOS) return true;
                        break;
                    case "android":
                        if (current == DevicePlatform.Android) return true;
                        break;
                }

        return false;
    }

    /// <summary>
    /// The preview it builds has FatalError set, so CanInstall is false; the manifest is attached
    /// only for failures found after it was parsed.
    /// </summary>
    private static InstallPreview Fatal(string zipPath, string error, PluginManifest manifest = null)
    {
        return new()
        {
            ZipPath = zipPath,
            Manifest = manifest,
            FatalError = error
        };
    }

    /// <summary>
    /// Keeps the empty set from the field initializer when the file is missing or unreadable or
    /// holds JSON null; ids that differ only in case collapse into one.
    /// </summary>
    private void LoadCustomIds()
    {
        try
        {
            if (!File.Exists(_customMetadataPath)) return;
            var ids = JsonSerializer.Deserialize<List<string>>(
                File.ReadAllText(_customMetadataPath), JsonOptions);
            if (ids != null) _customIds = new HashSet<string>(ids, StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            // missing or unreadable metadata → no user plugins tracked yet
        }
    }

    /// <summary>
    /// Writes the set as an indented JSON array, replacing the whole file; the order follows the
    /// HashSet's enumeration, not install order.
    /// </summary>
    private async Task SaveCustomIds()
    {
        try
        {
            var json = JsonSerializer.Serialize(_customIds.ToList(), JsonOptions);
            await File.WriteAllTextAsync(_customMetadataPath, json);
        }
        catch (Exception)
        {
            // best-effort: the id list is rewritten on the next change
        }
    }
}

/// <summary>
/// Output of InspectAsync and input to InstallAsync; a fatal preview carries only ZipPath,
/// FatalError and possibly Manifest, with its lists left empty.
/// </summary>
public class InstallPreview
{
    public required string ZipPath { get; init; }
    public PluginManifest Manifest { get; init; }
    public byte[] IconBytes { get; init; }
    public IReadOnlyList<CapabilityItem> Capabilities { get; init; } = Array.Empty<CapabilityItem>();
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
    public string FatalError { get; init; }
    public bool IsUpgrade { get; init; }
    public string PreviousVersion { get; init; }

    /// <summary>
    ///     Platforms the bundle declared in manifest.json's
    ///     "supportedPlatforms" array. Plugins that don't declare the
    ///     field are universal and this stays empty. Examples:
    ///     ["windows"], ["macos", "ios"], ["android"].
    /// </summary>
    public IReadOnlyList<string> SupportedPlatforms { get; init; } = Array.Empty<string>();

    /// <summary>
    ///     True when the current build runs on one of the declared
    ///     SupportedPlatforms (or when no platforms are declared at all).
    ///     False adds a platform-mismatch warning; installing is still allowed.
    /// </summary>
    public bool MatchesCurrentPlatform { get; init; } = true;

    /// <summary>
    /// Both conditions are needed, because Fatal previews made after the manifest parsed have a
    /// manifest but also an error.
    /// </summary>
    public bool CanInstall => FatalError == null && Manifest != null;
}

/// <summary>
/// One line of the capability list; IsBuiltIn marks the two entries that BuildCapabilityList adds
/// for every plugin, and IsBroad marks patterns containing "**".
/// </summary>
public class CapabilityItem
{
    public required string Description { get; init; }
    public string Purpose { get; init; }
    public bool IsBroad { get; init; }
    public bool IsBuiltIn { get; init; }
}

public class InstallResult
{
    public bool Success { get; init; }
    public string PluginId { get; init; }
    public string ErrorMessage { get; init; }
}

public class UninstallResult
{
    public bool Success { get; init; }
    public string ErrorMessage { get; init; }
}
