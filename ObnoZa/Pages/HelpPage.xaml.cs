/*
 * Shows a help page in a web view, reporting load progress and failures through a shared status
 * control. Each navigation shows a loading message. A successful load hides it and injects a style
 * that strips page padding, while a failed one is recorded and shows a warning. Retry presses,
 * pull-to-refresh and a return of internet access after a failure all reload the current address,
 * falling back to the fixed one. Connectivity and retry handlers are attached on appearing and
 * detached on disappearing, so they fire only while the page is shown.
 */
using Microsoft.Maui.ApplicationModel;

namespace ObnoZa.Pages;

public partial class HelpPage
{
    private const string HomeUrl = "https://vendor.example/faq";

    /// <summary>
    /// Set by each finished navigation, so a connectivity change triggers a reload only after a
    /// failed load.
    /// </summary>
    private bool _webViewLoadFailed;

    // ---- Constructor ----

    public HelpPage()
    {
        InitializeComponent();
    }

    private static bool IsDesktop => DeviceInfo.Idiom == DeviceIdiom.Desktop;

    // ---- Lifecycle ----

    protected override void OnAppearing()
    {
        base.OnAppearing();
        Connectivity.Current.ConnectivityChanged += OnConnectivityChanged;
        ProgressStatus.RetryButtonPressed += OnProgressRetry;
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        Connectivity.Current.ConnectivityChanged -= OnConnectivityChanged;
        ProgressStatus.RetryButtonPressed -= OnProgressRetry;
    }

    private void OnProgressRetry(object? sender, EventArgs e) => ReloadWebView();

    // ---- WebView Event Handlers ----

    private void OnWebViewNavigating(object? sender, WebNavigatingEventArgs e)
    {
        ProgressStatus.SetProgressMessage(
            ObnoZa.Resources.Strings.AppResources.Status_Loading, true, true);
    }

    private async void OnWebViewNavigated(object? sender, WebNavigatedEventArgs e)
    {
        // Cleared on every result, so a pull-to-refresh spinner stops even when loading fails.
        WebViewRefresh.IsRefreshing = false;

        if (e.Result == WebNavigationResult.Success)
        {
            _webViewLoadFailed = false;
            ProgressStatus.SetProgressVisibility(false);
            try
            {
                await WebView.EvaluateJavaScriptAsync(
                    """
                    (function() {
                        var style = document.createElement('style');
                        style.innerHTML = 'body, html { padding: 0 !important; margin: 0 !important; } body > * { padding-left: 0 !important; padding-right: 0 !important; }';
                        document.head.appendChild(style);
                    })();
                    """);
            }
            catch (Exception)
            {
                // Ignore potential JS evaluation errors.
            }
        }
        else
        {
            _webViewLoadFailed = true;
            ProgressStatus.SetWarningMessage(
                ObnoZa.Resources.Strings.AppResources.Error_LoadContentFailed,
                true,
                IsDesktop);
        }
    }

    private void OnConnectivityChanged(object? sender, ConnectivityChangedEventArgs e)
    {
        if (_webViewLoadFailed && e.NetworkAccess == NetworkAccess.Internet)
        {
            ReloadWebView();
        }
    }

    private void OnWebViewRefreshing(object? sender, EventArgs e)
    {
        ReloadWebView();
    }

    // ---- Navigation ----

    private void ReloadWebView()
    {
        // Marshalled to the main thread because the connectivity event, one of the callers, is not
        // guaranteed to run on the UI thread.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            ProgressStatus.SetProgressMessage(ObnoZa.Resources.Strings.AppResources.Status_Loading, true, true);
            // The source may be unset or not a URL source, in which case the fixed home address is
            // loaded instead.
            var reloadUrl = (WebView.Source as UrlWebViewSource)?.Url;
            WebView.Source = string.IsNullOrEmpty(reloadUrl) ? HomeUrl : reloadUrl;
        });
    }

    private void BackImageButtonOnClicked(object? sender, EventArgs evn)
    {
        // Does nothing when there is no history to go back to.
        if (WebView.CanGoBack)
        {
            WebView.GoBack();
        }
    }
}
