using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ObnoZa.Plugins;

/// <summary>
/// Lets a plugin instance read files of its own plugin folder, and only those its manifest's
/// fileAccess patterns name ("*" within a folder, "**" across folders, "?" one character).
/// Anything else throws UnauthorizedAccessException.
/// </summary>
public class FileAccessProvider
{
    private readonly ConcurrentDictionary<string, List<Regex>> _rules = new();
    private readonly ConcurrentDictionary<string, List<Regex>> _folderRules = new();

    public void Register(string instanceId, List<PluginManifest.FileAccessRule> rules)
    {
        var patterns = (rules ?? [])
            .Where(r => !string.IsNullOrWhiteSpace(r.Pattern))
            .Select(r => r.Pattern.Trim().Replace('\\', '/'))
            .ToList();
        _rules[instanceId] = patterns.Select(GlobToRegex).ToList();
        _folderRules[instanceId] = patterns.SelectMany(FolderGlobs).Select(GlobToRegex).ToList();
    }

    public void Unregister(string instanceId)
    {
        _rules.TryRemove(instanceId, out _);
        _folderRules.TryRemove(instanceId, out _);
    }

    public Task<string> ReadTextAsync(string instanceId, string path) =>
        File.ReadAllTextAsync(Resolve(instanceId, path));

    public async Task<string> ReadBytesBase64Async(string instanceId, string path) =>
        Convert.ToBase64String(await File.ReadAllBytesAsync(Resolve(instanceId, path)));

    public bool Exists(string instanceId, string path)
    {
        var fullPath = Resolve(instanceId, path);
        return File.Exists(fullPath) || Directory.Exists(fullPath);
    }

    /// <summary>The entries of a folder that the rules allow, as a JSON array; folders end in "/".</summary>
    public string ListDir(string instanceId, string path)
    {
        var root = PluginRoot(instanceId);
        var dir = Resolve(instanceId, path, true);
        var entries = Directory.GetFileSystemEntries(dir)
            .Select(e => (Relative: Path.GetRelativePath(root, e).Replace('\\', '/'), IsDir: Directory.Exists(e)))
            .Where(e => IsAllowed(instanceId, e.Relative, e.IsDir))
            .Select(e => Path.GetFileName(e.Relative) + (e.IsDir ? "/" : ""))
            .Order(StringComparer.Ordinal);
        return JsonSerializer.Serialize(entries);
    }

    private string Resolve(string instanceId, string path, bool isDir = false)
    {
        var root = PluginRoot(instanceId);
        var fullPath = Path.GetFullPath(Path.Combine(root, path ?? string.Empty));
        var relative = Path.GetRelativePath(root, fullPath).Replace('\\', '/');
        if (relative == ".." || relative.StartsWith("../", StringComparison.Ordinal) || Path.IsPathRooted(relative))
            throw new UnauthorizedAccessException($"{path} is outside the plugin folder.");
        // A folder is open when something inside it may be read.
        if (!IsAllowed(instanceId, isDir && relative == "." ? "" : relative, isDir))
            throw new UnauthorizedAccessException($"The plugin's manifest does not allow {path}.");
        return fullPath;
    }

    private bool IsAllowed(string instanceId, string relative, bool isDir = false) =>
        (isDir ? _folderRules : _rules).TryGetValue(instanceId, out var rules) && rules.Any(r => r.IsMatch(relative));

    /// <summary>
    /// The folders a pattern reads files in: each folder on the way ("data/*.json": the root and "data"),
    /// and with "**" every folder below the part before it.
    /// </summary>
    private static IEnumerable<string> FolderGlobs(string pattern)
    {
        var segments = pattern.Split('/');
        var globstar = pattern.IndexOf("**", StringComparison.Ordinal);
        return Enumerable.Range(0, segments.Length).Select(n => string.Join('/', segments.Take(n)))
            .Concat(globstar < 0 ? [] : [pattern[..globstar] + "**"]);
    }

    private static string PluginRoot(string instanceId)
    {
        var templateId = PluginManager.Instance.GetInstance(instanceId)?.TemplateId;
        if (string.IsNullOrEmpty(templateId))
            throw new UnauthorizedAccessException("Unknown plugin instance.");
        return Path.Combine(CustomAppInfoService.CustomAppDataDirectory(), DefaultPluginsHelper.PluginsDirName, templateId);
    }

    private static Regex GlobToRegex(string pattern)
    {
        var regex = Regex.Escape(pattern.Replace('\\', '/'))
            .Replace(@"\*\*/", "(.*/)?")
            .Replace(@"\*\*", ".*")
            .Replace(@"\*", "[^/]*")
            .Replace(@"\?", "[^/]");
        return new Regex($"^{regex}$", RegexOptions.IgnoreCase);
    }
}
