// Stand-in for the MAUI platform layer, which does not exist for Linux. It does the host's part and
// no more: a main-thread loop, the Essentials the app calls (Essentials.cs), the window and its
// lifecycle, further windows the app opens, a person's input (HostInput.cs), answers to alerts,
// action sheets and prompts (from standard input or a test's queue), printing the Shell location after
// each navigation, and handing a URL or file to the app's handlers as AppDelegate.OpenUrl does on macOS.
// A web view has no renderer here: it reports each page as loaded, prints the script the app evaluates
// in it (WEBVIEW-JS, with an empty result), and a typed "webview: URL" becomes a navigation of the
// plugin's web view that the app intercepts.
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;

namespace MauiHost;

public sealed partial class HostRunner
{
    private readonly HostDispatcher _dispatcher = new();
    private readonly object _sync = new();
    private TaskCompletionSource<string>? _pendingAnswer;
    private Shell? _watchedShell;
    private IMauiContext _context = null!;
    private Page? _shownPage;
    private readonly List<WebView> _webViews = [];

    /// <summary>Answers that tests queue for the next alerts, action sheets and prompts.</summary>
    public ConcurrentQueue<string> Answers { get; } = new();

    public IApplication Application { get; private set; } = null!;

    public Window Window { get; private set; } = null!;

    /// <summary>Raised when the app quits (Application.Quit), after its window has closed.</summary>
    public event Action? Quit;

    public static HostRunner Start()
    {
        var host = new HostRunner();
        var ready = new TaskCompletionSource();
        var thread = new Thread(() => host._dispatcher.Run(() =>
        {
            try
            {
                host.Boot();
                ready.SetResult();
            }
            catch (Exception ex)
            {
                ready.SetException(ex);
            }
        })) { Name = "MainThread", IsBackground = true };
        thread.Start();
        ready.Task.GetAwaiter().GetResult();
        return host;
    }

