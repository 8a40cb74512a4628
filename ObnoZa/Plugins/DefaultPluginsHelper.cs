/*
 * Copies the plugins bundled under DefaultPlugins in the app package into the Plugins folder of
 * the custom app data directory, driven by plugins-manifest.json. A run first decides whether to
 * force overwriting by comparing a stored version string with the current version and build. It
 * then loads the manifest, copies each plugin directory and common file concurrently, and records
 * the version only after a forced pass succeeds. Without force, a file is copied only when the
 * local copy is missing or older than the manifest timestamp. Each copied file is stamped with
 * that timestamp so the next comparison matches. The same manifest also yields the set of default
 * plugin directory names.
 */
using ObnoZa.Helpers;
using System.Text.Json;

namespace ObnoZa.Plugins;
public static class DefaultPluginsHelper
{
    /// <summary>
    /// 插件目录名称
    /// </summary>
    public const string PluginsDirName = "Plugins";
    /// <summary>
    /// 默认插件目录名称
    /// </summary>
    public const string DefaultPluginsDirName = "DefaultPlugins";
    /// <summary>
    /// 插件清单文件名称
    /// </summary>
    private const string ManifestFileName = "plugins-manifest.json";
    /// <summary>
    /// 插件版本记录文件
    /// </summary>
    private const string PluginsVersionFileName = ".plugins-version";
    
    /// <summary>
    /// 插件复制文件统一入口
    /// </summary>
    public static void CopyDefaultPlugins()
    {
        // Blocks the caller until copying ends. Running the async work on the thread pool keeps
        // its continuations off the caller's synchronization context, and GetResult rethrows the
        // original exception rather than an AggregateException.
        try
        {
            // 同步方法（避免在UI线程直接调用异步方法导致死锁）
            Task.Run(async () => await CopyDefaultPluginsAsync().ConfigureAwait(false)).GetAwaiter().GetResult();
        }
        catch (Exception)
        {
            throw;
        }
    }
    
