namespace ObnoZa.Plugins;

/// <summary>
/// DefaultPlugins/plugins-manifest.json: the bundled plugins and the files shared by all of them.
/// </summary>
public class DefaultPluginsManifest
{
    public List<PluginFilesInfo> Plugins { get; set; } = [];
    public List<PluginFileInfo>? CommonFiles { get; set; }
}

public class PluginFilesInfo
{
    public string DirectoryName { get; set; } = string.Empty;
    public List<PluginFileInfo> Files { get; set; } = [];
}

public class PluginFileInfo
{
    public string Name { get; set; } = string.Empty;

    /// <summary>"yyyy-MM-dd HH:mm:ss"</summary>
    public string LastModified { get; set; } = string.Empty;
}
