using ObnoZa.Resources.Strings;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Networking;

namespace ObnoZa.Pages;

public partial class LearningCentrePage : ContentPage
{
    /// <summary>
    /// Must stay in step with the WebView Source set in the XAML.
    /// </summary>
    private const string HomeUrl = "https://tutorials.example/category/tutorials/";

    // Tracks whether the last WebView load failed, so a later restored-connection event
    // can silently reload the page.
    private bool _webViewLoadFailed;

    private static bool IsDesktop => DeviceInfo.Idiom == DeviceIdiom.Desktop;

    public LearningCentrePage()
    {
        InitializeComponent();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Handlers are attached only while the page is visible, so a connection restored while the
        // page is hidden triggers no reload until the user comes back.
        Connectivity.Current.ConnectivityChanged += OnConnectivityChanged;
        ProgressStatus.RetryButtonPressed += OnProgressRetry;
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        Connectivity.Current.ConnectivityChanged -= OnConnectivityChanged;
        ProgressStatus.RetryButtonPressed -= OnProgressRetry;
    }

    private void OnProgressRetry(object? sender, EventArgs e)
    {
        // Same behaviour as the WebView's pull-to-refresh: reload with the
        // "Loading..." status.
        ReloadWebView();
    }

    private void OnWebViewNavigating(object? sender, WebNavigatingEventArgs e)
    {
        // "Loading..." is shown until the navigation succeeds or fails.
        ProgressStatus.SetProgressMessage(AppResources.Status_Loading, true, true);
    }

    private async void OnWebViewNavigated(object? sender, WebNavigatedEventArgs e)
    {
        // Cleared on every result, success or failure, so the pull-to-refresh spinner never stays
        // stuck after a reload.
        WebViewRefresh.IsRefreshing = false;

        if (e.Result == WebNavigationResult.Success)
        {
            _webViewLoadFailed = false;
            ProgressStatus.SetProgressVisibility(false);

            // Inject CSS into the loaded page to remove body padding and margins,
            // so the web content is flush with the container edges.
            try
            {
                // Any script failure is swallowed: the page stays usable and only the spacing
                // adjustment is lost.
                await WebView.EvaluateJavaScriptAsync(
                    "(function() { var style = document.createElement('style'); " +
                    "style.innerHTML = 'body, html { padding: 0 !important; margin: 0 !important; } " +
                    "body > * { padding-left: 0 !important; padding-right: 0 !important; }'; " +
                    "document.head.appendChild(style); })();");
            }
            catch (Exception)
            {
            }
        }
        else
        {
            _webViewLoadFailed = true;
            // Marks the failure so a later connectivity change to Internet reloads the page
            // automatically.
            ProgressStatus.SetWarningMessage(AppResources.Error_LoadContentFailed, true, IsDesktop);
        }
    }

    private void OnConnectivityChanged(object? sender, ConnectivityChangedEventArgs e)
    {
        // Reload only once connectivity is actually restored, never on the network drop
        // itself.
        if (_webViewLoadFailed && e.NetworkAccess == NetworkAccess.Internet)
            ReloadWebView();
    }

    private void OnWebViewRefreshing(object? sender, EventArgs e)
    {
        // Pull-to-refresh just reloads the page.
        ReloadWebView();
    }

    // Re-navigate the current URL (which programmatically re-triggers Navigating/Navigated).
    private void ReloadWebView()
    {
        // Connectivity events may be raised off the UI thread, so WebView and status updates are
        // marshalled to the main thread here.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            ProgressStatus.SetProgressMessage(AppResources.Status_Loading, true, true);

            // Falls back to HomeUrl when Source is not a URL source or its Url is null or empty;
            // otherwise the page the user is on is reloaded.
            var currentUrl = (WebView.Source as UrlWebViewSource)?.Url;
            WebView.Source = string.IsNullOrEmpty(currentUrl) ? HomeUrl : currentUrl;
        });
    }

    private void BackImageButtonOnClicked(object? sender, EventArgs evn)
    {
        if (WebView.CanGoBack)
            WebView.GoBack();
    }
}
