/*
 * Lets the user browse and search online images, then show one on the device chosen by the "port"
 * navigation parameter, save it to a file, or keep it as a design. A search runs against the
 * gallery service and against KLIPY. For KLIPY, each section's ObservableCollection is bound to a
 * FlexLayout and is refilled page by page through the pagers. Searches and page loads share one
 * cancellation source, so the newest request replaces any older one. Card sizes are worked out
 * from the width of their container, and the _operationInProgress flag blocks new play requests
 * while one is still running.
 */
using ObnoZa.Controls;
using ObnoZa.Model.DataModel;
using ObnoZa.Model.Enum;
using ObnoZa.Resources.Strings;
using ObnoZa.Services;
using ObnoZa.Utils;
using CommunityToolkit.Maui.Storage;
using SkiaSharp;
using System.Collections.ObjectModel;
using MauiColors = Microsoft.Maui.Graphics.Colors;

namespace ObnoZa.Pages;

[QueryProperty(nameof(Port), "port")]
public partial class OnlineGalleryPage : ContentPage
{
    /// <summary>
    /// Created once per page instance and reused for every search, page load and download record.
    /// </summary>
    private readonly KlipyApiService _klipyService = new();
    private readonly IgApiService _igService = new();

    private string _port;
    private string _playFileName = string.Empty;
    private DeviceModel _deviceModel;
    private bool _cancelButtonPressed = false;
    private string _pendingStorageWriteFileName = null;
    private string _currentSearchQuery = string.Empty;
    /// <summary>
    /// Bound to IgSearchResults in the constructor, so gallery search results must be changed in
    /// place rather than by replacing the collection.
    /// </summary>
    private readonly ObservableCollection<IgImage> _igSearchItems = new();
    private List<IgCategory> _categories = new();
    private readonly Dictionary<int, ObservableCollection<IgImage>> _categorySectionItems = new();
    private bool _igLoadFailed = false;

    /// <summary>
    /// Shared by SearchExternalSources, LoadKlipySectionPage and HideExternalResults. Whichever of
    /// them runs last cancels the request still in flight from the others.
    /// </summary>
    private CancellationTokenSource _externalSearchCts;
    private CancellationTokenSource _igCts;
    private CancellationTokenSource _operationCts;

    private static bool IsDesktop => Microsoft.Maui.Devices.DeviceInfo.Idiom == Microsoft.Maui.Devices.DeviceIdiom.Desktop;

    private const int ExternalPerPage = 30;
    private const int IgCategoryPerPage = 100;
    private bool _igInSearchMode;

    private int _nextCategoryIndex;
    private bool _loadingNextCategory;
    private bool _categoriesLoaded;
    private const double IgInfiniteScrollTrigger = 500;

    private const int InitialParallelBatch = 4;

    // KLIPY sections
    private KlipySectionState _gifsState;
    private KlipySectionState _stickersState;
    private KlipySectionState _clipsState;
    private bool _sectionsInitialized;

    // Operation state
    private bool _operationInProgress;
    private string _pendingShowFileName = null;
    private IDispatcherTimer _lockReleaseTimer;
    private IDispatcherTimer _switchImageTimeoutTimer;
    private bool _longPressFired;

    private const double CardAspectRatio = 1.1612903225806452;
    private const int LockReleaseTimeoutSeconds = 10;
    private const int ImageSwitchTimeoutSeconds = 8;

    private const double MinCardWidth = 110;
    private const double CardOuterMargin = 8;

    /// <summary>
    /// Set from the "port" query parameter when the page is navigated to. The device setup runs
    /// only when the port is not null and UserSettings knows a device model for it.
    /// </summary>
    public string Port
    {
        get => _port;
        set
        {
            _port = value;

            // Raised before the null check, so bindings see the new value even when it is null.
            OnPropertyChanged(nameof(Port));

            if (_port == null)
                return;

            _deviceModel = UserSettings.Instance.GetDeviceModel(_port);

            if (_deviceModel == null)
                return;

            InitDeviceModel(_deviceModel);
        }
    }

    public OnlineGalleryPage()
    {
        // The Klipy card is built in code (OnlineGalleryPage.KlipyCardTemplate.cs); the XAML finds it here.
        Resources.Add("KlipyCardTemplate", new DataTemplate(() => new KlipyCardTemplate { root = this }.LoadDataTemplate()));
        // The template resource is added first because the XAML looks it up while
        // InitializeComponent loads.
        InitializeComponent();

        // Only these two containers re-size all their cards on resize; every other card relies on
        // its own SizeChanged handler.
        GifsResults.SizeChanged += OnResultsContainerSizeChanged;
        IgSearchResults.SizeChanged += OnResultsContainerSizeChanged;
        // While browsing categories rather than showing search results, a resize that leaves room
        // to fill lets another category load without any scrolling.
        GalleryScrollView.SizeChanged += (_, _) =>
        {
            if (_igInSearchMode)
                return;

            if (ShouldLoadMoreImmediately())
                LoadNextCategoryAsync();
        };
        IgCategoriesContainer.SizeChanged += OnCategoriesContainerSizeChanged;

        BindableLayout.SetItemsSource(IgSearchResults, _igSearchItems);
    }

