/*
 * Drives the page's online gallery: categories come from _igService, each becomes a titled section
 * of cards bound to its own collection, and more sections are added one at a time as the user
 * scrolls or while the content is shorter than the viewport. One CancellationTokenSource, _igCts,
 * is replaced on every reload, search, exit from search and reappearance, so older async runs see
 * cancellation and stop changing the UI. The fields _nextCategoryIndex, _loadingNextCategory and
 * _categorySectionItems record which categories are shown and keep loads from overlapping. Card
 * taps and menu items play, download or save an image as a design, and the lifecycle overrides
 * attach and detach event handlers.
 */
using ObnoZa.Controls;
using ObnoZa.Model.DataModel;
using ObnoZa.Model.Enum;
using ObnoZa.Popups;
using ObnoZa.Resources.Strings;
using ObnoZa.Services;
using ObnoZa.Utils;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Layouts;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace ObnoZa.Pages
{
    public partial class OnlineGalleryPage : ContentPage
    {
        /// <summary>
        /// Downloads the item, offers its dominant color in a popup, then formats the image, copies
        /// it into the app data directory under a shortened unique name and adds a new design to
        /// the user's list. An empty path or a dismissed popup stops quietly; any exception ends in
        /// an error alert.
        /// </summary>
        private async Task SaveAsNewDesign(KlipyImage item)
        {
            try
            {
                var localPath = await _klipyService.DownloadContentAsync(item.OriginalUrl, item.ContentType);
                // An empty path means the download produced nothing to work with, so no popup is
                // shown.
                if (string.IsNullOrEmpty(localPath))
                    return;

                // The image's dominant color is the color the popup suggests first.
                var dominant = ColorUtils.ConvertToSkColor(ColorUtils.GetDominantColor(localPath));

                var colorPopup = new SaveAsNewDesignPopup(dominant, item.Title);
                await this.ShowPopupAsync(colorPopup);
                var result = colorPopup.Result;

                // A null result means the popup closed without the user confirming.
                if (result is null)
                    return;

                // Two uppercase hex digits per channel with no prefix; for example red 255, green
                // 128, blue 0 gives "FF8000".
                var ledColorHex = $"{result.Color.Red:X2}{result.Color.Green:X2}{result.Color.Blue:X2}";
                // A blank name falls back to the item's title; otherwise surrounding whitespace is
                // trimmed.
                var designName = string.IsNullOrWhiteSpace(result.Name)
                    ? item.Title
                    : result.Name.Trim();

                var formatted = await FormatImageForDevice(localPath);
                if (string.IsNullOrEmpty(formatted))
                    return;

                var formattedExtension = Path.GetExtension(formatted);
                // Splitting on invalid file name characters and joining with underscores replaces
                // each one; for example "a/b" becomes "a_b" where '/' is invalid.
                var safeName = string.Join("_", designName.Split(Path.GetInvalidFileNameChars()));
                if (safeName.Length > 20)
                    safeName = safeName.Substring(0, 20);
                // The first eight characters of a random file name keep two designs with the same
                // name from overwriting each other's files.
                var randomSuffix = Path.GetRandomFileName().Substring(0, 8);
                // Example: a 20-character name, "_", an 8-character suffix and ".png" give 33
                // characters, so the next branch cuts the name to 30 characters and adds the
                // extension again.
                var designFileName = safeName + "_" + randomSuffix + formattedExtension;
                if (designFileName.Length > 30)
                    designFileName = designFileName.Substring(0, 30) + formattedExtension;
                var designFilePath = Path.Combine(CustomAppInfoService.CustomAppDataDirectory(), designFileName);

                // Overwrite is allowed, so an existing file with the same name is replaced.
                File.Copy(formatted, designFilePath, true);

                var design = new ObnoZaImageModel(designName, designFilePath, ledColorHex, 127, false);
                design.TextImageParameters.ImageSource = designFilePath;
                design.TextImageParameters.ImageScaleMode = ImageScaleMode.Fill;

                // The design is added in memory first, then the whole list is saved.
                UserSettings.Instance.DesignsImageList.Add(design);
                UserSettings.Instance.SaveDesignsImageList();

                // The confirmation popup is shown through the main thread.
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    var infoPopup = new InfoPopup(string.Format(AppResources.Gallery_DesignSaved, designName));
                    this.ShowPopup(infoPopup);
                });
            }
            catch (Exception ex)
            {
                // Any failure in the steps above ends here and shows the exception message.
                await MainThread.InvokeOnMainThreadAsync(() => DisplayAlertAsync(AppResources.Common_Error, ex.Message, AppResources.Button_OK));
            }
        }

        // ── IG category loading ─────────────────────────────────────────────────

        private async void LoadIgCategories()
        {
            // Cancelling the old source makes earlier runs of this method, of search and of
            // pagination stop at their next token check; the new token marks this run.
            _igCts?.Cancel();
            _igCts = new CancellationTokenSource();
            var ct = _igCts.Token;

            // Resets to the category view and clears the section map and index, so rendering
            // starts again from the first category.
            _igInSearchMode = false;
            IgSearchSection.IsVisible = false;
            IgCategoriesContainer.IsVisible = true;
            IgEmptyLabel.IsVisible = false;
            IgCategoriesContainer.Children.Clear();
            _categorySectionItems.Clear();
            _nextCategoryIndex = 0;
            _loadingNextCategory = false;

            // Step 1: Show cached categories immediately if available
            var cached = await _igService.GetCachedCategoriesAsync();
            var renderedFromCache = false;
            // A non-empty cache is shown at once without the spinner; only one section is added
            // here, and later sections come from the scroll and size-change handlers.
            if (cached is { Count: > 0 } && !ct.IsCancellationRequested)
            {
                IgLoading.IsVisible = false;
                _categories = cached;
                _categoriesLoaded = true;
                _igLoadFailed = false;
                renderedFromCache = true;

                // A newer call cancels the rate-limit pause in LoadNextCategoryAsync; the check
                // below then ends this run.
                try
                {
                    await LoadNextCategoryAsync();
                }
                catch (OperationCanceledException)
                {
                }
            }
            else
            {
                IgLoading.IsVisible = true;
            }
            // If cancelled, a newer run owns the UI and this one must not touch it.
            if (ct.IsCancellationRequested)
                return;

            // Step 2: Revalidate the manifest in the background
            try
            {
                var fresh = await _igService.GetCategoriesAsync(ct);
                if (ct.IsCancellationRequested)
                    return;

                IgLoading.IsVisible = false;

                // Without a cache, the fresh list is the first one rendered, and an empty list
                // shows the empty label.
                if (!renderedFromCache)
                {
                    _igLoadFailed = false;
                    _categories = fresh;
                    _categoriesLoaded = true;

                    if (fresh.Count == 0)
                    {
                        IgEmptyLabel.IsVisible = true;
                        return;
                    }
                    await PrimeFirstCategoriesAsync();
                }
                else
                {
                    // Cached categories are already shown, just update the list
                    if (fresh.Count == 0)
                        return;

                    _igLoadFailed = false;
                    // While a pagination load is running it is using the current list and index,
                    // so the fresh list is not swapped in.
                    if (_loadingNextCategory)
                        return;

                    // Finds the last position in the fresh list of a category already rendered, so
                    // pagination continues after it. Example: sections exist for the categories at
                    // fresh positions 0 and 2, and _nextCategoryIndex is 2, so the index becomes
                    // max(2, 3) = 3.
                    var lastRenderedCategoryIndex = -1;
                    for (var i = 0; i < fresh.Count; i++)
                    {
                        if (_categorySectionItems.ContainsKey(fresh[i].Id))
                            lastRenderedCategoryIndex = i;
                    }

                    _categories = fresh;
                    _nextCategoryIndex = Math.Max(_nextCategoryIndex, lastRenderedCategoryIndex + 1);

                    if (ShouldLoadMoreImmediately())
                        await LoadNextCategoryAsync();
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // When cached content is already visible, a failed refresh stays silent; otherwise
                // the failure flag lets a regained connection retry, and a warning is shown.
                IgLoading.IsVisible = false;
                if (renderedFromCache)
                    return;

                _igLoadFailed = true;
                _categoriesLoaded = false;
                ProgressStatus.SetWarningMessage(AppResources.Progress_FailedToLoadContent, true, IsDesktop);
            }
        }

        /// <summary>
        /// Fetches up to InitialParallelBatch categories at once, starting at _nextCategoryIndex,
        /// then adds one section through LoadNextCategoryAsync. Example: with 3 categories left and
        /// a batch of 4, count is 3. The index itself is not advanced here.
        /// </summary>
        private async Task PrimeFirstCategoriesAsync()
        {
            if (!_categoriesLoaded || _igInSearchMode)
                return;
            if (_nextCategoryIndex >= _categories.Count)
                return;

            var ct = _igCts?.Token ?? CancellationToken.None;
            var firstIndex = _nextCategoryIndex;
            var count = Math.Min(InitialParallelBatch, _categories.Count - firstIndex);

            IgLoadMoreIndicator.IsVisible = true;

            try
            {
                var firstCategories = new List<IgCategory>(count);
                for (var i = 0; i < count; i++)
                    firstCategories.Add(_categories[firstIndex + i]);

                await Task.WhenAll(firstCategories.Select(c => FetchCategoryImagesSafe(c, ct)));
            }
            finally
            {
                // The indicator is hidden in finally, so it clears even if the awaited fetches
                // throw.
                IgLoadMoreIndicator.IsVisible = false;
            }

            if (ct.IsCancellationRequested)
                return;

            await LoadNextCategoryAsync();
        }

        /// <summary>
        /// Never throws: cancellation and HTTP errors return null images with success false, and
        /// any other exception returns an empty list with success true, so Task.WhenAll in
        /// PrimeFirstCategoriesAsync does not fault.
        /// </summary>
        private async Task<(IgCategory category, List<IgImage> images, bool success)> FetchCategoryImagesSafe(
            IgCategory category, CancellationToken ct)
        {
            try
            {
                var images = await _igService.ListByCategoryAsync(category.Id, IgCategoryPerPage, ct);
                return (category, images, true);
            }
            catch (OperationCanceledException)
            {
                return (category, null, false);
            }
            catch (HttpRequestException ex)
            {
                return (category, null, false);
            }
            catch (Exception ex)
            {
                return (category, new List<IgImage>(), true);
            }
        }

        private async Task LoadNextCategoryAsync()
        {
            // Adds at most one section per call, walking forward past categories that are empty or
            // fail until one section is added or the list ends.
            if (_loadingNextCategory)
                return;
            if (!_categoriesLoaded || _igInSearchMode)
                return;
            if (_nextCategoryIndex >= _categories.Count)
                return;

            // The flag is set before the first await, so scroll, size-change and revalidation
            // triggers return early until this call finishes.
            _loadingNextCategory = true;
            IgLoadMoreIndicator.IsVisible = true;
            var ct = _igCts?.Token ?? CancellationToken.None;

            try
            {
                while (_nextCategoryIndex < _categories.Count && !ct.IsCancellationRequested)
                {
                    var category = _categories[_nextCategoryIndex];
                    // The index moves forward before the fetch, so a category that is skipped
                    // stays consumed after this call returns.
                    _nextCategoryIndex++;

                    var cachedImages = await _igService.GetCachedCategoryImagesAsync(category.Id);
                    // A non-null cache result is shown at once, while an empty cached list skips
                    // the category and the loop goes on to the next one.
                    if (cachedImages != null)
                    {
                        if (ct.IsCancellationRequested)
                            return;

                        if (cachedImages.Count == 0)
                            continue;

                        var section = CreateCategorySection(category, cachedImages);
                        IgCategoriesContainer.Children.Add(section);

                        // Re-validate cached data in the background
                        _ = RevalidateCategoryImagesAsync(category.Id);

                        // Returning after one section lets the scroll and size-change handlers
                        // decide whether another is needed.
                        return;
                    }

                    List<IgImage> images;
                    try
                    {
                        images = await _igService.ListByCategoryAsync(category.Id, IgCategoryPerPage, ct);
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }
                    catch (HttpRequestException ex)
                    {
                        // On 429 the method waits 500 ms before giving up; that delay can throw
                        // OperationCanceledException to the caller. Stepping the index back makes
                        // the next trigger retry the same category.
                        if (ex.StatusCode == HttpStatusCode.TooManyRequests)
                            await Task.Delay(500, ct);

                        _nextCategoryIndex--;
                        return;
                    }
                    catch
                    {
                        // Any other error skips this category and the loop tries the next one.
                        continue;
                    }

                    if (ct.IsCancellationRequested)
                        return;

                    if (images.Count == 0)
                        continue;

                    var newSection = CreateCategorySection(category, images);
                    IgCategoriesContainer.Children.Add(newSection);
                    return;
                }
            }
            finally
            {
                // Runs on every exit, including early returns and exceptions, so the guard flag
                // never stays set.
                _loadingNextCategory = false;
                IgLoadMoreIndicator.IsVisible = false;
            }
        }

        /// <summary>
        /// Loads another section when the content has changed size but is still too short to fill
        /// the viewport. The call is not awaited.
        /// </summary>
        private void OnCategoriesContainerSizeChanged(object sender, EventArgs e)
        {
            if (_igInSearchMode)
                return;
            if (_loadingNextCategory)
                return;
            if (_nextCategoryIndex >= _categories.Count)
                return;

            if (ShouldLoadMoreImmediately())
                LoadNextCategoryAsync();
        }

        /// <summary>
        /// True when the bottom of the content is less than 100 units below the visible bottom.
        /// Example: content height 900, ScrollY 0 and viewport 850 give 900 &lt; 950, so true. Zero
        /// sizes mean layout has not been measured yet, so it returns false.
        /// </summary>
        private bool ShouldLoadMoreImmediately()
        {
            var content = GalleryScrollView.Content;
            if (content is null)
                return false;
            if (GalleryScrollView.Height <= 0)
                return false;
            if (content.Height <= 0)
                return false;

            return content.Height < GalleryScrollView.ScrollY + GalleryScrollView.Height + 100;
        }

        /// <summary>
        /// Builds a title and a wrapping FlexLayout bound to a new collection, and registers that
        /// collection under the category id, replacing any earlier one. Revalidation and the
        /// cache-refresh step in LoadIgCategories look sections up by this id.
        /// </summary>
        private VerticalStackLayout CreateCategorySection(IgCategory category, List<IgImage> images)
        {
            var titleLabel = new Label
            {
                Text = category.Name,
                FontAttributes = FontAttributes.Bold,
                FontSize = 16,
                Padding = new Thickness(0, 4, 0, 4)
            };
            // Theme colors come from application resources; the cast assumes both keys exist.
            titleLabel.SetAppThemeColor(Label.TextColorProperty,
                (Color)Application.Current.Resources["Gray900"],
                (Color)Application.Current.Resources["White"]);

            var section = new ObservableCollection<IgImage>(images);
            _categorySectionItems[category.Id] = section;

            var resultsContainer = new FlexLayout
            {
                Direction = FlexDirection.Row,
                Wrap = FlexWrap.Wrap,
                JustifyContent = FlexJustify.Start,
                AlignItems = FlexAlignItems.Start,
            };
            resultsContainer.SizeChanged += OnResultsContainerSizeChanged;

            // Cards use the page's IgCardTemplate resource, and the layout follows changes to the
            // bound collection.
            BindableLayout.SetItemTemplate(resultsContainer, (DataTemplate)Resources["IgCardTemplate"]);
            BindableLayout.SetItemsSource(resultsContainer, section);

            var sectionLayout = new VerticalStackLayout { Spacing = 4 };
            sectionLayout.Add(titleLabel);
            sectionLayout.Add(resultsContainer);

            return sectionLayout;
        }

        /// <summary>
        /// Re-fetches a category's image list and updates the collection if the data has changed.
        /// Called in the background when cached data is served.
        /// </summary>
        private async Task RevalidateCategoryImagesAsync(int categoryId)
        {
            // The token of whichever source is current at the start is captured, so cancelling
            // that source stops this run.
            var ct = _igCts?.Token ?? CancellationToken.None;
            try
            {
                var fresh = await _igService.ListByCategoryAsync(categoryId, IgCategoryPerPage, ct);
                if (ct.IsCancellationRequested)
                    return;

                // The section is updated only if it is still registered; after LoadIgCategories
                // clears the map, the fresh data is dropped.
                if (_categorySectionItems.TryGetValue(categoryId, out var section))
                {
                    // The collection is bound to the UI, so it is changed on the main thread.
                    await MainThread.InvokeOnMainThreadAsync(() =>
                    {
                        UpdateCollectionIfChanged(section, fresh);
                    });
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Revalidation failure is non-critical — keep cached data
            }
        }

        /// <summary>
        /// Replaces collection items only if the new data differs from what is currently displayed.
        /// Compares by Url to avoid unnecessary re-renders.
        /// </summary>
        private static void UpdateCollectionIfChanged(ObservableCollection<IgImage> target, List<IgImage> fresh)
        {
            // Compares the two lists in order by Url, ordinal, so the same images in a different
            // order count as a change.
            var isSame = target.Count == fresh.Count;
            if (isSame)
            {
                for (var i = 0; i < fresh.Count; i++)
                {
                    if (!string.Equals(target[i].Url, fresh[i].Url, StringComparison.Ordinal))
                    {
                        isSame = false;
                        break;
                    }
                }
            }

            if (isSame)
                return;

            // A change replaces the whole collection: it is cleared, then each fresh item is
            // added.
            target.Clear();
            foreach (var item in fresh)
                target.Add(item);
        }
        /// <summary>
        /// Loads another section when the user scrolls close to the bottom and no load is already
        /// running.
        /// </summary>
        private void OnGalleryScrolled(object sender, ScrolledEventArgs e)
        {
            if (_igInSearchMode)
                return;
            if (_loadingNextCategory)
                return;
            if (_nextCategoryIndex >= _categories.Count)
                return;

            if (sender is not ScrollView scrollView || scrollView.Content is not View contentView)
                return;

            // Example: content 2000 high, ScrollY 1200 and viewport 700 leave 100 to scroll; a
            // trigger above 100 loads more.
            var remainingScrollable = contentView.Height - (e.ScrollY + scrollView.Height);

            if (remainingScrollable < IgInfiniteScrollTrigger)
                LoadNextCategoryAsync();
        }

        // ── IG Search ──────────────────────────────────────────────────────────

        private async void SearchIgGallery(string query)
        {
            // A blank query returns to the category view instead of searching.
            if (string.IsNullOrWhiteSpace(query))
            {
                ExitIgSearchMode();
                return;
            }

            // Cancels category pagination and any earlier search, so stale results cannot fill the
            // list.
            _igCts?.Cancel();
            _igCts = new CancellationTokenSource();
            var ct = _igCts.Token;

            // Switch UI: hide categories, show search results
            _igInSearchMode = true;
            IgCategoriesContainer.IsVisible = false;
            IgSearchSection.IsVisible = true;
            IgLoading.IsVisible = true;
            IgEmptyLabel.IsVisible = false;
            _igSearchItems.Clear();

            try
            {
                var results = await _igService.SearchAsync(query, ct);

                if (ct.IsCancellationRequested)
                    return;

                IgLoading.IsVisible = false;
                _igLoadFailed = false;
                // An empty result shows the empty label and leaves the result list cleared.
                if (results.Count == 0)
                {
                    IgEmptyLabel.IsVisible = true;
                    return;
                }

                foreach (var image in results)
                    _igSearchItems.Add(image);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // The failure flag lets a regained connection rerun the load through
                // ReloadGallery.
                IgLoading.IsVisible = false;
                _igLoadFailed = true;
            }
        }

        /// <summary>
        /// Replaces the cancelled source so that later pagination calls see a live token. If
        /// nothing is shown yet, it reloads everything; otherwise it resumes paging when the
        /// viewport needs more content.
        /// </summary>
        private void ExitIgSearchMode()
        {
            _igCts?.Cancel();
            _igCts = new CancellationTokenSource();
            _igSearchItems.Clear();
            _igInSearchMode = false;
            IgSearchSection.IsVisible = false;
            IgEmptyLabel.IsVisible = false;
            IgCategoriesContainer.IsVisible = true;

            if (!_categoriesLoaded || IgCategoriesContainer.Children.Count == 0)
            {
                LoadIgCategories();
                return;
            }

            if (ShouldLoadMoreImmediately())
                LoadNextCategoryAsync();
        }

        private void OnIgCardTapped(object sender, TappedEventArgs e)
        {
            if (ConsumeLongPress()) return;
            if (sender is View view)
            {
                // _operationInProgress blocks another upload from starting; recording the download
                // runs without being awaited.
                if (view.BindingContext is IgImage item && !_operationInProgress)
                {
                    _ = _igService.RecordDownloadAsync(item.Id);
                    UploadAndDisplayImageFromUrlAsync(item.DownloadUrl);
                }
            }
        }

        private void OnIgCardPointerEntered(object sender, PointerEventArgs e)
        {
            // Hover highlight: the stroke color changes only if the resource is found, while the
            // thickness resource is always read and cast.
            if (sender is Border border && TryGetResourceColor("PrimaryPurple500", out var color))
            {
                border.Stroke = color;
                border.StrokeThickness = (double)Application.Current.Resources["CardBorderHoverStrokeThickness"];
            }
        }

        private void OnIgCardPointerExited(object sender, PointerEventArgs e)
        {
            if (sender is Border border)
            {
                // Restores the theme-dependent default stroke color and thickness.
                var isLightTheme = Application.Current?.RequestedTheme == AppTheme.Light;
                var resourceKey = isLightTheme ? "Gray600" : "Gray200";
                if (TryGetResourceColor(resourceKey, out var color))
                    border.Stroke = color;
                border.StrokeThickness = (double)Application.Current.Resources["CardBorderDefaultStrokeThickness"];
            }
        }

        private void OnIgPlayMenuClicked(object sender, EventArgs e)
        {
            if (sender is MenuFlyoutItem menuItem &&
                menuItem.BindingContext is IgImage item &&
                !_operationInProgress)
            {
                _ = _igService.RecordDownloadAsync(item.Id);
                UploadAndDisplayImageFromUrlAsync(item.DownloadUrl);
            }
        }

        /// <summary>
        /// Unlike playing, downloading to a file does not check _operationInProgress.
        /// </summary>
        private async void OnIgDownloadMenuClicked(object sender, EventArgs e)
        {
            if (sender is MenuFlyoutItem menuItem &&
                menuItem.BindingContext is IgImage item)
            {
                _ = _igService.RecordDownloadAsync(item.Id);
                await DownloadImageToFileAsync(item.Url, item.Filename);
            }
        }

        private async void OnIgSaveAsDesignMenuClicked(object sender, EventArgs e)
        {
            if (sender is MenuFlyoutItem menuItem &&
                menuItem.BindingContext is IgImage item)
            {
                _ = _igService.RecordDownloadAsync(item.Id);
                await SaveAsNewDesignAsync(item);
            }
        }

        // ── Lifecycle ──────────────────────────────────────────────────────────

        protected override void OnAppearing()
        {
            // Each subscription here is removed in OnDisappearing, so repeated appearances do not
            // stack handlers.
            base.OnAppearing();
            DeviceStatusService.Instance.DeviceDownloadStateChanged += OnDeviceDownloadStateChanged;
            DeviceStatusService.Instance.DevicePictureShown += OnDevicePictureShown;
            Connectivity.Current.ConnectivityChanged += OnConnectivityChanged;
            ProgressStatus.RetryButtonPressed += OnProgressRetry;

            if (_port is not null)
            {
                _deviceModel = UserSettings.Instance.GetDeviceModel(_port);
                if (_deviceModel is not null)
                    InitDeviceModel(_deviceModel);
            }

            // Re-load if this is the first time (no categories loaded yet)
            if (!_igInSearchMode && (!_categoriesLoaded || IgCategoriesContainer.Children.Count == 0))
            {
                LoadIgCategories();
            }
            else
            {
                // Refresh CTS so pagination works again after returning
                _igCts?.Cancel();
                // OnDisappearing cancelled the old source; without a fresh one,
                // LoadNextCategoryAsync would stop at once.
                _igCts = new CancellationTokenSource();

                if (!_igInSearchMode && ShouldLoadMoreImmediately())
                    LoadNextCategoryAsync();
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            DeviceStatusService.Instance.DeviceDownloadStateChanged -= OnDeviceDownloadStateChanged;
            DeviceStatusService.Instance.DevicePictureShown -= OnDevicePictureShown;
            Connectivity.Current.ConnectivityChanged -= OnConnectivityChanged;
            ProgressStatus.RetryButtonPressed -= OnProgressRetry;

            if (_port is not null)
            {
                _deviceModel = UserSettings.Instance.GetDeviceModel(_port);
                if (_deviceModel is not null)
                    DeInitDeviceModel(_deviceModel);
            }
            ProgressStatus.SetProgressVisibility(false);
            _externalSearchCts?.Cancel();
            // Cancels search, category loading and any running device operation when the page
            // leaves.
            _igCts?.Cancel();
            _operationCts?.Cancel();
            StopLockReleaseTimer();
            StopSwitchImageTimer();
        }

        private void OnProgressRetry(object sender, EventArgs e)
        {
            ReloadGallery();
        }

        private void OnReloadGalleryClicked(object sender, EventArgs e)
        {
            ReloadGallery();
        }

        private void OnConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            // Reloads only after a recorded load failure, once internet access returns.
            if (_igLoadFailed && e.NetworkAccess == NetworkAccess.Internet)
                ReloadGallery();
        }

        private async void OnGalleryRefreshing(object sender, EventArgs e)
        {
            ReloadGallery();
            // The reload is not awaited, so the refresh spinner is stopped after a short fixed
            // delay.
            await Task.Delay(300);
            GalleryRefresh.IsRefreshing = false;
        }

        private void ReloadGallery()
        {
            ProgressStatus.SetProgressVisibility(false);
            // Repeats the last search if search mode has a stored query; otherwise reloads the
            // categories.
            if (_igInSearchMode && !string.IsNullOrWhiteSpace(_currentSearchQuery))
                SearchIgGallery(_currentSearchQuery);
            else
                LoadIgCategories();
        }
    }
}
