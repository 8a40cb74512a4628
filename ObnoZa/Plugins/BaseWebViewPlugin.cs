/*
 * Base for plugins whose interface is an HTML page shown in a MAUI WebView. The constructor fills
 * placeholder metadata, which LoadManifest replaces from manifest.json in PluginPath.
 * PreparePluginFiles then makes sure the shared pluginlibrary.js sits in the app-data Plugins
 * folder, injects a script tag for it into the plugin's main.html or config.html, and points the
 * WebView at that page. AddToContainer and SetWebViewContainer attach the WebView to a Grid on the
 * main thread, and Shutdown detaches and blanks it. Subclasses supply initialization,
 * configuration and notification handling, and report results through the three events by way of
 * the protected Raise methods.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using WebView = Microsoft.Maui.Controls.WebView;

namespace ObnoZa.Plugins;

public abstract class BaseWebViewPlugin : IPlugin
{
    /// <summary>
    /// Not assigned in this class, so the methods that touch WebView or JsBridge need a subclass to
    /// set them first.
    /// </summary>
    protected WebView WebView;
    protected IPluginHost? Host;
    protected readonly string PluginId;
    protected readonly string PluginPath;
    protected bool IsWebViewReady;
    protected bool IsMakingCall;
    protected JavaScriptBridge JsBridge;
    /// <summary>
    /// Stays empty until SetInstanceId is called.
    /// </summary>
    protected string InstanceId = string.Empty;
    /// <summary>
    /// Set by PreparePluginFiles to the PluginId folder under the app-data Plugins directory.
    /// </summary>
    private string _pluginDestDir = string.Empty;
    public abstract bool IsConfigInstance { get; set; }

    public event EventHandler<bool>? ConfigSaved;
    public event EventHandler<string>? UpdatePreview;
    public event EventHandler<(string color, string ledBits)>? UpdateLedPreview;
    public string Id => PluginId;
    public string Name { get; private set; }
    public string Description { get; private set; }
    public string Version { get; private set; }
    public string Author { get; private set; }
    public bool HasInteractiveMode { get; private set; }

    protected BaseWebViewPlugin(string pluginId, string pluginPath)
    {
        PluginId = pluginId;
        PluginPath = pluginPath;
        // These are placeholders until LoadManifest reads manifest.json.
        Name = pluginId;
        Description = "";
        Version = "1.0.0";
        Author = "Unknown";
    }

    public void SetInstanceId(string instanceId)
    {
        InstanceId = instanceId;
    }
    
    public string GetInstanceId()
    {
        return InstanceId;
    }

    public abstract Task Initialize(IPluginHost host);
    public abstract Task<string> GetConfigurationHtml();
    public abstract Task SaveConfiguration(string config);
    public abstract Task<string> LoadConfiguration();
    public abstract Task RequestCurrentConfig();

    public virtual async Task Shutdown()
    {
        // Config instances skip the bridge deactivation, but every instance still detaches and
        // blanks its WebView.
        if (!IsConfigInstance)
        {
            await JsBridge.Deactivate();
        }
        var parent = WebView.Parent;
        if (parent is Layout layout)
        {
            // The removal is queued on the main thread, so it may run after the source changes
            // below.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                layout.Children.Remove(WebView);
            });
        }

        // Navigating to about:blank first moves the WebView off the plugin page before Source is
        // set to null.
        WebView.Source = new UrlWebViewSource { Url = "about:blank" };
        WebView.Source = null;
    }

    public void AddToContainer(Grid container)
    {
        // Only a WebView with no parent is added, and one already in any layout stays where it is.
        // The parent check runs on the calling thread, while the add runs later on the main
        // thread.
        if (WebView.Parent == null)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                container.Children.Add(WebView);
            });
        }
    }

    public void SetWebViewContainer(Grid container)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            // A view can belong to only one parent, so it is taken out of its current layout
            // before being added to the new Grid.
            if (WebView.Parent is Layout parent)
            {
                parent.Children.Remove(WebView);
            }
            
            container.Children.Add(WebView);
        });
    }

    protected async Task LoadManifest()
    {
        var manifestPath = Path.Combine(PluginPath, "manifest.json");
        // Without a manifest, or when the manifest deserializes to null, the constructor defaults
        // stay.
        if (File.Exists(manifestPath))
        {
            var manifestJson = await File.ReadAllTextAsync(manifestPath);
            // Case-insensitive matching lets keys such as "name" fill Name.
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var manifest = JsonSerializer.Deserialize<PluginManifest>(manifestJson, options);
            if (manifest != null)
            {
                Name = manifest.Name;
                Description = manifest.Description;
                Version = manifest.Version;
                Author = manifest.Author;
                HasInteractiveMode = manifest.HasInteractiveMode;
            }
        }
    }
    
    protected async Task PreparePluginFiles(bool configMode = false)
    {
        // Any exception, for example from file I/O, ends the method without being rethrown, so
        // later steps such as setting Source are skipped.
        try
        {
            var appDataDir = Path.Combine(CustomAppInfoService.CustomAppDataDirectory(), "Plugins");
            
            _pluginDestDir = Path.Combine(appDataDir, PluginId);
            
            var libraryPath = Path.Combine(appDataDir, "pluginlibrary.js");
            // The library is written only once from the embedded resource, and an existing file is
            // never overwritten. If the resource is missing, no file is written.
            if (!File.Exists(libraryPath))
            {
                using var stream = GetType().Assembly.GetManifestResourceStream("ObnoZa.Resources.Scripts.pluginlibrary.js");
                if (stream != null)
                {
                    using var reader = new StreamReader(stream);
                    var content = await reader.ReadToEndAsync();
                    await File.WriteAllTextAsync(libraryPath, content);
                }
            }
            
            // Page files are read from the copy under app data, not from PluginPath.
            var htmlPath = configMode ? Path.Combine(_pluginDestDir, "config.html") : Path.Combine(_pluginDestDir, "main.html");
            if (File.Exists(htmlPath))
            {
                var html = await File.ReadAllTextAsync(htmlPath);
                // The Contains check keeps repeated runs from adding the tag twice. The relative
                // path points one folder up, to the Plugins folder where the library was written.
                if (!html.Contains("../pluginlibrary.js"))
                {
                    var modifiedHtml = InsertScriptTag(html, "../pluginlibrary.js");
                    // The timestamp is read before writing and restored afterwards, so the
                    // injection leaves the file's last write time unchanged.
                    var originalWriteTime = File.GetLastWriteTime(htmlPath);
                    await File.WriteAllTextAsync(htmlPath, modifiedHtml);
                    File.SetLastWriteTime(htmlPath, originalWriteTime);
                }
                
                // If the page file doesn't exist, Source is left as it was.
                WebView.Source = new UrlWebViewSource { Url = htmlPath };
            }
        }
        catch (Exception)
        {
        }
    }

    private static string EscapeForInlineScript(string content)
    {
        // Breaks any closing script tag in the content so it can't end an inline block early. $1
        // keeps the original case, so "</SCRIPT>" becomes "<\/SCRIPT>".
        return Regex.Replace(content, "</(script)", "<\\/$1", RegexOptions.IgnoreCase);
    }
    
    private static string EscapeForInlineStyle(string content)
    {
        // Same as above for closing style tags, so "</style>" becomes "<\/style>".
        return Regex.Replace(content, "</(style)", "<\\/$1", RegexOptions.IgnoreCase);
    }

    public string InsertInlineScript(string html, string scriptContent)
    {
        // Inserts just before the first </head>, matched without regard to case; if there is none,
        // the block goes at the very start of the document. The content is inserted exactly as
        // given.
        var headCloseIndex = html.IndexOf("</head>", StringComparison.OrdinalIgnoreCase);
        if (headCloseIndex == -1)
        {
            return $"<script>\n{scriptContent}\n</script>\n{html}";
        }
        
        return html.Insert(headCloseIndex, $"<script>\n{scriptContent}\n</script>\n");
    }

    public string InsertScriptTag(string html, string scriptPath)
    {
        // Uses the same placement as InsertInlineScript: before </head> if found, otherwise at the
        // start.
        var headCloseIndex = html.IndexOf("</head>", StringComparison.OrdinalIgnoreCase);
        if (headCloseIndex == -1)
        {
            return $"<script src=\"{scriptPath}\"></script>\n{html}";
        }
        
        return html.Insert(headCloseIndex, $"<script src=\"{scriptPath}\"></script>\n");
    }

    public bool IsCallingPlugin()
    {
        return IsMakingCall;
    }

    /// <summary>
    /// Virtual so subclasses can add behavior; with no subscribers the call does nothing.
    /// </summary>
    protected virtual void RaiseConfigSaved(bool success)
    {
        ConfigSaved?.Invoke(this, success);
    }

    protected virtual void RaiseUpdatePreview(string previewData)
    {
        UpdatePreview?.Invoke(this, previewData);
    }

    protected virtual void RaiseUpdateLedPreview(string color, string ledBits)
    {
        UpdateLedPreview?.Invoke(this, (color, ledBits));
    }

    public abstract Task NotifyActivated();
    public abstract Task NotifyDeactivated();
    public abstract Task NotifyBrowserRedirect(Dictionary<string, string> parameters);
    public abstract Task NotifyBrowserPanelClosed();
}