    private void AttachLongPressHandler(View card)
    {
        if (IsDesktop)
            return;
    }

    private void OnCardSizeChanged(object sender, EventArgs e)
    {
        if (sender is not View card)
            return;

        AttachLongPressHandler(card);
        ApplyCardSize(card);
    }

    /// <summary>
    /// A change in container width changes the column count, so every card is re-sized, not just
    /// the new ones.
    /// </summary>
    private void OnResultsContainerSizeChanged(object sender, EventArgs e)
    {
        if (sender is not FlexLayout container)
            return;

        foreach (var child in container.Children)
        {
            if (child is View card)
                ApplyCardSize(card);
        }
    }

    /// <summary>
    /// Returns the first Border that is a direct child of the card. It is null when the card is not
    /// a Layout, and then only the width is set.
    /// </summary>
    private static Border GetCardBorder(View container)
    {
        if (container is not Layout layout)
            return null;

        return layout.Children.OfType<Border>().FirstOrDefault();
    }

    /// <summary>
    /// Columns are floor(container width / MinCardWidth), with a minimum of 1. For example, a width
    /// of 400 gives 3 columns. On WinUI that is a cell of floor(400/3)=133 and a card width of
    /// 133-8-1=124, with the border height set to 124 times CardAspectRatio.
    /// </summary>
    private void ApplyCardSize(View card)
    {
        // Does nothing until the card sits in a FlexLayout that has been measured.
        if (card.Parent is not FlexLayout flex || flex.Width <= 0)
            return;

        var border = GetCardBorder(card);
        int cols = Math.Max(1, (int)(flex.Width / MinCardWidth));

        if (DeviceInfo.Platform == DevicePlatform.WinUI)
        {
            double cellWidth = Math.Floor(flex.Width / cols);
            double cardWidth = cellWidth - CardOuterMargin - 1;
            if (cardWidth <= 0)
                return;

            // Changes smaller than half a unit are ignored, so repeated SizeChanged events do not
            // keep resetting the same size.
            if (Math.Abs(card.WidthRequest - cardWidth) > 0.5)
                card.WidthRequest = cardWidth;

            if (border != null)
            {
                double cardHeight = cardWidth * CardAspectRatio;
                if (Math.Abs(border.HeightRequest - cardHeight) > 0.5)
                    border.HeightRequest = cardHeight;
            }
        }
        else
        {
            // On other platforms the size is a relative flex basis: 3 columns gives 1/3-0.004,
            // about 0.329 of the row, which leaves a little room for rounding.
            float basis = 1f / cols - 0.004f;
            FlexLayout.SetBasis(card, new Microsoft.Maui.Layouts.FlexBasis(basis, true));

            // The height here depends on the card's real width, which is only known after layout,
            // so it is set by a later SizeChanged on the card.
            if (border != null && card.Width > 0)
            {
                double cardHeight = card.Width * CardAspectRatio;
                if (Math.Abs(border.HeightRequest - cardHeight) > 0.5)
                    border.HeightRequest = cardHeight;
            }
        }
    }

    private void OnGallerySearchButtonPressed(object sender, EventArgs e)
    {
        // If the text is missing, the query is empty, and SearchExternalSources treats that as a
        // request to hide its results.
        string query = (sender as StyledSearchBar)?.Text ?? string.Empty;
        SearchIgGallery(query);
        SearchExternalSources(query);
    }

    private void OnGallerySearchTextChanged(object sender, TextChangedEventArgs e)
    {
        // Only clearing the box has an effect here; typing never searches until the search button
        // is pressed.
        if (string.IsNullOrEmpty(e.NewTextValue))
        {
            HideExternalResults();
            if (_igInSearchMode)
                ExitIgSearchMode();
        }
    }

    // --- KLIPY gallery logic ---

    // Persisted state across refreshes
    private class KlipySectionState
    {
        /// <summary>
        /// One instance per KLIPY content type. It links the XAML section, its results layout and
        /// its pagers to the current page, the bound items and whether the service reported a
        /// further page.
        /// </summary>
        public KlipyContentType ContentType;
        public VerticalStackLayout? Section;
        public FlexLayout? Results;
        public PaginationControl? Pager;
        public PaginationControl? PagerBottom;
        public int Page = 1;
        public ObservableCollection<KlipyImage> Items = new();
        public bool HasNext = false;
    }