    private void Boot()
    {
        DispatcherProvider.SetCurrent(new HostDispatcherProvider(_dispatcher));
        Essentials.Install(_dispatcher, Ask);
        // The save dialog: an empty answer keeps the suggested path.
        CommunityToolkit.Maui.Storage.FileSaver.PickPath = async path => await Ask($"SAVEFILE {path}") is { Length: > 0 } answer ? answer : path;

        var app = ObnoZa.MauiProgram.CreateMauiApp();
        var services = new HostServices(app.Services);
        services.Add("Microsoft.Maui.Controls.DisplayAlert", new Func<Page, AlertArguments, Task<bool>>(async (_, a) =>
            await Ask($"ALERT {a.Title}: {a.Message} [{a.Accept}/{a.Cancel}]") is var s && (s == a.Accept || s is "y" or "yes" or "ok")));
        services.Add("Microsoft.Maui.Controls.DisplayActionSheet", new Func<Page, ActionSheetArguments, Task<string>>((_, a) =>
            Ask($"ACTIONSHEET {a.Title}: {string.Join(" | ", a.Buttons)} [{a.Cancel}]")));
        services.Add("Microsoft.Maui.Controls.DisplayPrompt", new Func<Page, PromptArguments, Task<string>>((_, a) =>
            Ask($"PROMPT {a.Title}: {a.Message} [{a.InitialValue}]")));
        _context = new MauiContext(services);

        Application = app.Services.GetRequiredService<IApplication>();
        ((Application)Application).Handler = new HostAppHandler(_context, () =>
        {
            Close();
            Quit?.Invoke();
        });
        Window = (Window)Application.CreateWindow(null);
        Window.Handler = new HostHandler(_context);
        Window.DescendantAdded += (_, e) =>
        {
            if (e.Element is WebView { Handler: null } webView)
            {
                webView.Handler = new HostWebViewHandler(_context);
                _webViews.Add(webView);
            }
        };
        Window.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(Window.Page))
                WatchShell();
        };
        WatchShell();
        ((IWindow)Window).Created();
        ((IWindow)Window).Activated();
    }

    private void WatchShell()
    {
        if (_watchedShell != null)
            _watchedShell.Navigated -= OnNavigated;
        if (Window.Page is { Handler: null } page)
            page.Handler = new HostViewHandler(_context);
        _watchedShell = Window.Page as Shell;
        if (_watchedShell == null)
            return;
        _watchedShell.Navigated += OnNavigated;
        _watchedShell.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(Shell.CurrentState))
                ShowCurrentContent();
        };
        ShowCurrentContent();
    }

    /// <summary>
    /// Creates the page of the current Shell item and lets it appear, as the platform's Shell
    /// renderer does when it shows that item.
    /// </summary>
    private void ShowCurrentContent()
    {
        if (_watchedShell?.CurrentItem?.CurrentItem?.CurrentItem is not IShellContentController content)
            return;
        var page = _watchedShell.CurrentPage ?? content.GetOrCreateContent();
        if (_shownPage == page)
            return;
        page.Handler ??= new HostViewHandler(_context);
        (_shownPage as IPageController)?.SendDisappearing();
        _shownPage = page;
        ((IPageController)page).SendAppearing();
    }

    private static void OnNavigated(object? sender, ShellNavigatedEventArgs e) =>
        Console.WriteLine($"LOCATION {e.Current.Location}");

    /// <summary>
    /// Prints a question and ends with the next queued answer, or with the next line typed.
    /// </summary>
    private Task<string> Ask(string question)
    {
        Console.WriteLine(question);
        if (Answers.TryDequeue(out var queued))
            return Task.FromResult(queued);
        lock (_sync)
        {
            _pendingAnswer = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            return _pendingAnswer.Task;
        }
    }

    /// <summary>
    /// A typed line answers the open question; otherwise it is '?', an input command (HostInput.cs)
    /// or a Shell route to go to. A failure prints an ERROR line.
    /// </summary>
    public void HandleLine(string line)
    {
        TaskCompletionSource<string>? pending;
        lock (_sync)
        {
            pending = _pendingAnswer;
            _pendingAnswer = null;
        }
        if (pending != null)
        {
            pending.SetResult(line);
            return;
        }
        if (string.IsNullOrWhiteSpace(line))
            return;
        if (line.StartsWith("webview:"))
        {
            Invoke(() => Task.FromResult(NavigateWebView(line["webview:".Length..].Trim()))).GetAwaiter().GetResult();
            return;
        }
        try
        {
            if (line.Trim() == "?")
                Read().ToList().ForEach(Console.WriteLine);
            else if (!Command(line.Trim()))
                GoTo(line.Trim());
        }
        catch (Exception ex)
        {
            Console.WriteLine($"ERROR {ex.Message}");
        }
    }

    private void GoTo(string route) => Invoke(() => Shell.Current.GoToAsync(route)).GetAwaiter().GetResult();

    /// <summary>
    /// Navigates the web view the user sees last opened on the current page, or else the active plugin's, to
    /// the URL, as the plugin's script would.
    /// </summary>
    public bool NavigateWebView(string url)
    {
        var webView = _webViews.LastOrDefault(IsShown)
            ?? _webViews.FirstOrDefault(w => w.ClassId == ObnoZa.Plugins.PluginManager.Instance.ActivePluginId);
        if (webView == null)
        {
            Console.WriteLine("ERROR no plugin web view");
            return false;
        }
        ((IWebView)webView).Navigating(WebNavigationEvent.NewPage, url);
        return true;
    }

    private static bool IsShown(Element element)
    {
        for (var e = element; e != null; e = e.Parent)
        {
            if (e is VisualElement { IsVisible: false } or VisualElement { Opacity: 0 })
                return false;
            if (e is Page)
                return e == Shell.Current?.CurrentPage;
        }
        return false;
    }

    /// <summary>
    /// A file goes to the design-bundle import and a URL to the deep-link handler, as AppDelegate.OpenUrl
    /// does. Neither is waited for, so the alerts they show can be answered from standard input.
    /// </summary>
    public Task OpenUrl(string urlOrFile) => File.Exists(urlOrFile)
        ? Invoke(() => ObnoZa.Services.DesignBundleImportHandler.HandleFileAsync(Path.GetFullPath(urlOrFile)))
        : Invoke(() =>
        {
            ObnoZa.Services.DeepLinkHandler.HandleDeepLink(urlOrFile);
            return Task.CompletedTask;
        });

    /// <summary>Runs the function on the main thread and waits for it.</summary>
    public Task<T> Invoke<T>(Func<Task<T>> func)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        _dispatcher.Dispatch(async () =>
        {
            try { done.SetResult(await func()); }
            catch (Exception ex) { done.SetException(ex); }
        });
        return done.Task;
    }

    public Task Invoke(Func<Task> func) => Invoke(async () => { await func(); return true; });

    /// <summary>Closes the window as the platform does at exit, so Destroying and OnSleep run.</summary>
    public void Stop() => Invoke(() =>
    {
        Close();
        return Task.CompletedTask;
    }).GetAwaiter().GetResult();

    private void Close()
    {
        ((IWindow)Window).Deactivated();
        ((IWindow)Window).Stopped();
        ((IWindow)Window).Destroying();
    }

    /// <summary>Handlers with no native view, so MAUI finds the host's services.</summary>
    private sealed class HostHandler : ElementHandler<IElement, object>
    {
        public HostHandler(IMauiContext context) : base(new PropertyMapper<IElement>()) => SetMauiContext(context);

        protected override object CreatePlatformElement() => new();
    }

    /// <summary>Opens and closes the app's further windows, as the platform does; prints each one. Quitting closes the app.</summary>
    private sealed class HostAppHandler : ElementHandler<IApplication, object>
    {
        public HostAppHandler(IMauiContext context, Action quit) : base(new PropertyMapper<IElement>(), new CommandMapper<IApplication, HostAppHandler>
        {
            // Application.Quit invokes this command (ApplicationHandler.TerminateCommandKey, internal).
            ["Terminate"] = (_, _, _) => quit(),
            [nameof(IApplication.OpenWindow)] = (handler, app, request) => handler.Open(app, (OpenWindowRequest)request!),
            [nameof(IApplication.CloseWindow)] = (_, _, window) =>
            {
                ((IWindow)window!).Destroying();
                Console.WriteLine($"WINDOW CLOSED {((Window)window).Page?.GetType().Name}");
            },
        }) => SetMauiContext(context);

        protected override object CreatePlatformElement() => new();

        private void Open(IApplication app, OpenWindowRequest request)
        {
            var window = (Window)app.CreateWindow(new ActivationState(MauiContext!, request.State!));
            window.Handler = new HostHandler(MauiContext!);
            if (window.Page is { Handler: null } page)
                page.Handler = new HostViewHandler(MauiContext!);
            ((IWindow)window).Created();
            ((IWindow)window).Activated();
            Console.WriteLine($"WINDOW OPENED {window.Page?.GetType().Name}");
        }
    }

    private sealed class HostViewHandler : ViewHandler<IView, object>
    {
        public HostViewHandler(IMauiContext context) : base(new PropertyMapper<IView>()) => SetMauiContext(context);

        protected override object CreatePlatformView() => new();
    }

    /// <summary>
    /// The platform's web view without a renderer: a page set as its source counts as loaded, and
    /// script evaluated in it is printed and gives an empty result.
    /// </summary>
    private sealed class HostWebViewHandler : ViewHandler<IWebView, object>
    {
        public HostWebViewHandler(IMauiContext context)
            : base(new PropertyMapper<IWebView> { [nameof(IWebView.Source)] = MapSource },
                new CommandMapper<IWebView> { [nameof(IWebView.EvaluateJavaScriptAsync)] = MapEvaluateJavaScript })
            => SetMauiContext(context);

        protected override object CreatePlatformView() => new();

        private static void MapSource(IElementHandler handler, IWebView webView)
        {
            if (webView.Source is UrlWebViewSource { Url: { Length: > 0 } url })
                webView.Navigated(WebNavigationEvent.NewPage, url, WebNavigationResult.Success);
        }

        private static void MapEvaluateJavaScript(IElementHandler handler, IWebView webView, object? args)
        {
            if (args is not EvaluateJavaScriptAsyncRequest request)
                return;
            Console.WriteLine($"WEBVIEW-JS {request.Script}");
            request.SetResult(string.Empty);
        }
    }

    /// <summary>The app's services plus the keyed dialog answers MAUI looks up.</summary>
    private sealed class HostServices(IServiceProvider inner) : IServiceProvider, IKeyedServiceProvider
    {
        private readonly Dictionary<string, object> _keyed = new();

        public void Add(string key, object service) => _keyed[key] = service;

        public object? GetService(Type serviceType) => inner.GetService(serviceType);

        public object? GetKeyedService(Type serviceType, object? serviceKey) =>
            serviceKey is string key && _keyed.TryGetValue(key, out var s) && serviceType.IsInstanceOfType(s)
                ? s
                : (inner as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey);

        public object GetRequiredKeyedService(Type serviceType, object? serviceKey) =>
            GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No service {serviceType} '{serviceKey}'");
    }
}