    /// <summary>
    /// 从应用中解压预设插件文件到自定义应用数据目录
    /// </summary>
    public static async Task CopyDefaultPluginsAsync()
    {
        // forceUpdate is true when the version file is missing, differs from the current version,
        // or cannot be read.
        try
        {
            // 强制更新默认插件
            bool forceUpdate = await ShouldForceUpdatePlugins();

            // 加载插件清单
            var manifest = await LoadPluginManifest();

            // LoadPluginManifest already returns null for an empty plugin list. In these early
            // returns the version is not saved, so the next run is forced again.
            if (manifest == null)
            {
                return;
            }

            if (manifest.Plugins.Count == 0)
            {
                return;
            }

            // 复制每个插件的文件
            var copyTasks = new List<Task>();
            // Every plugin and common file copy starts at once and runs concurrently. Awaiting
            // WhenAll rethrows a failure after all tasks finish, which skips saving the version.
            foreach (var plugin in manifest.Plugins)
            {
                copyTasks.Add(CopyPluginDirectory(plugin, forceUpdate));
            }

            // 复制公共文件
            if (manifest.CommonFiles != null && manifest.CommonFiles.Count > 0)
            {
                foreach (var commonFile in manifest.CommonFiles)
                {
                    copyTasks.Add(CopyPluginCommonFile(commonFile, forceUpdate));
                }
            }

            // 等待所有复制任务完成
            await Task.WhenAll(copyTasks);

            // 保存插件版本记录
            if (forceUpdate)
            {
                // Reached only if every copy succeeded; a non-forced run leaves the version file
                // untouched.
                await SavePluginsVersion();
            }
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// 获取默认插件目录名集合（用于判定是否是默认插件）
    /// 读取 DefaultPlugins/plugins-manifest.json 中各插件的 DirectoryName
    /// 若 manifest 为空/读取失败时返回空集合，调用方需自行处理兜底
    /// </summary>
    public static async Task<IReadOnlySet<string>> GetDefaultPluginIdsAsync()
    {
        try
        {
            var manifest = await LoadPluginManifest();
            if (manifest == null)
            {
                return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }
            // Matching is case-insensitive, so "Clock" and "clock" count as the same default
            // plugin.
            return new HashSet<string>(manifest.Plugins.Select(p => p.DirectoryName), StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            // Because LoadPluginManifest throws on read or parse errors, any failure here yields
            // an empty set instead of an exception.
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    #region 插件加载清单
    /// <summary>
    /// 读取并解析插件清单文件
    /// </summary>
    /// <returns>插件清单对象</returns>
    private static async Task<DefaultPluginsManifest?> LoadPluginManifest()
    {
        try
        {
            // 检查清单文件是否存在
            string manifestPath = $"DefaultPlugins/{ManifestFileName}";
            // The manifest path uses a forward slash under the fixed DefaultPlugins folder.
            var manifestFileExists = await FileSystem.Current.AppPackageFileExistsAsync(manifestPath);
            if (!manifestFileExists)
            {
                return null;
            }

            // 打开并读取清单文件
            using var stream = await FileSystem.Current.OpenAppPackageFileAsync(manifestPath);
            using var reader = new StreamReader(stream);
            var content = await reader.ReadToEndAsync();

            // 反序列化清单对象（使用 Source Generator 支持 Trim 后的 AOT 部署）
            var manifest = JsonSerializer.Deserialize<DefaultPluginsManifest>(content, PluginManifestJsonContext.Default.DefaultPluginsManifest);

            // 验证清单
            if (manifest == null)
            {
                return null;
            }

            // A manifest with no plugins is treated as absent, so its CommonFiles are not copied
            // either.
            if (manifest.Plugins == null || manifest.Plugins.Count == 0)
            {
                return null;
            }

            // 返回可用清单
            return manifest;
        }
        catch (Exception)
        {
            throw;
        }
    }
    #endregion

    #region 复制插件文件
    /// <summary>
    /// 复制单个插件目录中的所有文件
    /// </summary>
    /// <param name="plugin">插件文件信息</param>
    /// <param name="forceUpdate">是否强制更新</param>
    private static async Task CopyPluginDirectory(PluginFilesInfo plugin, bool forceUpdate = false)
    {
        try
        {
            BundledFileHelper.InitializeDir(PluginsDirName);        
            
            // 在目标目录创建插件子目录
            string pluginTargetDirectory = Path.Combine(Path.Combine(CustomAppInfoService.CustomAppDataDirectory(), PluginsDirName), plugin.DirectoryName);
            // Files within one plugin are copied one after another, while different plugins run in
            // parallel.
            if (!Directory.Exists(pluginTargetDirectory))
            {
                Directory.CreateDirectory(pluginTargetDirectory);
            }

            // 复制插件内的每个文件
            foreach (var file in plugin.Files)
            {
                await CopyPluginFile(plugin.DirectoryName, file, forceUpdate);
            }
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// 复制单个插件文件到Plugins目录当前插件目录名称下
    /// </summary>
    /// <param name="pluginDirName">插件目录名称</param>
    /// <param name="file">文件信息对象</param>
    /// <param name="forceUpdate">强制更新文件</param>
    private static async Task CopyPluginFile(string pluginDirName, PluginFileInfo file, bool forceUpdate = false)
    {
        // 构建应用包中的文件路径
        string packagePath = Path.Combine(DefaultPluginsDirName, pluginDirName, file.Name);

        // 检查文件是否存在
        bool packageFileExists = await FileSystem.Current.AppPackageFileExistsAsync(packagePath);
        // A manifest entry whose package file is missing is skipped without error.
        if (!packageFileExists)
        {
            return;
        }

        try
        {
            // 构建目标文件路径
            string targetDirectory = Path.Combine(Path.Combine(CustomAppInfoService.CustomAppDataDirectory(), PluginsDirName), pluginDirName);
            // The manifest time comes from ParseDateTime, which yields the current time for a
            // malformed value. Such a file is then copied on almost every non-forced run, because
            // its local stamp is set to the earlier parse time.
            string targetFile = Path.Combine(targetDirectory, file.Name);

            // 获取文件清单中记录的最后修改时间
            DateTime manifestModified = ParseDateTime(file.LastModified);

            // 检查本地是否已存在文件
            if (!forceUpdate && File.Exists(targetFile))
            {
                // 获取本地文件最后修改时间
                DateTime localModified = File.GetLastWriteTime(targetFile);

                // 如果本地文件当前版本太老,复制覆盖最新版本的插件文件,
                if (localModified >= manifestModified)
                    return;// 本地文件足够新或相同,跳过复制

                // 本地文件较旧,需要更新
            }

            // 复制文件
            using var inputStream = await FileSystem.Current.OpenAppPackageFileAsync(packagePath);
            // File.Create truncates an existing target before the package stream is copied in.
            using var outputStream = File.Create(targetFile);
            // The write time is then set to the manifest time, so the next non-forced run sees
            // equal times and skips this file.
            await inputStream.CopyToAsync(outputStream);

            // 设置文件的最后修改时间
            File.SetLastWriteTime(targetFile, manifestModified);
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// 复制公共文件(字体/图标文件/js文件/图片文件等)到Plugins目录下
    /// </summary>
    /// <param name="file"></param>
    /// <param name="forceUpdate"></param>
    private static async Task CopyPluginCommonFile(PluginFileInfo file, bool forceUpdate = false)
    {
        // 构建应用包中的文件路径
        string packagePath = Path.Combine(DefaultPluginsDirName, file.Name);

        // 检查文件是否存在
        bool packageFileExists = await FileSystem.Current.AppPackageFileExistsAsync(packagePath);
        // Common files go straight into the Plugins folder rather than a plugin subfolder. The
        // same skip and overwrite rules as CopyPluginFile apply.
        if (!packageFileExists)
        {
            return;
        }

        try
        {
            // 构建目标文件路径
            string targetDirectory = Path.Combine(CustomAppInfoService.CustomAppDataDirectory(), PluginsDirName);
            
            // 确保目标目录存在
            if (!Directory.Exists(targetDirectory))
            {
                // The folder is created here because common files do not pass through
                // CopyPluginDirectory.
                Directory.CreateDirectory(targetDirectory);
            }
            
            string targetFile = Path.Combine(targetDirectory, file.Name);
            
            // 获取文件清单中记录的最后修改时间
            DateTime manifestModified = ParseDateTime(file.LastModified);
            
            // 检查本地是否已存在文件
            if (!forceUpdate && File.Exists(targetFile))
            {
                // 获取本地文件最后修改时间
                DateTime localModified = File.GetLastWriteTime(targetFile);

                // 如果本地文件当前版本太老,复制覆盖最新版本的插件文件,
                if (localModified >= manifestModified)
                    return;// 本地文件足够新或相同,跳过复制

                // 本地文件较旧,需要更新
            }
            
            // 复制文件
            using var inputStream = await FileSystem.Current.OpenAppPackageFileAsync(packagePath);
            using var outputStream = File.Create(targetFile);
            await inputStream.CopyToAsync(outputStream);
            
            // 设置文件的最后修改时间
            File.SetLastWriteTime(targetFile, manifestModified);
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// 解析日期时间字符串
    /// </summary>
    /// <param name="dateTimeStr">格式：yyyy-MM-dd HH:mm:ss</param>
    /// <returns>日期时间对象</returns>
    private static DateTime ParseDateTime(string dateTimeStr)
    {
        try
        {
            // The format must match exactly, with invariant culture. The result has unspecified
            // kind and is compared against GetLastWriteTime, which returns local time.
            return DateTime.ParseExact(dateTimeStr, "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
        }
        catch (Exception)
        {
            return DateTime.Now;
        }
    }
    #endregion

    #region 插件目录文件
    /// <summary>
    /// Returns an empty string instead of null when the file does not exist, so callers must test
    /// for empty.
    /// </summary>
    public static string GetPluginFilePath(string pluginName, string filename)
    {
        string filePath = Path.Combine(Path.Combine(Path.Combine(CustomAppInfoService.CustomAppDataDirectory(),
            PluginsDirName), pluginName), filename);
        if (!File.Exists(filePath))
        {
            return string.Empty;
        }
        return filePath;
    }
    #endregion

    #region 版本更新后强制覆盖支持

    /// <summary>
    /// 检查插件是否需要强制更新
    /// 当应用版本号发生变化时返回true
    /// </summary>
    /// <returns>是否需要强制更新插件</returns>
    private static async Task<bool> ShouldForceUpdatePlugins()
    {
        try
        {
            // 构建插件版本记录文件路径
            string pluginsVersionFile = Path.Combine(Path.Combine(CustomAppInfoService.CustomAppDataDirectory(), PluginsDirName), PluginsVersionFileName);

            // 如果记录文件不存在,需要强制更新
            if (!File.Exists(pluginsVersionFile))
            {
                // A missing record, as on a first install, forces every file to be overwritten.
                return true;
            }

            // 读取记录的版本号
            string recordedVersion = await File.ReadAllTextAsync(pluginsVersionFile);

            // The stored text is trimmed but the current version is not, so trailing whitespace or
            // a newline in the file does not trigger a forced update.
            string currentVersion = GetCurrentAppVersion();

            // 比较版本号
            if (recordedVersion.Trim() != currentVersion)
            {
                return true;
            }

            return false;
        }
        catch (Exception)
        {
            // A read failure also forces an update.
            return true; // 出错时强制更新，确保插件可用
        }
    }

    /// <summary>
    /// 保存当前应用版本号到插件版本记录文件
    /// </summary>
    private static async Task SavePluginsVersion()
    {
        try
        {
            // Failures while saving are swallowed, and the only effect is another forced update
            // next time.
            string pluginsDir = Path.Combine(CustomAppInfoService.CustomAppDataDirectory(), PluginsDirName);

            // 确保Plugins目录存在
            if (!Directory.Exists(pluginsDir))
            {
                Directory.CreateDirectory(pluginsDir);
            }

            string pluginsVersionFile = Path.Combine(pluginsDir, PluginsVersionFileName);
            string currentVersion = GetCurrentAppVersion();

            // Writes the bare version string, which ShouldForceUpdatePlugins compares after
            // trimming.
            await File.WriteAllTextAsync(pluginsVersionFile, currentVersion);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// 获取当前应用版本号和构建号的组合字符串
    /// </summary>
    /// <returns>版本号(构建号)格式的字符串</returns>
    private static string GetCurrentAppVersion()
    {
        // Combines version and build as VersionString(BuildString), so a new build with the same
        // version still forces an update.
        return AppInfo.VersionString + "(" + AppInfo.BuildString + ")";
    }
    #endregion
}