    private void InitSections()
    {
        // Runs on the first search; the guard makes sure the items sources are bound only once.
        if (_sectionsInitialized)
            return;

        _sectionsInitialized = true;

        _gifsState = new KlipySectionState
        {
            ContentType = KlipyContentType.Gifs,
            Section = GifsSection,
            Results = GifsResults,
            Pager = GifsPagerTop,
            PagerBottom = GifsPagerBottom,
        };

        _stickersState = new KlipySectionState
        {
            ContentType = KlipyContentType.Stickers,
            Section = StickersSection,
            Results = StickersResults,
            Pager = StickersPagerTop,
            PagerBottom = StickersPagerBottom,
        };

        _clipsState = new KlipySectionState
        {
            ContentType = KlipyContentType.Clips,
            Section = ClipsSection,
            Results = ClipsResults,
            Pager = ClipsPagerTop,
            PagerBottom = ClipsPagerBottom,
        };

        BindableLayout.SetItemsSource(GifsResults, _gifsState.Items);
        BindableLayout.SetItemsSource(StickersResults, _stickersState.Items);
        BindableLayout.SetItemsSource(ClipsResults, _clipsState.Items);
    }

    /// <summary>
    /// Used to reset and hide every section before a search.
    /// </summary>
    private KlipySectionState[] AllSections => [_gifsState, _stickersState, _clipsState];

    /// <summary>
    /// Only these sections are queried, so sections outside this list stay hidden after AllSections
    /// hides them.
    /// </summary>
    private KlipySectionState[] EnabledSections => [_gifsState];

    private void HideExternalResults()
    {
        _externalSearchCts?.Cancel();
        ExternalResultsScroll.IsVisible = false;
        // Clearing the query stops LoadKlipySectionPage from paging once the results are hidden.
        _currentSearchQuery = string.Empty;
    }

