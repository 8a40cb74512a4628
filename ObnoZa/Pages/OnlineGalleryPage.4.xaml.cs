using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text.Json;
using ObnoZa.Cloud.Lib;
using ObnoZa.Converters;
using ObnoZa.Core;
using ObnoZa.Core.Languages;
using ObnoZa.Helpers;
using ObnoZa.Lib;
using ObnoZa.Lib.Devices;
using ObnoZa.MyVisualStateManager_Namespace;
using ObnoZa.Resources.Strings;

namespace ObnoZa.Pages;

[QueryProperty(nameof(Port), "port") ]
public partial class OnlineGalleryPage
{
    public OnlineGalleryPage()
    {
        InitializeComponent();
        
        // Set initial text for ProgressStatus (property may not be bound at page creation time)
        ProgressStatus.CancelButtonText = AppResources.Common_Cancel;

        // Defer favorites population until the first Appearing event.
        this.Appearing += OnPageAppearing;
    }

    public string Port { get; set; }

    // Pagination state for external search results
    private List<ExternalMedia> externalSearchResults = new List<ExternalMedia>();
    /// <summary>
    /// Page indexes start at 1, and each category keeps its own index so paging one section leaves
    /// the others where they are.
    /// </summary>
    private int currentPageIndex = 1;
    /// <summary>
    /// At 12 items per page, a 30-item result gives pages 1–3, with 6 items on the last page.
    /// </summary>
    private const int ExternalPerPage = 12;

    // Separate pagination state for each category
    private List<ExternalMedia> gifsResults = new List<ExternalMedia>();
    private List<ExternalMedia> stickersResults = new List<ExternalMedia>();
    private List<ExternalMedia> clipsResults = new List<ExternalMedia>();
    private int gifsPageIndex = 1;
    private int stickersPageIndex = 1;
    private int clipsPageIndex = 1;

    // IG Media pagination state
    // Map to track seen content by permalink/id to distinguish between new items and updated engagement
    private readonly Dictionary<string, IgMedia> seenIgMedia = new Dictionary<string, IgMedia>();
    // IG account info
    private static bool IgAccountInfoLoaded = false;
    private static bool IgAccountInfoLoading = false;
    
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        
        // Rebind ProgressStatus text since XAML binding may not be evaluated reliably
        ProgressStatus.CancelButtonText = AppResources.Common_Cancel;

        await AdjustUiForMobile();

