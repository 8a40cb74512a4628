// Stand-in for the platform implementations of MAUI Essentials on Linux: preferences and secure
// storage in JSON files, the app folders under $OBNOZA_HOME, the built Resources/Raw as the app
// package, and the user's side of clipboard, launcher, browser, share and file picker through the
// console.
using System.Reflection;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Networking;

namespace MauiHost;

internal static class Essentials
{
    public static string Home => Environment.GetEnvironmentVariable("OBNOZA_HOME") is { Length: > 0 } home
        ? home
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "ObnoZa");

    public static void Install(HostDispatcher dispatcher, Func<string, Task<string>> ask)
    {
        SetInternal(typeof(MainThread), "SetCustomImplementation",
            new Func<bool>(() => !dispatcher.IsDispatchRequired), new Action<Action>(a => dispatcher.Dispatch(a)));
        SetInternal(typeof(Preferences), "SetDefault", new JsonPreferences(Path.Combine(Home, "preferences.json")));
        SetInternal(typeof(SecureStorage), "SetDefault", new JsonSecureStorage(Path.Combine(Home, "securestorage.json")));
        SetInternal(typeof(FileSystem), "SetCurrent", new HostFileSystem());
        SetInternal(typeof(DeviceInfo), "SetCurrent", new HostDeviceInfo());
        SetInternal(typeof(AppInfo), "SetCurrent", new HostAppInfo());
        SetInternal(typeof(Connectivity), "SetCurrent", new HostConnectivity());
        SetInternal(typeof(Clipboard), "SetDefault", new HostClipboard());
        SetInternal(typeof(Launcher), "SetDefault", new HostLauncher());
        SetInternal(typeof(Browser), "SetDefault", new HostLauncher());
        SetInternal(typeof(Share), "SetDefault", new HostShare());
        SetInternal(typeof(FilePicker), "SetDefault", new HostFilePicker(ask));
        SetInternal(typeof(Microsoft.Maui.Accessibility.SemanticScreenReader), "SetDefault", new HostScreenReader());
    }

    private static void SetInternal(Type type, string method, params object[] args) =>
        type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, args);

    private sealed class JsonPreferences(string path) : IPreferences
    {
        private readonly JsonStore _store = new(path);

        public bool ContainsKey(string key, string? sharedName) => _store.Get(Key(key, sharedName)) != null;

        public void Remove(string key, string? sharedName) => _store.Set(Key(key, sharedName), null);

        public void Clear(string? sharedName) => _store.Clear(sharedName + "/");

        /// <summary>
        /// Any T is stored as JSON here, whereas MAUI's Preferences accepts only a fixed set of
        /// simple types and throws NotSupportedException for others.
        /// </summary>
        public void Set<T>(string key, T value, string? sharedName) =>
            _store.Set(Key(key, sharedName), value == null ? null : JsonSerializer.Serialize(value));

        public T Get<T>(string key, T defaultValue, string? sharedName) =>
            _store.Get(Key(key, sharedName)) is { } json ? JsonSerializer.Deserialize<T>(json)! : defaultValue;

        private static string Key(string key, string? sharedName) => sharedName + "/" + key;
    }

    /// <summary>
    /// Values sit as plain text in the JSON file, unlike MAUI's platform secure storage, which
    /// keeps them encrypted.
    /// </summary>
    private sealed class JsonSecureStorage(string path) : ISecureStorage
    {
        private readonly JsonStore _store = new(path);

        public Task<string?> GetAsync(string key) => Task.FromResult(_store.Get(key));

        public Task SetAsync(string key, string value)
        {
            _store.Set(key, value);
            return Task.CompletedTask;
        }

        public bool Remove(string key) => _store.Set(key, null);

        public void RemoveAll() => _store.Clear("");
    }

    /// <summary>A string map kept in one JSON file.</summary>
    private sealed class JsonStore(string path)
    {
        private readonly object _sync = new();

        public string? Get(string key)
        {
            lock (_sync)
                return Read().GetValueOrDefault(key);
        }

        public bool Set(string key, string? value)
        {
            lock (_sync)
            {
                var map = Read();
                var had = value == null ? map.Remove(key) : (map[key] = value) != null;
                Write(map);
                return had;
            }
        }

        public void Clear(string prefix)
        {
            lock (_sync)
            {
                var map = Read();
                foreach (var key in map.Keys.Where(k => k.StartsWith(prefix)).ToList())
                    map.Remove(key);
                Write(map);
            }
        }

        private Dictionary<string, string> Read() => File.Exists(path)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new()
            : new();

        private void Write(Dictionary<string, string> map)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(map));
        }
    }

    private sealed class HostFileSystem : IFileSystem
    {
        private static readonly string PackageDir = Path.Combine(AppContext.BaseDirectory, "Resources", "Raw");

        public string CacheDirectory => Directory.CreateDirectory(Path.Combine(Home, "cache")).FullName;

        public string AppDataDirectory => Directory.CreateDirectory(Path.Combine(Home, "data")).FullName;

        public Task<Stream> OpenAppPackageFileAsync(string filename) =>
            Task.FromResult<Stream>(File.OpenRead(Path.Combine(PackageDir, filename)));

        public Task<bool> AppPackageFileExistsAsync(string filename) =>
            Task.FromResult(File.Exists(Path.Combine(PackageDir, filename)));
    }

    private sealed class HostDeviceInfo : IDeviceInfo
    {
        public string Model => "PC";
        public string Manufacturer => "Linux";
        public string Name => Environment.MachineName;
        public string VersionString => Environment.OSVersion.VersionString;
        public Version Version => Environment.OSVersion.Version;
        public DevicePlatform Platform => DevicePlatform.Create("Linux");
        public DeviceIdiom Idiom => DeviceIdiom.Desktop;
        public DeviceType DeviceType => DeviceType.Physical;
    }

    private sealed class HostAppInfo : IAppInfo
    {
        private static readonly AssemblyName App = typeof(ObnoZa.App).Assembly.GetName();

        public void ShowSettingsUI() => Console.WriteLine("SETTINGS UI");
        public string PackageName => "com.obnoza.app";
        public string Name => App.Name!;
        public string VersionString => Version.ToString(3);
        public Version Version => App.Version!;
        public string BuildString => Version.Revision.ToString();
        /// <summary>
        /// Fixed at Dark here, whereas MAUI reports the theme the system asks for.
        /// </summary>
        public AppTheme RequestedTheme => AppTheme.Dark;
        public AppPackagingModel PackagingModel => AppPackagingModel.Unpackaged;
        public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
    }

    /// <summary>
    /// Always reports Internet over Ethernet and never raises ConnectivityChanged, unlike MAUI,
    /// which follows the real network state.
    /// </summary>
    private sealed class HostConnectivity : IConnectivity
    {
        public IEnumerable<ConnectionProfile> ConnectionProfiles => [ConnectionProfile.Ethernet];
        public NetworkAccess NetworkAccess => NetworkAccess.Internet;
        public event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged { add { } remove { } }
    }

    /// <summary>No screen reader runs here, so announcements are not spoken.</summary>
    private sealed class HostScreenReader : Microsoft.Maui.Accessibility.ISemanticScreenReader
    {
        public void Announce(string text)
        {
        }
    }

    /// <summary>
    /// The text lives only in this process, not on the system clipboard as with MAUI.
    /// </summary>
    private sealed class HostClipboard : IClipboard
    {
        private string? _text;

        public Task SetTextAsync(string? text)
        {
            _text = text;
            Console.WriteLine($"CLIPBOARD {text}");
            ClipboardContentChanged?.Invoke(this, EventArgs.Empty);
            return Task.CompletedTask;
        }

        public Task<string?> GetTextAsync() => Task.FromResult(_text);
        public bool HasText => !string.IsNullOrEmpty(_text);
        public event EventHandler<EventArgs>? ClipboardContentChanged;
    }

    private sealed class HostLauncher : ILauncher, IBrowser
    {
        /// <summary>
        /// Every target counts as openable and "opened" here; it is only printed, and no app or
        /// browser starts as it would under MAUI.
        /// </summary>
        public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
        public Task<bool> OpenAsync(Uri uri) => Open(uri.ToString());
        public Task<bool> OpenAsync(OpenFileRequest request) => Open(request.File.FullPath);
        public Task<bool> TryOpenAsync(Uri uri) => Open(uri.ToString());
        public Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options) => Open(uri.ToString());

        private static Task<bool> Open(string target)
        {
            Console.WriteLine($"OPEN {target}");
            return Task.FromResult(true);
        }
    }

    private sealed class HostShare : IShare
    {
        public Task RequestAsync(ShareTextRequest request) => Print(request.Text ?? request.Uri);
        public Task RequestAsync(ShareFileRequest request) => Print(request.File.FullPath);
        public Task RequestAsync(ShareMultipleFilesRequest request) => Print(string.Join(" ", request.Files.Select(f => f.FullPath)));

        private static Task Print(string what)
        {
            Console.WriteLine($"SHARE {what}");
            return Task.CompletedTask;
        }
    }

    /// <summary>The file to pick is asked for like a prompt; an empty answer cancels.</summary>
    private sealed class HostFilePicker(Func<string, Task<string>> ask) : IFilePicker
    {
        public async Task<FileResult?> PickAsync(PickOptions? options) =>
            await ask($"PICKFILE {options?.PickerTitle}") is { Length: > 0 } path ? new FileResult(path) : null;

        public async Task<IEnumerable<FileResult?>> PickMultipleAsync(PickOptions? options) =>
            (await ask($"PICKFILES {options?.PickerTitle}")).Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(p => new FileResult(p));
    }
}