    private async void SearchExternalSources(string query)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            HideExternalResults();
            return;
        }

        // Cancels the previous search or page load before taking a new token for this call.
        _externalSearchCts?.Cancel();
        _externalSearchCts = new CancellationTokenSource();
        CancellationToken ct = _externalSearchCts.Token;

        _currentSearchQuery = query;

        InitSections();

        ExternalResultsScroll.IsVisible = true;
        ExternalSearchLoading.IsVisible = true;

        // Every section goes back to page 1 and is hidden, and PopulateSection shows it again only
        // if it has results.
        foreach (var state in AllSections)
        {
            state.Page = 1;
            state.Section.IsVisible = false;
        }

        try
        {
            var sections = EnabledSections;

            // Task.WhenAll keeps the order of its input, so results[i] belongs to sections[i].
            KlipySearchResult[] results = await Task.WhenAll(sections
                .Select(s => _klipyService.SearchAsync(query, s.ContentType, 1, ExternalPerPage, ct)));

            // Drops results that arrive after a newer search or hide replaced the token, even if
            // the request itself finished without error.
            if (ct.IsCancellationRequested)
                return;

            ExternalSearchLoading.IsVisible = false;

            for (int i = 0; i < sections.Length; i++)
                PopulateSection(sections[i], results[i]);
        }
        catch (OperationCanceledException)
        {
            // discarded
        }
        catch (Exception)
        {
            // On a failure the loading indicator is hidden and the sections stay hidden.
            ExternalSearchLoading.IsVisible = false;
        }
    }

    /// <summary>
    /// Shares _externalSearchCts with the full search, so paging cancels a search that is running
    /// and the other way round. state.Page changes only after a successful load; if going from page
    /// 2 to 3 fails, Page stays 2.
    /// </summary>
    private async void LoadKlipySectionPage(KlipySectionState state, int page)
    {
        if (string.IsNullOrWhiteSpace(_currentSearchQuery) || page < 1)
            return;

        _externalSearchCts?.Cancel();
        _externalSearchCts = new CancellationTokenSource();
        CancellationToken ct = _externalSearchCts.Token;

        // The old page is cleared before the request, so it disappears while the next one loads.
        state.Items.Clear();

        ExternalSearchLoading.IsVisible = true;

        try
        {
            KlipySearchResult result = await _klipyService.SearchAsync(_currentSearchQuery, state.ContentType, page, ExternalPerPage, ct);

            if (ct.IsCancellationRequested)
                return;

            ExternalSearchLoading.IsVisible = false;
            state.Page = page;
            PopulateSection(state, result);
        }
        catch (OperationCanceledException)
        {
            // New search started — discard.
        }
        catch (Exception)
        {
            ExternalSearchLoading.IsVisible = false;
        }
    }

    private void PopulateSection(KlipySectionState state, KlipySearchResult result)
    {
        state.Items.Clear();
        // HasNext comes from the service and controls whether the Next button in GoToNextPage does
        // anything.
        state.HasNext = result.HasNext;

        // An empty first page hides the section. An empty later page still shows the section and
        // its pagers, so the user can go back.
        if (result.Items.Count == 0 && state.Page == 1)
        {
            state.Section.IsVisible = false;
            return;
        }

        foreach (var item in result.Items)
            state.Items.Add(item);

        state.Section.IsVisible = true;
        state.Pager.SetState(state.Page, state.HasNext);
        state.PagerBottom?.SetState(state.Page, state.HasNext);
    }

    private void OnKlipyCardTapped(object sender, TappedEventArgs e)
    {
        // A tap that ends a long press is swallowed once, so the card is not also played.
        if (ConsumeLongPress())
            return;

        if (sender is not View container ||
            container.BindingContext is not KlipyImage item ||
            _operationInProgress)
            return;

        UploadAndDisplayImageFromUrlAsync(item.OriginalUrl);
    }

    private bool ConsumeLongPress()
    {
        // Reading the flag clears it, so each long press blocks exactly one tap.
        if (!_longPressFired)
            return false;

        _longPressFired = false;
        return true;
    }

    /// <summary>
    /// Uses the same three actions for KLIPY and gallery items. While an operation is running only
    /// Play is blocked, and Download and Save as design still work. Closing the sheet returns a
    /// label that matches no branch.
    /// </summary>
    private async Task ShowMobileContextMenuForItemAsync(object item)
    {
        string playLabel = AppResources.Menu_Play;
        string downloadLabel = AppResources.Button_Download;
        string saveAsDesignLabel = AppResources.Gallery_SaveAsNewDesign;
        string cancelLabel = AppResources.Button_Cancel;

        if (item is KlipyImage klipy)
        {
            var action = await DisplayActionSheetAsync(klipy.Title, cancelLabel, null, playLabel, downloadLabel, saveAsDesignLabel);
            if (_operationInProgress && action == playLabel)
                return;

            if (action == playLabel)
                UploadAndDisplayImageFromUrlAsync(klipy.OriginalUrl);
            else if (action == downloadLabel)
            {
                // The file name comes from the slug and the animated flag, for example slug "cat"
                // and animated gives "klipy_cat.gif", otherwise "klipy_cat.webp".
                string ext = klipy.IsAnimated ? ".gif" : ".webp";
                await DownloadImageToFileAsync(klipy.OriginalUrl, $"klipy_{klipy.Slug}{ext}");
            }
            else if (action == saveAsDesignLabel)
                await SaveAsNewDesign(klipy);
        }
        else if (item is IgImage ig)
        {
            var action = await DisplayActionSheetAsync(ig.Title, cancelLabel, null, playLabel, downloadLabel, saveAsDesignLabel);
            if (_operationInProgress && action == playLabel)
                return;

            // For gallery items, every action records a download first. Play uses DownloadUrl,
            // while Download uses Url together with the item's own Filename.
            if (action == playLabel)
            {
                _igService.RecordDownloadAsync(ig.Id);
                UploadAndDisplayImageFromUrlAsync(ig.DownloadUrl);
            }
            else if (action == downloadLabel)
            {
                _igService.RecordDownloadAsync(ig.Id);
                await DownloadImageToFileAsync(ig.Url, ig.Filename);
            }
            else if (action == saveAsDesignLabel)
            {
                _igService.RecordDownloadAsync(ig.Id);
                await SaveAsNewDesignAsync(ig);
            }
        }
    }

    private void OnKlipyCardPointerEntered(object sender, PointerEventArgs e)
    {
        if (sender is Border card && TryGetResourceColor("PrimaryPurple500", out var purple))
        {
            card.Stroke = purple;
            card.StrokeThickness = (double)Application.Current.Resources["CardBorderHoverStrokeThickness"];
        }
    }

    private void OnKlipyCardPointerExited(object sender, PointerEventArgs e)
    {
        if (sender is Border card)
        {
            bool isDark = Application.Current?.RequestedTheme == AppTheme.Dark;
            // If the colour resource is missing, the stroke keeps its hover colour but the
            // thickness is still reset.
            if (TryGetResourceColor(isDark ? "Gray600" : "Gray200", out var border))
                card.Stroke = border;
            card.StrokeThickness = (double)Application.Current.Resources["CardBorderDefaultStrokeThickness"];
        }
    }

    /// <summary>
    /// Succeeds only if the app resource exists and is a Color. Otherwise it returns false with
    /// Gray, which the callers here never use.
    /// </summary>
    private static bool TryGetResourceColor(string key, out Microsoft.Maui.Graphics.Color color)
    {
        if (Application.Current?.Resources.TryGetValue(key, out var val) == true &&
            val is Microsoft.Maui.Graphics.Color c)
        {
            color = c;
            return true;
        }

        color = MauiColors.Gray;
        return false;
    }

    private void OnKlipyPlayMenuClicked(object sender, EventArgs e)
    {
        // Handles the desktop menu, using the same operation-in-progress check as a tap.
        if (sender is MenuFlyoutItem menuItem &&
            menuItem.BindingContext is KlipyImage item &&
            !_operationInProgress)
        {
            UploadAndDisplayImageFromUrlAsync(item.OriginalUrl);
        }
    }

    private async void OnKlipyDownloadMenuClicked(object sender, EventArgs e)
    {
        // Downloading is not blocked while an operation is running.
        if (sender is not MenuFlyoutItem menuItem ||
            menuItem.BindingContext is not KlipyImage item)
            return;

        string ext = item.IsAnimated ? ".gif" : ".webp";
        await DownloadImageToFileAsync(item.OriginalUrl, $"klipy_{item.Slug}{ext}");
    }

    private async void OnKlipySaveAsDesignMenuClicked(object sender, EventArgs e)
    {
        if (sender is MenuFlyoutItem menuItem && menuItem.BindingContext is KlipyImage item)
            await SaveAsNewDesign(item);
    }

    private void OnGifsPrevPage(object sender, EventArgs e) => GoToPrevPage(_gifsState);
    private void OnGifsNextPage(object sender, EventArgs e) => GoToNextPage(_gifsState);
    private void OnStickersPrevPage(object sender, EventArgs e) => GoToPrevPage(_stickersState);
    private void OnStickersNextPage(object sender, EventArgs e) => GoToNextPage(_stickersState);
    private void OnClipsPrevPage(object sender, EventArgs e) => GoToPrevPage(_clipsState);
    private void OnClipsNextPage(object sender, EventArgs e) => GoToNextPage(_clipsState);

    private void GoToPrevPage(KlipySectionState state)
    {
        // Going back is ignored on page 1, and LoadKlipySectionPage also rejects page numbers
        // below 1.
        if (state.Page > 1)
            LoadKlipySectionPage(state, state.Page - 1);
    }

    private void GoToNextPage(KlipySectionState state)
    {
        if (state.HasNext)
            LoadKlipySectionPage(state, state.Page + 1);
    }

    // --- Image formatting / download helpers ---

    private async Task<string> FormatImageForDevice(string filePath)
    {
        try
        {
            // The extension is compared without case, so ".GIF" takes the GIF branch. Only that
            // branch is awaited; DealWithImage returns its result directly.
            if (Path.GetExtension(filePath).ToLowerInvariant() == ".gif")
            {
                // Both branches pass the same fixed text arguments, keep the original size and
                // position, and use Fill scaling.
                return await SkiaSharpTextEditUtils.DealWithGif(
                    filePath, string.Empty, SKColor.Empty, SKColors.Black,
                    "Arial", SKTextAlign.Center, 20, 5, 5, false, false, false,
                    null, useOriginalSizeAndPosition: true,
                    TextVerticalAlign.Top, ImageScaleMode.Fill);
            }
            else
            {
                return SkiaSharpTextEditUtils.DealWithImage(
                    filePath, string.Empty, SKColor.Empty, SKColors.Black,
                    "Arial", SKTextAlign.Center, 20, 5, 5, false, false, false,
                    null, useOriginalSizeAndPosition: true,
                    TextVerticalAlign.Top, ImageScaleMode.Fill);
            }
        }
        catch (Exception)
        {
            // Any exception becomes null, so callers must check for null before using the path.
            return null;
        }
    }

    private async Task DownloadImageToFileAsync(string url, string suggestedFileName)
    {
        try
        {
            using HttpClient httpClient = new();
            // Reads the whole body into memory, then hands it to the toolkit's FileSaver, which
            // lets the user choose where to save.
            byte[] data = await httpClient.GetByteArrayAsync(url);
            // Exceptions from the download or the save are swallowed, so the user sees no message.
            await FileSaver.Default.SaveAsync(suggestedFileName, new MemoryStream(data), CancellationToken.None);
        }
        catch (Exception)
        {
            // Ignore
        }
    }
}
