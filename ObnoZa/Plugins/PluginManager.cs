/*
 * Acts as the single host for plugins. It holds the user's plugin instances, saves them as
 * indented JSON in the app data folder, and passes each device, animation, browser-panel, storage,
 * file and HTTP request from a plugin on to a dedicated service object. Initialize runs once per
 * process: it loads custom plugin ids, discovers templates, rebuilds saved instances from those
 * templates and then hides developer-only ones. Changing the active plugin notifies the old and
 * new WebView plugins and records the playback choice in user settings, which
 * TryRestorePlaybackAsync later replays once the same device is connected and ready.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using ObnoZa.Utils;

namespace ObnoZa.Plugins
{
    public class PluginManager : IPluginHost
    {
        // Singleton pattern
        private static readonly Lazy<PluginManager> LazyInstance = new Lazy<PluginManager>(() => new PluginManager());
        /// <summary>
        /// Lazy&lt;T&gt; built from only a factory uses thread-safe execution-and-publication mode,
        /// so the private constructor runs once even when the first accesses race, and every caller
        /// shares the services and collections it creates.
        /// </summary>
        public static PluginManager Instance => LazyInstance.Value;

        // Services
        private DeviceInteractionManager _deviceManager;
        private BrowserPanelManager _browserManager;
        private PluginRotationManager _rotationManager;
        private PluginDiscoveryService _discoveryService;
        private PluginInstallationService _installationService;
        private AnimationManager _animationManager;

        // Path configurations
        private static readonly string AppDataPath = CustomAppInfoService.CustomAppDataDirectory();
        private static readonly string MyPluginInstancesPath = Path.Combine(AppDataPath, "MyPluginInstances.json");
        
        /// <summary>
        /// Built anew on every access, so no caller can change options another caller uses. The
        /// same settings serve both saving and loading, and case-insensitive matching lets stored
        /// property names differ in case from the model.
        /// </summary>
        private static JsonSerializerOptions JsonOptions => new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true
        };

        // Collections
        public Grid WebViewContainer { get; private set; }
        public System.Collections.ObjectModel.ObservableCollection<PluginTemplate> AvailablePlugins => _discoveryService.AvailablePlugins;
        public System.Collections.ObjectModel.ObservableCollection<PluginInstance> MyPlugins => _myPlugins;
        /// <summary>
        /// A new list is returned on each read, so changing it has no effect on later reads.
        /// </summary>
        public List<string> DurationOptions => ["15 sec", "30 sec", "1 min", "2 min", "5 min"];

        // Active plugin tracking
        private string _activePluginId;
        private bool _allPluginsDeactivated = true;
        public string ActivePluginId
        {
            get => _activePluginId;
            // Acts only on a real change. The old and new plugins are notified first, then
            // ActivePluginChanged is raised with the new id, and a null id also wipes the saved
            // playback so nothing stale is restored later. Assigning the current id again does
            // nothing here, which is why ActivatePlugin reactivates explicitly.
            private set
            {
                if (_activePluginId != value)
                {
                    string oldPluginId = _activePluginId;
                    _activePluginId = value;
                    NotifyPluginStateChange(oldPluginId, value);
                    ActivePluginChanged?.Invoke(this, _activePluginId);

                    if (_activePluginId == null)
                    {
                        UserSettings.ClearPluginPlayback();
                    }
                }
            }
        }

        /// <summary>
        /// Starts true. While true, IsPluginActive reports false for every instance and
        /// TryRestorePlaybackAsync does not run. Switching it to false with a plugin already active
        /// saves the playback state at once, while switching it back to true leaves the saved state
        /// untouched.
        /// </summary>
        public bool AllPluginsDeactivated
        {
            get => _allPluginsDeactivated;
            set
            {
                if (_allPluginsDeactivated != value)
                {
                    _allPluginsDeactivated = value;
                    if (!value && !string.IsNullOrEmpty(_activePluginId))
                    {
                        PersistPlaybackState();
                    }
                }
            }
        }

        public event EventHandler<string> ActivePluginChanged;

        // Playlist state
        public bool IsPlaylistPaused => _rotationManager.IsPlaylistPaused;
        public int? PlaylistSecondsUntilNextAdvance => _rotationManager.SecondsUntilNextAdvance;

        // Browser/Panel management
        public bool IsBrowserPanelOpen => _browserManager.IsBrowserPanelOpen;

        /// <summary>
        /// These add/remove accessors attach handlers straight to the browser panel service, so
        /// that service raises the events itself and this class keeps no handler list of its own.
        /// </summary>
        public event EventHandler<BrowserPanelRequestedEventArgs> BrowserPanelRequested
        {
            add => _browserManager.BrowserPanelRequested += value;
            remove => _browserManager.BrowserPanelRequested -= value;
        }
        
        public event EventHandler<BrowserRedirectEventArgs> BrowserRedirectReceived
        {
            add => _browserManager.BrowserRedirectReceived += value;
            remove => _browserManager.BrowserRedirectReceived -= value;
        }
        
        public event EventHandler<BrowserPanelClosedEventArgs> BrowserPanelClosed
        {
            add => _browserManager.BrowserPanelClosed += value;
            remove => _browserManager.BrowserPanelClosed -= value;
        }

        // Device image events
        public event EventHandler<string> ImageUpdateStarted
        {
            // As with the browser events, each of the three image events here is a subscription on
            // the device service.
            add => _deviceManager.ImageUpdateStarted += value;
            remove => _deviceManager.ImageUpdateStarted -= value;
        }
        
        public event EventHandler<ObnoZa.Lib.Util.DevEventArgs.UploadProgressArgs> ImageUploadProgress
        {
            add => _deviceManager.ImageUploadProgress += value;
            remove => _deviceManager.ImageUploadProgress -= value;
        }
        
        public event EventHandler<bool> ImageUpdateCompleted
        {
            add => _deviceManager.ImageUpdateCompleted += value;
            remove => _deviceManager.ImageUpdateCompleted -= value;
        }

        /// <summary>
        /// Reads whatever device the device service last received through Initialize.
        /// </summary>
        public ObnoZa.Model.DataModel.DeviceModel SelectedDevice => _deviceManager.CurrentDevice;
        public PluginInstallationService InstallationService => _installationService;

        // Plugin data storage
        private ObservableCollection<PluginInstance> _myPlugins = new ObservableCollection<PluginInstance>();
        /// <summary>
        /// Holds instances taken out of MyPlugins while Developer Mode is off. They keep their
        /// Plugin objects and are still written by SavePluginInstances, so turning the mode off
        /// does not drop them from the saved file.
        /// </summary>
        private readonly List<PluginInstance> _hiddenDevOnlyInstances = new List<PluginInstance>();
        /// <summary>
        /// Configuration copies of WebView plugins, tracked here so that browser redirects and
        /// panel-close events addressed to a "config_" id can find them.
        /// </summary>
        private readonly List<ConfigWebViewPlugin> _configInstances = new List<ConfigWebViewPlugin>();
        
        // Providers shared by all plugin instances
        private readonly SecureStorageProvider _secureStorage = new SecureStorageProvider();
        /// <summary>
        /// One file access provider serves all instances. Each instance id is registered with its
        /// template's file access before the plugin initializes, and unregistered when the instance
        /// is removed.
        /// </summary>
        private readonly FileAccessProvider _fileAccess = new FileAccessProvider();
        private readonly HttpRequestProvider _httpRequest = new HttpRequestProvider();
        
        /// <summary>
        /// How long to wait for the device to settle before restored playback is sent to it.
        /// </summary>
        private static readonly TimeSpan SerialSettleAfterInit = TimeSpan.FromSeconds(3);

        private readonly object _initializeLock = new object();
        private bool _initialized;
        /// <summary>
        /// Holds the one running initialization so that concurrent callers await the same work;
        /// _initialized turns true only after every step of InitializeInternal has finished.
        /// </summary>
        private Task _initializeTask;

        /// <summary>
        /// Stays true until the first saved playback is restored or overridden.
        /// PersistPlaybackState, an externally shown image or a successful claim in
        /// TryRestorePlaybackAsync clears it, and the restore sets it back when the device changes
        /// during the settle delay.
        /// </summary>
        private bool _playbackRestorePending = true;
        private readonly object _playbackRestoreLock = new object();

        /// <summary>
        /// Services are created before any event wiring, because the browser subscriptions below
        /// and the forwarding events above all go through _browserManager.
        /// </summary>
        private PluginManager()
        {
            // Initialize services
            _deviceManager = new DeviceInteractionManager();
            _browserManager = new BrowserPanelManager(this);
            _rotationManager = new PluginRotationManager(this);
            _discoveryService = new PluginDiscoveryService(AppDataPath);
            _installationService = new PluginInstallationService(AppDataPath);
            _animationManager = new AnimationManager(_deviceManager);
            
            // Subscribe to browser redirect events
            _browserManager.BrowserRedirectReceived += OnBrowserRedirectReceived;
            _browserManager.BrowserPanelClosed += OnBrowserPanelClosed;
            PluginPlaybackCoordinator.ExternalImageShown += OnExternalImageShown;
        }

        // Initialization
        public Task Initialize(Model.DataModel.DeviceModel device)
        {
            // Three cases are decided under one lock. After a finished initialization, only the
            // device is passed on again and a completed task is returned. While one is running,
            // the same task is returned, so the device given by that later caller is not used.
            // Otherwise the work starts. The async method runs synchronously up to its first
            // pending await, so the device manager is initialized while the lock is still held.
            lock (_initializeLock)
            {
                if (_initialized)
                {
                    _deviceManager.Initialize(device);
                    return Task.CompletedTask;
                }

                if (_initializeTask != null)
                {
                    return _initializeTask;
                }

                _initializeTask = InitializeInternal(device);
                return _initializeTask;
            }
        }

        private async Task InitializeInternal(Model.DataModel.DeviceModel device)
        {
            _deviceManager.Initialize(device);

            // Discovery needs the custom plugin IDs, so load them first.
            await _installationService.LoadDefaultPluginIdsAsync();
            // Templates must exist before instances load, because InitializePluginInstance looks
            // each template up by id and leaves the instance without a Plugin when none is found.
            await DiscoverAndTagTemplates();
            await LoadPluginInstances();
            // The filter runs last because it reads the developer-only ids from this discovery and
            // moves the just-loaded instances. Setting _initialized only afterwards keeps
            // TryRestorePlaybackAsync from acting on a half-built list.
            await ApplyDeveloperModeFilter();
            _initialized = true;
        }

        /// <summary>
        /// Rediscovers templates and reapplies the filter without reloading instances, so existing
        /// Plugin objects keep running. An instance whose template became developer-only is hidden
        /// only if Developer Mode is off.
        /// </summary>
        public async Task ReloadTemplatesAsync()
        {
            await DiscoverAndTagTemplates();
            await ApplyDeveloperModeFilter();
        }

        private Task DiscoverAndTagTemplates()
        {
            // The custom ids are copied into a case-insensitive set, so an id that differs only in
            // letter case still counts as custom during discovery.
            var customIds = new HashSet<string>(_installationService.CustomPluginIds, StringComparer.OrdinalIgnoreCase);
            return _discoveryService.DiscoverPluginTemplates(customIds);
        }

        // WebView Container Management
        public void SetWebViewContainer(Grid container)
        {
            // The container is stored for later WebView lookups and pushed into every WebView
            // plugin currently in MyPlugins. Hidden developer-only instances are not in that list
            // and do not receive it here.
            WebViewContainer = container;
            foreach (var plugin in _myPlugins.Where(p => p.Plugin is WebViewPlugin))
            {
                if (plugin.Plugin is WebViewPlugin webViewPlugin)
                {
                    webViewPlugin.SetWebViewContainer(container);
                }
            }
        }

        /// <summary>
        /// Returns the WebView whose ClassId equals the instance id, or null when no container has
        /// been set or no child matches.
        /// </summary>
        private WebView FindWebViewForPlugin(string pluginId)
        {
            if (WebViewContainer == null) return null;

            foreach (var child in WebViewContainer.Children)
            {
                if (child is WebView webView && webView.ClassId == pluginId)
                {
                    return webView;
                }
            }
            return null;
        }

        // Plugin instance lifecycle
        private void NotifyPluginStateChange(string oldPluginId, string newPluginId)
        {
            // Both plugins are looked up in MyPlugins only, so an instance that is hidden or
            // already gone from that list receives no call. Each notification is posted to the
            // main thread and not awaited, so the setter returns before the plugins hear of it,
            // and any exception they throw is discarded. The deactivation is posted before the
            // activation.
            if (App.IsShuttingDown) return;

            // Notify old plugin of deactivation
            if (!string.IsNullOrEmpty(oldPluginId))
            {
                var oldPlugin = _myPlugins.FirstOrDefault(p => p.Id == oldPluginId)?.Plugin as WebViewPlugin;
                if (oldPlugin != null)
                {
                    MainThread.BeginInvokeOnMainThread(async () =>
                    {
                        try
                        {
                            if (!App.IsShuttingDown)
                                await oldPlugin.NotifyDeactivated();
                        }
                        catch (Exception)
                        {
                        }
                    });
                }
            }

            // Notify new plugin of activation
            if (!string.IsNullOrEmpty(newPluginId))
            {
                var newPlugin = _myPlugins.FirstOrDefault(p => p.Id == newPluginId)?.Plugin as WebViewPlugin;
                if (newPlugin != null)
                {
                    MainThread.BeginInvokeOnMainThread(async () =>
                    {
                        try
                        {
                            if (!App.IsShuttingDown)
                                await newPlugin.NotifyActivated();
                        }
                        catch (Exception)
                        {
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Returns true only when plugins are not globally deactivated and the id matches the
        /// active one; a null id therefore matches while no plugin is active.
        /// </summary>
        public bool IsPluginActive(string instanceId)
        {
            if (_allPluginsDeactivated)
                return false;

            return _activePluginId == instanceId;
        }

        /// <summary>
        /// Order is the current count of visible instances, so with three in MyPlugins the new one
        /// gets 3, and hidden developer-only instances are not counted. The id is given to the
        /// plugin and file access is registered before Initialize, so the plugin can use both while
        /// starting. If Initialize throws, the instance is neither added nor saved. The new
        /// instance is not activated.
        /// </summary>
        public async Task<PluginInstance> CreatePluginInstance(PluginTemplate template, string instanceName, string configJson = "{}")
        {
            var instance = new PluginInstance
            {
                Id = Guid.NewGuid().ToString(),
                TemplateId = template.Id,
                Name = instanceName,
                ConfigurationJson = configJson,
                Order = _myPlugins.Count,
                IsEnabled = true, // Enabled by default
                IconBackgroundColor = template.IconBackgroundColor // Copy from template
            };

            IPlugin newPlugin = template.CreateInstance(false);
            if (newPlugin is WebViewPlugin webViewPlugin)
            {
                webViewPlugin.SetInstanceId(instance.Id);
            }
            
            _fileAccess.Register(instance.Id, template.FileAccess);
            
            await newPlugin.Initialize(this);
            
            instance.Plugin = newPlugin;

            if (!string.IsNullOrEmpty(template.IconPath))
            {
                instance.IconSource = template.IconPath;
            }

            _myPlugins.Add(instance);

            SavePluginInstances();
            return instance;
        }

        /// <summary>
        /// The steps run in this order: file access is revoked, the active id is cleared (which
        /// notifies the plugin and wipes saved playback), the plugin shuts down, its WebView
        /// removal is queued on the main thread, and the instance leaves MyPlugins before the file
        /// is rewritten.
        /// </summary>
        public async Task RemovePluginInstance(PluginInstance instance)
        {
            _fileAccess.Unregister(instance.Id);
            
            if (instance.Id == ActivePluginId)
            {
                ActivePluginId = null;
            }

            if (instance.Plugin != null)
            {
                await instance.Plugin.Shutdown();
            }

            var webView = FindWebViewForPlugin(instance.Id);
            // The removal is only queued on the main thread, so the view may still be attached
            // when this method returns.
            if (webView != null && WebViewContainer != null)
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    WebViewContainer.Children.Remove(webView);
                });
            }

            _myPlugins.Remove(instance);
            SavePluginInstances();
        }

        public PluginInstance GetInstance(string instanceId)
        {
            return _myPlugins.FirstOrDefault(p => p.Id == instanceId);
        }

        public void SavePluginInstances()
        {
            try
            {
                // Hidden developer-only instances are appended so the file holds the full set;
                // with none hidden, the visible list is written as it is. Any failure to serialize
                // or write is swallowed, so callers never see it.
                var toSave = _hiddenDevOnlyInstances.Count > 0
                    ? _myPlugins.Concat(_hiddenDevOnlyInstances)
                    : (IEnumerable<PluginInstance>)_myPlugins;
                var json = JsonSerializer.Serialize(toSave, JsonOptions);
                File.WriteAllText(MyPluginInstancesPath, json);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Hide developer-only instances from My Plugins when Developer Mode is off, and restore
        /// them when it is turned back on.
        ///
        /// The source of truth is the template's DeveloperOnly flag (set by discovery on every
        /// load), not any per-instance flags. Instances are filtered in memory.
        /// </summary>
        public async Task ApplyDeveloperModeFilter()
        {
            // The developer-only ids come from the latest discovery, and an instance counts as
            // developer-only by its TemplateId alone.
            var devOnlyIds = _discoveryService.DeveloperOnlyPluginIds;

            if (UserSettings.IsDeveloperMode)
            {
                if (_hiddenDevOnlyInstances.Count == 0) return;

                // The hidden list is copied and emptied before any await, so a second call made
                // while this one is restoring finds nothing left to restore.
                var toRestore = _hiddenDevOnlyInstances.ToList();
                _hiddenDevOnlyInstances.Clear();

                // Instances that never got a Plugin, for example because their template was
                // missing at load time, get another chance to initialize here.
                foreach (var instance in toRestore.Where(i => i.Plugin == null))
                {
                    await InitializePluginInstance(instance);
                }

                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    // Restored instances are appended after the visible ones, sorted by their
                    // saved Order. For example, hidden entries with Orders 5 and 2 come back as 2
                    // then 5, at the end of the list.
                    foreach (var instance in toRestore.OrderBy(i => i.Order))
                    {
                        _myPlugins.Add(instance);
                    }
                });
            }
            else
            {
                if (devOnlyIds.Count == 0) return;

                // Nothing is hidden when no visible instance uses a developer-only template. A
                // second call with the mode still off finds none left, so repeating the call has
                // no effect.
                var toHide = _myPlugins.Where(i => devOnlyIds.Contains(i.TemplateId)).ToList();
                if (toHide.Count == 0) return;

                // The removals are made on the main thread and awaited before the instances are
                // parked in the hidden list.
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    foreach (var instance in toHide)
                    {
                        _myPlugins.Remove(instance);
                    }
                });

                _hiddenDevOnlyInstances.AddRange(toHide);

                // If the active plugin was hidden, the active id is cleared, which also wipes the
                // saved playback. The hidden plugin is no longer in MyPlugins, so it gets no
                // deactivation call.
                if (toHide.Any(i => i.Id == ActivePluginId))
                {
                    ActivePluginId = null;
                }
            }
        }

        /// <summary>
        /// Reads the saved file and rebuilds each instance's Plugin from its template. A missing or
        /// empty file, or one holding a literal null, leaves MyPlugins as it was. The deserialized
        /// list then replaces the contents of MyPlugins on the main thread in file order.
        /// Developer-only instances saved in the file are back in MyPlugins until
        /// ApplyDeveloperModeFilter runs.
        /// </summary>
        private async Task LoadPluginInstances()
        {
            try
            {
                if (!File.Exists(MyPluginInstancesPath)) return;

                var json = await File.ReadAllTextAsync(MyPluginInstancesPath);
                if (string.IsNullOrEmpty(json)) return;

                var instances = JsonSerializer.Deserialize<ObservableCollection<PluginInstance>>(json, JsonOptions);
                if (instances == null) return;

                // Preserve existing instances that already have a Plugin
                if (_myPlugins.Count > 0)
                {
                    // When instances are already present, their running Plugin objects are reused
                    // by id instead of being created twice, and only new ids or entries without a
                    // Plugin are initialized. Duplicate ids in the current list make ToDictionary
                    // throw, which ends in the catch below.
                    var existingPlugins = _myPlugins.ToDictionary(p => p.Id, p => p);

                    // Initialize only new instances
                    foreach (var instance in instances)
                    {
                        if (!existingPlugins.TryGetValue(instance.Id, out var existing) || existing.Plugin == null)
                        {
                            await InitializePluginInstance(instance);
                        }
                        else
                        {
                            instance.Plugin = existing.Plugin;
                        }
                    }

                    await MainThread.InvokeOnMainThreadAsync(() =>
                    {
                        _myPlugins.Clear();
                        foreach (var instance in instances)
                        {
                            _myPlugins.Add(instance);
                        }
                    });
                }
                else
                {
                    // Initial load - initialize all instances
                    foreach (var instance in instances)
                    {
                        await InitializePluginInstance(instance);
                    }

                    // The list is swapped in only after every plugin has been initialized, so
                    // MyPlugins never shows entries that are still starting.
                    var loadedInstances = new ObservableCollection<PluginInstance>();
                    foreach (var instance in instances)
                    {
                        loadedInstances.Add(instance);
                    }

                    await MainThread.InvokeOnMainThreadAsync(() =>
                    {
                        _myPlugins.Clear();
                        foreach (var instance in loadedInstances)
                        {
                            _myPlugins.Add(instance);
                        }
                    });
                }
            }
            catch (Exception)
            {
                // Keep a copy of the file that could not be loaded, since the next save replaces it.
                try
                {
                    // The copy overwrites any earlier .bak file, and a failure to copy is ignored.
                    if (File.Exists(MyPluginInstancesPath))
                    {
                        File.Copy(MyPluginInstancesPath, MyPluginInstancesPath + ".bak", true);
                    }
                }
                catch (Exception)
                {
                }
            }
        }
        
        /// <summary>
        /// Any exception is swallowed, so one broken plugin does not stop the others from loading.
        /// The instance then stays in the list with a null Plugin, which ActivatePlugin ignores. A
        /// template missing from discovery has the same result.
        /// </summary>
        private async Task InitializePluginInstance(PluginInstance instance)
        {
            try
            {
                var template = _discoveryService.GetPluginTemplate(instance.TemplateId);
                if (template == null) return;

                IPlugin newPlugin = template.CreateInstance(false);
                if (newPlugin is WebViewPlugin webViewPlugin)
                {
                    webViewPlugin.SetInstanceId(instance.Id);
                }
                
                _fileAccess.Register(instance.Id, template.FileAccess);
                
                await newPlugin.Initialize(this);
                // Plugin is assigned only after Initialize succeeds, so a plugin that fails to
                // start leaves the property null.
                instance.Plugin = newPlugin;

                // Always sync icon data from template (in case template was updated or PNG wasn't ready on first load)
                if (!string.IsNullOrEmpty(template.IconPath))
                {
                    instance.IconSource = template.IconPath;
                }
                
                // If instance doesn't have IconBackgroundColor, copy it from the template
                if (string.IsNullOrEmpty(instance.IconBackgroundColor))
                {
                    instance.IconBackgroundColor = template.IconBackgroundColor;
                }
            }
            catch (Exception)
            {
            }
        }

        // Config instance management for separate webview
        public async Task<ConfigWebViewPlugin> CreateConfigInstance(string mainPluginId)
        {
            // The main instance must be visible and a WebView plugin, and the template must
            // produce a ConfigWebViewPlugin; any miss or exception yields null. The copy gets the
            // id "config_" plus the main id, e.g. "config_abc" for "abc", which is how browser
            // events find it. Its configuration is seeded from the main plugin's current one. Each
            // call adds a new tracked copy, and event routing uses the first one with a matching
            // id.
            try
            {
                var mainInstance = _myPlugins.FirstOrDefault(p => p.Id == mainPluginId);
                if (mainInstance?.Plugin is not WebViewPlugin mainPlugin)
                    return null;

                var template = _discoveryService.GetPluginTemplate(mainInstance.TemplateId);
                if (template == null) return null;

                var configPlugin = template.CreateInstance(true) as ConfigWebViewPlugin;
                if (configPlugin == null) return null;

                configPlugin.SetInstanceId($"config_{mainPluginId}");
                await configPlugin.Initialize(this);

                var currentConfig = await mainPlugin.LoadConfiguration();
                await configPlugin.SaveConfiguration(currentConfig);

                _configInstances.Add(configPlugin);
                return configPlugin;
            }
            catch (Exception)
            {
                return null;
            }
        }
        
        /// <summary>
        /// Plugins that are not configuration copies are ignored. A copy leaves the tracked list
        /// only if Shutdown completes, and any error is swallowed.
        /// </summary>
        public async Task DisposeConfigInstance(ConfigWebViewPlugin configInstance)
        {
            if (configInstance == null || !configInstance.IsConfigInstance) return;

            try
            {
                await configInstance.Shutdown();
                _configInstances.Remove(configInstance);
            }
            catch (Exception)
            {
            }
        }

        // Plugin activation and display control
        public async Task ActivatePlugin(PluginInstance instance, bool forConfiguration = false)
        {
            // Instances without a Plugin are ignored, and with forConfiguration set nothing else
            // happens. Otherwise the instance becomes active; if it already was, the setter does
            // nothing, so ReactivatePlugin sends the activation again. The rotation manager's
            // ResumePlaylist is called whenever its playlist is not paused, an analytics event is
            // fired, and the choice is saved as playback state.
            if (instance?.Plugin == null) return;

            if (!forConfiguration)
            {
                bool wasActive = ActivePluginId == instance.Id;
                ActivePluginId = instance.Id;
                if (wasActive)
                {
                    await ReactivatePlugin(instance);
                }
                
                if (!_rotationManager.IsPlaylistPaused)
                {
                    _rotationManager.ResumePlaylist();
                }

                // The event name is the lowercased instance name with each space turned into a
                // dash, e.g. "Weather Now" becomes "weather-now-plugin-activated".
                ObnoZa.Utils.Analytics.AnalyticsClient.Instance.FireAndForgetSendEvent(
                        "/Integrations",
                        instance.Name.ToLower().Replace(" ", "-") + "-plugin-activated");

                PersistPlaybackState();
            }
        }
        
        /// <summary>
        /// Unlike the setter's notifications, this one is awaited on the main thread. It does
        /// nothing for non-WebView plugins or during shutdown, and errors are swallowed.
        /// </summary>
        private async Task ReactivatePlugin(PluginInstance instance)
        {
            if (App.IsShuttingDown) return;
            if (instance.Plugin is not WebViewPlugin plugin) return;

            try
            {
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    if (!App.IsShuttingDown)
                        await plugin.NotifyActivated();
                });
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// The playlist starts with no chosen instance, and the playback state is not saved here.
        /// </summary>
        public Task StartPlaylist()
        {
            return _rotationManager.StartPlaylist(null);
        }

        public void PausePlaylist()
        {
            // Pausing and resuming each save the playback state, which switches the stored mode
            // between Single and Playlist.
            _rotationManager.PausePlaylist();
            PersistPlaybackState();
        }

        public void ResumePlaylist()
        {
            _rotationManager.ResumePlaylist();
            PersistPlaybackState();
        }

        public void ResumeAfterConfiguration()
        {
            // Acts only when the rotation manager records that configuration paused the playlist;
            // otherwise nothing is resumed or saved.
            if (!_rotationManager.ConfigurationPausedPlaylist)
                return;

            _rotationManager.ResumeAfterConfiguration();
            PersistPlaybackState();
        }

        /// <summary>
        /// Clearing the pending flag first means a choice made before the restore runs wins over
        /// the saved state. With no active plugin or no current device key, the stored state is
        /// cleared instead. For example, active id "abc" on device key "K" with the playlist
        /// running stores (Playlist, "abc", "K"); with the playlist paused, it stores Single.
        /// </summary>
        private void PersistPlaybackState()
        {
            _playbackRestorePending = false;
            var deviceKey = _deviceManager.CurrentDevice?.Key;
            if (string.IsNullOrEmpty(_activePluginId) || string.IsNullOrEmpty(deviceKey))
            {
                UserSettings.ClearPluginPlayback();
                return;
            }

            var mode = _rotationManager.IsPlaylistPaused
                ? PluginPlaybackMode.Single
                : PluginPlaybackMode.Playlist;
            UserSettings.SetPluginPlayback(new PluginPlaybackState(mode, _activePluginId, deviceKey));
        }

        /// <summary>
        /// An image shown from outside the plugin flow cancels a restore that has not yet run, so
        /// restored playback does not replace that image.
        /// </summary>
        private void OnExternalImageShown()
        {
            if (!_playbackRestorePending)
                return;

            _playbackRestorePending = false;
        }

        /// <summary>
        /// A connection alone is not enough. A serial device must also have finished its init, and
        /// a device without a serial link counts only when it is a cloud connection with a device
        /// id, so any other connected device returns false.
        /// </summary>
        private static bool IsDeviceReadyForPlayback(Model.DataModel.DeviceModel device)
        {
            if (!device.Connected)
                return false;

            if (device.SerialDevice != null)
                return device.SerialInitComplete;

            return device.ConnectionType == Model.Enum.ConnectionTypeEnum.Cloud
                && !string.IsNullOrEmpty(device.DeviceId);
        }

        public async Task<bool> TryRestorePlaybackAsync()
        {
            // Restore requires that it is still pending, that initialization has finished and that
            // plugins are not globally deactivated. No saved state ends the restore for good,
            // while a different or unready device returns false with the restore still pending, so
            // a later call can retry.
            if (!_playbackRestorePending || !_initialized || _allPluginsDeactivated)
                return false;

            var saved = UserSettings.GetPluginPlayback();
            if (saved == null)
            {
                _playbackRestorePending = false;
                return false;
            }

            var device = _deviceManager.CurrentDevice;
            if (device == null || device.Key != saved.DeviceKey)
                return false;

            if (!IsDeviceReadyForPlayback(device))
                return false;

            // Only the caller that flips the flag under the lock proceeds; concurrent callers that
            // passed the checks above return false here.
            lock (_playbackRestoreLock)
            {
                if (!_playbackRestorePending)
                    return false;
                _playbackRestorePending = false;
            }

            // Waits for the device to settle. State can change meanwhile, so everything is read
            // again afterwards.
            await Task.Delay(SerialSettleAfterInit);

            // Cleared settings or a plugin activated during the wait end the restore without
            // re-arming it, whereas a device switch, lost readiness or global deactivation re-arms
            // it instead.
            saved = UserSettings.GetPluginPlayback();
            if (saved == null || !string.IsNullOrEmpty(_activePluginId))
                return false;

            device = _deviceManager.CurrentDevice;
            if (_allPluginsDeactivated || device == null || device.Key != saved.DeviceKey
                || !IsDeviceReadyForPlayback(device))
            {
                _playbackRestorePending = true;
                return false;
            }

            // In Playlist mode, the rotation starts from the saved instance, which is null when
            // that instance no longer exists, and success means the playlist is running
            // afterwards. In Single mode, a missing or uninitialized instance clears the saved
            // state; otherwise the instance is activated, which saves the state again.
            var instance = _myPlugins.FirstOrDefault(p => p.Id == saved.PluginId);
            if (saved.Mode == PluginPlaybackMode.Playlist)
            {
                await _rotationManager.StartPlaylist(instance);
                return !_rotationManager.IsPlaylistPaused;
            }

            if (instance?.Plugin == null)
            {
                UserSettings.ClearPluginPlayback();
                return false;
            }

            await ActivatePlugin(instance);
            return true;
        }

        public bool ConfigurationPausedPlaylist
        {
            get => _rotationManager.ConfigurationPausedPlaylist;
            set => _rotationManager.ConfigurationPausedPlaylist = value;
        }

        /// <summary>
        /// A redirect goes to the visible instance with that id when it is a WebView plugin.
        /// Otherwise, an id starting with "config_" is matched against the tracked configuration
        /// copies, and ids matching neither are dropped.
        /// </summary>
        private async void OnBrowserRedirectReceived(object sender, BrowserRedirectEventArgs e)
        {
            if (App.IsShuttingDown) return;

            var instance = GetInstance(e.PluginInstanceId);
            if (instance?.Plugin is WebViewPlugin webViewPlugin)
            {
                await webViewPlugin.NotifyBrowserRedirect(e.Parameters);
            }
            else if (e.PluginInstanceId.StartsWith("config_"))
            {
                var configInstance = _configInstances.FirstOrDefault(p => p.GetInstanceId() == e.PluginInstanceId);
                if (configInstance != null)
                {
                    await configInstance.NotifyBrowserRedirect(e.Parameters);
                }
            }
        }
        
        /// <summary>
        /// Uses the same routing as redirects, this time for the browser panel being closed.
        /// </summary>
        private async void OnBrowserPanelClosed(object sender, BrowserPanelClosedEventArgs e)
        {
            if (App.IsShuttingDown) return;

            string pluginId = e.PluginInstanceId;

            var instance = GetInstance(pluginId);
            if (instance?.Plugin is WebViewPlugin webViewPlugin)
            {
                await webViewPlugin.NotifyBrowserPanelClosed();
            }
            else if (pluginId.StartsWith("config_"))
            {
                var configInstance = _configInstances.FirstOrDefault(p => p.GetInstanceId() == pluginId);
                if (configInstance != null)
                {
                    await configInstance.NotifyBrowserPanelClosed();
                }
            }
        }

        // Device communication
        public Task SendImageToDevice(byte[] imageData, string pluginName = null)
        {
            if (App.IsShuttingDown)
                return Task.CompletedTask;

            // With no plugin name given, the active instance's name is used, and the name stays
            // null when no visible instance has that id. During shutdown nothing is sent.
            if (string.IsNullOrEmpty(pluginName) && !string.IsNullOrEmpty(ActivePluginId))
            {
                pluginName = _myPlugins.FirstOrDefault(p => p.Id == ActivePluginId)?.Name;
            }
            
            return _deviceManager.SendImageToDevice(imageData, pluginName);
        }
        
        public void CancelImageUpdate()
        {
            _deviceManager.CancelImageUpdate();
        }

        public async Task SetLedColor(string hexColor, int ledBits = 127)
        {
            if (App.IsShuttingDown) return;
            await _deviceManager.SetLedColorAsync(hexColor, ledBits);
        }

        public Task PlayPattern(string patternName, bool loop = false)
        {
            if (App.IsShuttingDown)
                return Task.CompletedTask;
            return _deviceManager.PlayPattern(patternName, loop);
        }

        public Task StopPattern()
        {
            if (App.IsShuttingDown)
                return Task.CompletedTask;
            // The device service's StopPattern is called synchronously, and a completed task is
            // returned for the Task-returning signature.
            _deviceManager.StopPattern();
            return Task.CompletedTask;
        }

        // Animation support
        public void StartAnimationSequence(string pluginName = null)
        {
            // Animation calls go straight to the animation service, which was built on the device
            // service, and they are ignored during shutdown.
            if (App.IsShuttingDown) return;
            _animationManager.StartAnimationSequence(pluginName);
        }

        public void AddAnimationFrame(byte[] frameData, uint frameDelay)
        {
            if (App.IsShuttingDown) return;
            _animationManager.AddAnimationFrame(frameData, frameDelay);
        }

        public void AddAnimationFrames(List<PluginAnimationFrame> frames)
        {
            if (App.IsShuttingDown) return;
            _animationManager.AddAnimationFrames(frames);
        }

        public Task FinalizeAnimation(bool loop, uint loopCount)
        {
            if (App.IsShuttingDown)
                return Task.CompletedTask;
            return _animationManager.FinalizeAnimation(loop, loopCount);
        }

        // Configuration
        public async Task<string> GetPluginConfig(string instanceId)
        {
            // Only visible instances are searched, so an unknown or hidden id yields "{}". The
            // method contains no await and completes synchronously.
            var instance = _myPlugins.FirstOrDefault(p => p.Id == instanceId);
            return instance?.ConfigurationJson ?? "{}";
        }

        public async Task SavePluginConfig(string instanceId, string config)
        {
            // Unknown or hidden ids are ignored. A match updates the stored JSON and rewrites the
            // whole instances file at once.
            var instance = _myPlugins.FirstOrDefault(p => p.Id == instanceId);
            if (instance != null)
            {
                instance.ConfigurationJson = config;
                SavePluginInstances();
            }
        }

        public Task<byte[]> GetPluginResource(string templateId, string resourcePath)
        {
            // Resources are fetched through the discovery service, keyed by template id rather
            // than instance id.
            return _discoveryService.GetPluginResource(templateId, resourcePath);
        }

        // Browser/panel requests
        public Task OpenUrlInPanel(string url, string pluginInstanceId)
        {
            if (App.IsShuttingDown) return Task.CompletedTask;
            // The panel is opened by the browser service, and its redirect and closed events come
            // back through the forwarding events declared above.
            _browserManager.OpenUrlInPanel(url, pluginInstanceId);
            return Task.CompletedTask;
        }

        public void HandleBrowserRedirect(string url)
        {
            if (App.IsShuttingDown) return;
            _browserManager.HandleBrowserRedirect(url);
        }

        public void HandleBrowserPanelClosed()
        {
            if (App.IsShuttingDown) return;
            _browserManager.HandleBrowserPanelClosed();
        }

        // Device API
        public void SecureStorageSetItem(string instanceId, string key, string value)
        {
            // The instance id is passed along with each key, so every call is tied to the instance
            // that made it.
            _secureStorage.SetItem(instanceId, key, value);
        }

        public string SecureStorageGetItem(string instanceId, string key)
        {
            return _secureStorage.GetItem(instanceId, key);
        }

        public void SecureStorageRemoveItem(string instanceId, string key)
        {
            _secureStorage.RemoveItem(instanceId, key);
        }

        /// <summary>Read a text file from the plugin's own folder.</summary>
        public Task<string> ReadPluginFileTextAsync(string instanceId, string path)
        {
            // Reads go through the provider registration made for this instance id in
            // CreatePluginInstance or InitializePluginInstance, which RemovePluginInstance drops
            // again.
            return _fileAccess.ReadTextAsync(instanceId, path);
        }

        /// <summary>Base64 bytes of a file from the plugin's own folder.</summary>
        public Task<string> ReadPluginFileBytesAsync(string instanceId, string path)
        {
            return _fileAccess.ReadBytesBase64Async(instanceId, path);
        }

        public bool PluginFileExists(string instanceId, string path)
        {
            return _fileAccess.Exists(instanceId, path);
        }

        /// <summary>Listing of a folder inside the plugin's own folder.</summary>
        public string ListPluginDir(string instanceId, string path)
        {
            return _fileAccess.ListDir(instanceId, path);
        }

        /// <summary>
        /// Perform an HTTP(S) request on behalf of a plugin, described and answered as JSON.
        /// </summary>
        public Task<string> RequestHttpAsync(string requestJson)
        {
            // The request JSON is passed through unchanged and carries no instance id.
            return _httpRequest.RequestAsync(requestJson);
        }
    }
}