        await EnsureFirstLoadAsync();
    }

    /// <summary>
    /// This runs on every size change, so the layout check and padding update repeat each time the
    /// window is resized or rotated.
    /// </summary>
    protected override async void OnSizeAllocated(double width, double height)
    {
        base.OnSizeAllocated(width, height);
        await AdjustUiForMobile();
    }

    private async Task AdjustUiForMobile()
    {
        // Mobile layout removes the scroll view's padding so cards reach the screen edges;
        // otherwise the padding matches the inner stack's 12,8,12,12.
        if (await (DependencyService.Get<IHtmlParserService>()).IsMobileLayoutAsync())
        {
            GalleryScrollView.Padding = new Thickness(0);
            GalleryScrollView.Margin = new Thickness(0);
        }
        else
        {
            GalleryScrollView.Padding = new Thickness(12, 8, 12, 12);
            GalleryScrollView.Margin = new Thickness(0);
        }
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        
        // Cancel loading when leaving page
        try { _igCts?.Cancel(); } catch {}
        try { _externalSearchCts?.Cancel(); } catch {}
    }

    /// <summary>
    /// Populates favorites in the gallery search when the page first appears.
    /// </summary>
    private void OnPageAppearing(object? sender, EventArgs e)
    {
        // Populate favorites on first display, then stop listening.
        _ = PopulateFavorites();
        // Unsubscribing after the first call makes favorites load once per page instance, even
        // when the page appears again later.
        this.Appearing -= OnPageAppearing;
    }

    private async Task PopulateFavorites()
    {
        try
        {
            if (MobileGallerySearchBar != null)
                await PopulateIgFavorites(MobileGallerySearchBar);
            if (GallerySearchBar != null)
                await PopulateIgFavorites(GallerySearchBar);
        }
        catch { }
    }
    
    private async Task EnsureFirstLoadAsync()
    {
        // Ensure we only do this once per app run.
        if (IgAccountInfoLoaded || IgAccountInfoLoading)
            return;

        // Set before the first await so a second OnAppearing that fires while the request is
        // pending returns early instead of starting another request.
        IgAccountInfoLoading = true;

        try
        {
            // Try to fetch IG account info once so @igusername works without configuration.
            var account = await IgApiService.GetCurrentAccountInfoAsync();
            if (!string.IsNullOrWhiteSpace(account.Username))
            {
                System.Diagnostics.Debug.WriteLine($"[Gallery] IG account detected: @{account.Username}");
            }

            IgAccountInfoLoaded = true;
        }
        catch
        {
            // A failed lookup still counts as loaded, so later appearances never retry during this
            // run.
            IgAccountInfoLoaded = true; // do not retry in this run
        }
        finally
        {
            // Cleared in finally so the in-progress flag never stays set after success or failure.
            IgAccountInfoLoading = false;
        }
    }

    /// <summary>
    /// Handles toggle event of download button
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private async void OnDownloadButtonToggled(object sender, EventArgs e)
    {
        if (sender is not CheckBox checkBox) return;
        var checkedItem = checkBox.BindingContext as IgMedia;
        if (checkedItem == null) return;

        // Checking download on an item with an empty body is refused: the box is unchecked again
        // and an alert is shown, so WillDownload stays unchanged.
        if (checkBox.IsChecked && string.IsNullOrWhiteSpace(checkedItem.Body))
        {
            checkBox.IsChecked = false;
            await DialogService.ShowAlertAsync(
                AppResources.OnlineGallery_CheckBeforeDownload_Title,
                AppResources.OnlineGallery_CheckBeforeDownload_Message,
                AppResources.Common_AppName_Text
            );
            return;
        }

        checkedItem.WillDownload = checkBox.IsChecked;
    }

    /// <summary>
    /// Handles menu item pressed event
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private async void OnPopupMenuProfileButtonPressed(object sender, TappedEventArgs e)
    {
        await ShowMediaContextMenu(sender, e);
    }

    /// <summary>
    /// Handles tap event to profile picture
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private async void OnPopupMenuPictureButtonPressed(object sender, TappedEventArgs e)
    {
        await ShowMediaContextMenu(sender, e);
    }

    /// <summary>
    /// Handles tap event on text body
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private async void OnPopupMenuTextButtonPressed(object sender, TappedEventArgs e)
    {
        await ShowMediaContextMenu(sender, e);
    }

    private async Task ShowMediaContextMenu(object? sender, TappedEventArgs e)
    {
        // Only items bound to IgMedia get a menu; any other sender or binding context returns
        // without showing anything.
        if (sender is not BindableObject bindable || bindable.BindingContext is not IgMedia item)
            return;

        var options = new List<string>();
        // The browser option is left out when the item blocks its website, so the sheet shows
        // either two or three choices.
        if (!item.BlockWebsite)
            options.Add(AppResources.Common_OpenInBrowser);
        options.Add(AppResources.Common_Share);
        options.Add(AppResources.Common_CancelSetup);

        string result = await DialogService.DisplayActionSheetAsync(
            null, AppResources.Common_CancelSetup, null,
            default, options.ToArray());

        // The choice is matched by its localized text; the cancel entry and a dismissed sheet
        // match neither branch and do nothing.
        if (result == AppResources.Common_OpenInBrowser)
            await OnOpenIgMediaClickedAsync(item);
        else if (result == AppResources.Common_Share)
            await OnShareIgMediaClickedAsync(item);
    }

    private async Task HandleDynamicControlErrorAsync(IgMedia src, Exception ex)
    {
        src.BodyHtml = $"<html><body style='background:#0F0F0F;color:#E8E8E8;font-family:Segoe UI,Arial,sans-serif;display:flex;align-items:center;justify-content:center;height:100vh;margin:0;'><p>Error loading media</p></body></html>";
        await DialogService.ShowErrorAsync("Media load error: " + ex.Message, AppResources.Common_Details);
    }

    /// <summary>
    /// Handles Instagram video playback in a WebView
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private async void OnInstagramMediaElementOpened(object sender, EventArgs e)
    {
        try
        {
            // Defensive cast and shape checks
            var grid = sender as View;
            if (grid == null) return;
            var border = grid.Parent as View;
            if (border == null) return;

            // Try to find an existing WebView inside the border vertical stack
            WebView webView = null;
            if (border is Border b && b.Content is Layout stack && stack.Children.Count > 0)
            {
                webView = stack.Children[0] as WebView;
            }

            // If no WebView, bail
            if (webView == null) return;

            // If dynamic mode is already active just update the html
            if (webView.BindingContext is IgMedia existing && existing.IsInDynamicMode)
            {
                existing.ContentIsInUse = true;
                if (existing.Video?.Length > 0 && !string.IsNullOrWhiteSpace(existing.Mime))
                {
                    try
                    {
                        // The whole video is embedded as a base64 data URI, which adds about a
                        // third to its size, so a 3 MB clip becomes roughly 4 MB of HTML.
                        string b64 = Convert.ToBase64String(existing.Video);
                        string html = "<html><body style='margin:0;background:black;'><video controls autoplay loop name='media' width='100%' height='100%'><source src='data:" + existing.Mime + ";base64," + b64 + "' type='" + existing.Mime + "'></video></body></html>";
                        webView.Source = new HtmlWebViewSource { Html = html };
                    }
                    catch (Exception ex)
                    {
                        await HandleDynamicControlErrorAsync(existing, ex);
                    }
                }
                return;
            }

            // First (and only) dynamic creation
            var src = webView.BindingContext as IgMedia ?? (webView.Resources["src"] as IgMedia);
            if (src == null) return;

            try
            {
                // The flag is set before the HTML source changes, so an open event raised by that
                // change goes to the update path and does not create again.
                src.IsInDynamicMode = true; // prevent recursion
                src.ContentIsInUse = true;

                if (src.Video?.Length > 0 && !string.IsNullOrWhiteSpace(src.Mime))
                {
                    string b64 = Convert.ToBase64String(src.Video);
                    string html = "<html><body style='margin:0;background:black;'><video controls autoplay loop name='media' width='100%' height='100%'><source src='data:" + src.Mime + ";base64," + b64 + "' type='" + src.Mime + "'></video></body></html>";
                    webView.Source = new HtmlWebViewSource { Html = html };
                }
                
                // Finally set the BindingContext so parent / others can see actual item
                webView.BindingContext = src;
            }
            catch (Exception ex)
            {
                await HandleDynamicControlErrorAsync(src, ex);
            }
        }
        catch (Exception ex)
        {
            await DialogService.ShowErrorAsync("Media open error: " + ex.Message, AppResources.Common_Details);
        }
    }

    private async void OnCancelButtonPressed(object sender, EventArgs e)
    {
        // Cancel pending load-more and disable the cancel button
        _igLoadMoreCts?.Cancel();
        ProgressStatus.CancelButtonIsEnabled = false;

        // Schedule removal after animation without blocking the UI thread
        _ = Task.Delay(150).ContinueWith(_ => MainThread.BeginInvokeOnMainThread(() => ProgressStatus.CanRemove = true));
    }

}
