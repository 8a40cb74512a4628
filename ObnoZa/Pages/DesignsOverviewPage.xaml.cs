/*
 * Shows the user's saved designs in a gallery whose first tile starts a new design, and sends each
 * design's actions (play on a device, edit, download, share, delete) and the bulk import and
 * export to services and popups. The shared settings list of designs is the single source: every
 * change to it rebuilds two fresh bound collections, one with a synthetic create-new item in front
 * and one without. A device is chosen from the "port" query parameter when given, otherwise from
 * the first device that is not a cloud connection. OnAppearing subscribes to device status events
 * and OnDisappearing removes them, hides upload status and stops both timers, so the two must stay
 * paired. While OperationInProgress is set, play requests are ignored and DesignsEnabled turns
 * false for the bound views.
 */
using ObnoZa.Model.DataModel;
using ObnoZa.Resources.Strings;
using ObnoZa.Services;
using ObnoZa.Utils;
using ObnoZa.Utils.Analytics;
using CommunityToolkit.Maui.Extensions;
using CommunityToolkit.Maui.Layouts;
using CommunityToolkit.Maui.Storage;
using Microsoft.Maui.Dispatching;
using System.Collections.ObjectModel;

namespace ObnoZa.Pages;

[QueryProperty(nameof(Port), "port")]
public partial class DesignsOverviewPage : ContentPage
{
        /// <summary>
        /// Bindings declared in the XAML resolve against this page's own properties, because the
        /// page is its own binding context.
        /// </summary>
        public DesignsOverviewPage()
        {
                BindingContext = this;

                InitializeComponent();

                // The gallery's first tile creates a new design; the others are the designs.
                BindableLayout.SetItemTemplateSelector(DesignsGallery, DeviceInfo.Idiom == DeviceIdiom.Phone
                        ? new GalleryItemTemplateSelector { CreateNewTemplate = new DataTemplate(LoadDataTemplate), DesignItemTemplate = CreateMobileDesignItemTemplate() }
                        : new GalleryItemTemplateSelector { CreateNewTemplate = (DataTemplate)Resources["CreateNewTileTemplate"], DesignItemTemplate = CreateGalleryItemTemplate() });

                // The handler is attached once here rather than in OnAppearing, so any add, remove
                // or reset on the shared design list rebuilds both displayed collections, even
                // while the page is off screen.
                UserSettings.Instance.DesignsImageList.CollectionChanged += (_, _) =>
                {
                        UpdateDesignsWithCreateNewButton();
                };
        }

        private string? _port = null;

        /// <summary>
        /// Set from the "port" query parameter during navigation. A non-null value immediately
        /// resolves and initialises the matching device, and OnAppearing resolves it again, so
        /// InitDeviceModel can run twice for one visit.
        /// </summary>
        public string? Port
        {
                get => _port;
                set
                {
                        _port = value;
                        OnPropertyChanged();

                        // Clearing the port keeps whatever device model was resolved before.
                        if (_port == null) return;

                        _deviceModel = UserSettings.Instance.GetDeviceModel(_port);

                        // A port with no matching device leaves _deviceModel null, and no
                        // initialisation happens.
                        if (_deviceModel == null) return;
                        InitDeviceModel(_deviceModel);
                }
        }

        /// <summary>
        /// Starts true, but the first OnAppearing sets it false until the delayed load decides
        /// between the intro text and the gallery.
        /// </summary>
        private bool _isVisibleIntroText = true;
        public bool IsVisibleIntroText
        {
                get { return _isVisibleIntroText; }
                set
                {
                        _isVisibleIntroText = value;
                        OnPropertyChanged(nameof(IsVisibleIntroText));
                }
        }

        private bool _isVisibleGalleryView = false;
        public bool IsVisibleGalleryView
        {
                get { return _isVisibleGalleryView; }
                set
                {
                        _isVisibleGalleryView = value;
                        OnPropertyChanged(nameof(IsVisibleGalleryView));
                }
        }

        /// <summary>
        /// Bound to the gallery; index 0 is always the synthetic create-new item. The collection is
        /// replaced as a whole by UpdateDesignsWithCreateNewButton, so the setter's change
        /// notification is what rebinds the view.
        /// </summary>
        private ObservableCollection<ObnoZaImageModel> _designsWithCreateNew = new();
        public ObservableCollection<ObnoZaImageModel> DesignsWithCreateNew
        {
                get => _designsWithCreateNew;
                set
                {
                        _designsWithCreateNew = value;
                        OnPropertyChanged();
                }
        }

        /// <summary>
        /// Holds the same design instances as DesignsWithCreateNew, without the create-new item in
        /// front.
        /// </summary>
        private ObservableCollection<ObnoZaImageModel> _designsOnly = new();
        public ObservableCollection<ObnoZaImageModel> DesignsOnly
        {
                get => _designsOnly;
                set
                {
                        _designsOnly = value;
                        OnPropertyChanged();
                }
        }

        private string _playFileName = string.Empty;
        private string? _pendingStorageWriteFileName = null;

        private bool _cancelButtonPressed = false;
        private DeviceModel? _deviceModel = null;

        /// <summary>
        /// _designsLoaded becomes true only after the delayed first population has run; from then
        /// on OnAppearing refreshes at once without the loading indicator.
        /// </summary>
        private bool _isLoadingDesigns = false;
        private bool _designsLoaded = false;

        /// <summary>
        /// Raises two notifications because DesignsEnabled has no backing field and is computed
        /// from this value.
        /// </summary>
        private bool _operationInProgress = false;
        public bool OperationInProgress
        {
                get => _operationInProgress;
                set
                {
                        _operationInProgress = value;
                        OnPropertyChanged();
                        OnPropertyChanged(nameof(DesignsEnabled));
                }
        }

        public bool DesignsEnabled => !OperationInProgress;

        public bool IsLoadingDesigns
        {
                get => _isLoadingDesigns;
                set
                {
                        _isLoadingDesigns = value;
                        OnPropertyChanged();
                }
        }

        /// <summary>
        /// Both timers are stopped in OnDisappearing through StopLockReleaseTimer and
        /// StopSwitchImageTimer.
        /// </summary>
        private IDispatcherTimer? _lockReleaseTimer;
        private const int LockReleaseTimeoutSeconds = 10;

        private IDispatcherTimer? _switchImageTimeoutTimer;
        private const int ImageSwitchTimeoutSeconds = 8;
        private string? _pendingShowFileName = null;

        private string _searchText = string.Empty;
        /// <summary>
        /// The equality check skips re-filtering when a binding writes back the same text; any real
        /// change re-runs FilterDesigns.
        /// </summary>
        public string SearchText
        {
                get => _searchText;
                set
                {
                        if (_searchText == value) return;
                        _searchText = value;
                        OnPropertyChanged();
                        FilterDesigns();
                }
        }

        /// <summary>
        /// Event subscriptions are added on each appearance and removed in OnDisappearing, which
        /// keeps handlers from stacking up across visits.
        /// </summary>
        protected override void OnAppearing()
        {
                base.OnAppearing();

                DeviceStatusService.Instance.DeviceDownloadStateChanged += OnDeviceDownloadStateChanged;
                // With a port, only that device is used. Without one, the first non-cloud device
                // in the settings list is used instead.
                DeviceStatusService.Instance.DevicePictureShown += OnDevicePictureShown; if (_port != null)
                {

                        _deviceModel = UserSettings.Instance.GetDeviceModel(_port);
                        if (_deviceModel != null)
                        {
                                InitDeviceModel(_deviceModel);
                        }
                }
                else
                {
                        // Example: a device list of [Cloud A, USB B] picks B. If the list is empty
                        // or every device is cloud-connected, _deviceModel keeps its earlier value
                        // and nothing is initialised.
                        var firstDevice = UserSettings.Instance.DeviceList.FirstOrDefault(d => d.ConnectionType != Model.Enum.ConnectionTypeEnum.Cloud);
                        if (firstDevice != null)
                        {
                                _deviceModel = firstDevice;
                                InitDeviceModel(_deviceModel);
                        }
                }

                if (_designsLoaded)
                {
                        // Already loaded - just refresh the button
                        bool hasItems = UserSettings.Instance.DesignsImageList.Count > 0;
                        // hasItems decides the view: 0 designs shows the intro text and hides the
                        // gallery, and 1 or more does the reverse.
                        UpdateDesignsWithCreateNewButton();
                        IsLoadingDesigns = false;
                        IsVisibleIntroText = !hasItems;
                        IsVisibleGalleryView = hasItems;
                }
                else
                {
                        // First load - show loading indicator and load data
                        IsLoadingDesigns = true;
                        // Both views are hidden so that only the loading indicator shows during
                        // the first load.
                        IsVisibleIntroText = false;
                        IsVisibleGalleryView = false;

                        // Delay to allow the UI to render with loading indicator before populating collections
                        Task.Run(async () =>
                        {
                                // The 500 ms wait runs off the UI thread. The bound properties are
                                // then set on the main thread, because they drive visible
                                // controls.
                                await Task.Delay(500);
                                MainThread.BeginInvokeOnMainThread(() =>
                                {
                                        // Same visibility rule as the already-loaded branch.
                                        // _designsLoaded is set last, so a reappearance within the
                                        // delay schedules another load.
                                        bool hasItems = UserSettings.Instance.DesignsImageList.Count > 0;
                                        UpdateDesignsWithCreateNewButton();
                                        IsLoadingDesigns = false;
                                        IsVisibleIntroText = !hasItems;
                                        IsVisibleGalleryView = hasItems;
                                        _designsLoaded = true;
                                });
                        });
                }
        }

        /// <summary>
        /// Unsubscribes the same two handlers that OnAppearing added.
        /// </summary>
        protected override void OnDisappearing()
        {
                base.OnDisappearing();

                DeviceStatusService.Instance.DeviceDownloadStateChanged -= OnDeviceDownloadStateChanged;
                DeviceStatusService.Instance.DevicePictureShown -= OnDevicePictureShown;

                // The device to de-initialise is looked up again by port rather than taken from
                // _deviceModel.
                if (_port != null)
                {
                        var deviceModel = UserSettings.Instance.GetDeviceModel(_port);
                        if (deviceModel != null)
                        {
                                DeInitDeviceModel(deviceModel);
                        }
                }

                // Hides upload progress and any warning, so they are not still showing when the
                // page is next opened.
                FileUploadStatusView.SetProgressVisibility(false);
                FileUploadStatusView.SetWarningVisibility(false);
                StopLockReleaseTimer();
                StopSwitchImageTimer();
        }

        /// <summary>
        /// Being async void, it catches everything itself and reports to Sentry, since no caller
        /// can observe the task. The edit page receives no selected image plus the current port.
        /// </summary>
        private async void OnAddNewItem()
        {
                try
                {
                        ShellNavigationQueryParameters queryParams = new()
                        {
                                { "selectedImage", null },
                                { "port", _port }
                        };

                        await Shell.Current.GoToAsync("DesignsEdit", true, queryParams);

                        // Recorded only after navigation completes without throwing.
                        AnalyticsClient.Instance.FireAndForgetSendEvent("/Designs", "create-new-item-clicked");
                }
                catch (Exception ex)
                {
                        SentryHelper.CaptureManualException(ex, null, false, "continue");
                }
        }
        private void OnAddNewItemTapped(object sender, EventArgs e)
        {
                OnAddNewItem();
        }
        /// <summary>
        /// The cast to Color and double throws if either resource key is missing or holds another
        /// type.
        /// </summary>
        private void OnCreateNewPointerEntered(object sender, PointerEventArgs e)
        {
                if (sender is not Border border) return;

                border.Stroke = new SolidColorBrush((Color)Application.Current!.Resources["PrimaryPurple700"]);
                border.StrokeThickness = (double)Application.Current.Resources["CardBorderHoverStrokeThickness"];
        }

        /// <summary>
        /// Restores the transparent stroke and the default thickness from application resources.
        /// </summary>
        private void OnCreateNewPointerExited(object sender, PointerEventArgs e)
        {
                if (sender is Border border)
                {
                        border.Stroke = new SolidColorBrush(Colors.Transparent);
                        border.StrokeThickness = (double)Application.Current!.Resources["CardBorderDefaultStrokeThickness"];
                }
        }

        /// <summary>
        /// Nothing is deleted until the confirmation popup reports true.
        /// </summary>
        private void OnCustomImageListItemDeleteClicked(object sender, ObnoZaImageModel? e)
        {
                var popup = new Popups.CustomAlertPopup(AppResources.Confirm_DeleteTitle, AppResources.Confirm_DeleteImage);
                popup.DeleteEvent += (_, arg) =>
                {
                        if (!arg) return;

                        // The file name alone, not the full path, is the key for the share record.
                        var designFileName = Path.GetFileName(e!.ImagePath!);
                        var record = UserSettings.Instance.GetDesignShareRecord(designFileName);
                        if (record is not null)
                        {
                                // The link is revoked and its record removed only when the active
                                // transport is ObnoZaShareClient; with any other transport the
                                // record stays. The revoke call is not awaited.
                                if (DesignShareTransport.Current is ObnoZaShareClient client)
                                {
                                        // The revoke request is discarded, so removing the record
                                        // and the later steps do not wait for the server.
                                        _ = client.RevokeAsync(record.Token, record.RevokeToken);
                                        UserSettings.Instance.RemoveDesignShareRecord(designFileName);
                                }
                        }

                        // Removing from the shared list fires the constructor's CollectionChanged
                        // handler, which rebuilds the gallery; the explicit rebuild below runs
                        // again after saving.
                        UserSettings.Instance.DesignsImageList.Remove(e);
                        // File.Delete does not throw when the file is already gone.
                        File.Delete(e.ImagePath!);
                        // Removing the image from the device runs without being awaited, in
                        // parallel with the remaining steps.
                        _ = RemoveImageFromObnoZa(e.ImagePath!);

                        // The intro text reappears once the last design is deleted.
                        IsVisibleIntroText = UserSettings.Instance.DesignsImageList.Count <= 0;
                        UserSettings.Instance.SaveDesignsImageList();
                        UpdateDesignsWithCreateNewButton();
                };
                this.ShowPopup(popup);

                // Recorded when the dialog opens, whether or not the user confirms.
                AnalyticsClient.Instance.FireAndForgetSendEvent("/Designs", "delete-image-list-item-clicked");
        }

        /// <summary>
        /// Same navigation as creating a new design, except the chosen design is passed as
        /// selectedImage.
        /// </summary>
        private async void OnCustomImageListItemEditClicked(object sender, ObnoZaImageModel? model)
        {
                try
                {
                        ShellNavigationQueryParameters queryParams = new()
                        {
                                { "selectedImage", model },
                                { "port", _port }
                        };

                        await Shell.Current.GoToAsync("DesignsEdit", true, queryParams);

                        AnalyticsClient.Instance.FireAndForgetSendEvent("/Designs", "edit-image-list-item-clicked");
                }
                catch (Exception ex)
                {
                        SentryHelper.CaptureManualException(ex, null, false, "continue");
                }
        }
        private async void OnCustomImageListItemDownloadClicked(object sender, ObnoZaImageModel? model)
        {
                try
                {
                        // A design without a path, or whose file has vanished, is silently
                        // ignored.
                        if (string.IsNullOrEmpty(model!.ImagePath) || !File.Exists(model.ImagePath))
                                return;

                        var fileName = Path.GetFileName(model.ImagePath);
                        // await using keeps the file stream open until the save dialog has
                        // finished reading it.
                        await using var stream = File.OpenRead(model.ImagePath);
                        await FileSaver.Default.SaveAsync(fileName, stream);

                        AnalyticsClient.Instance.FireAndForgetSendEvent("/Designs", "download-image-list-item-clicked");
                }
                catch (Exception ex)
                {
                        SentryHelper.CaptureManualException(ex, null, false, "continue");
                }
        }
        /// <summary>
        /// RequestReopen builds a fresh popup for whichever design it reports, so the popup can
        /// replace itself with another.
        /// </summary>
        private void ShowShareDesignPopup(ObnoZaImageModel model)
        {
                var popup = new Popups.ShareDesignPopup(model);
                popup.RequestReopen += (_, design) =>
                {
                        // Dispatched so the popup finishes dismissing before a new one is shown.
                        Dispatcher.Dispatch(() => ShowShareDesignPopup(design));
                };
                this.ShowPopup(popup);
        }

        /// <summary>
        /// The chosen option is matched by comparing localized strings, so the action sheet labels
        /// and these comparisons must use the same resources.
        /// </summary>
        private async void OnCustomImageListItemShareClicked(object sender, ObnoZaImageModel? model)
        {
                try
                {
                        if (string.IsNullOrEmpty(model!.ImagePath) || !File.Exists(model.ImagePath))
                                return;

                        var action = await DisplayActionSheetAsync(
                                AppResources.Designs_ShareTitle,
                                AppResources.Button_Cancel,
                                null,
                                AppResources.Designs_Share_AsImage,
                                AppResources.Designs_Share_AsBundle,
                                AppResources.Designs_Share_AsLink);

                        // Dismissing the sheet without a choice yields null or empty, which is
                        // handled like Cancel.
                        if (string.IsNullOrEmpty(action) || action == AppResources.Button_Cancel)
                                return;

                        if (action == AppResources.Designs_Share_AsImage)
                        {
                                // Share the image file alone via the native share sheet
                                await Share.Default.RequestAsync(new ShareFileRequest
                                {
                                        Title = AppResources.Designs_ShareTitle,
                                        File = new ShareFile(model.ImagePath)
                                });

                                AnalyticsClient.Instance.FireAndForgetSendEvent("/Designs", "share-image");
                        }
                        else if (action == AppResources.Designs_Share_AsBundle)
                        {
                                // Package the design into a bundle file
                                var bundlePath = await DesignBundleService.ExportToTempFileAsync(model);

                                // The bundle uses the same custom MIME type that the Android
                                // import picker accepts, so a shared bundle can be imported again.
                                await Share.Default.RequestAsync(new ShareFileRequest
                                {
                                        Title = AppResources.Designs_ShareTitle,
                                        File = new ShareFile(bundlePath, "application/vnd.obnoza.design")
                                });

                                AnalyticsClient.Instance.FireAndForgetSendEvent("/Designs", "share-bundle");
                        }
                        else if (action == AppResources.Designs_Share_AsLink)
                        {
                                // Share via link
                                ShowShareDesignPopup(model);
                                AnalyticsClient.Instance.FireAndForgetSendEvent("/Designs", "share-link-open");
                        }
                }
                catch (Exception ex)
                {
                        SentryHelper.CaptureManualException(ex, null, false, "continue");
                }
        }
        /// <summary>
        /// Import and export tasks are discarded, which relies on each catching and reporting its
        /// own exceptions. Unlisted options fall through the switch and do nothing.
        /// </summary>
        private void OnMoreOptionsClicked(object sender, EventArgs e)
        {
                var popup = new Popups.DesignsMoreOptionsPopup(option =>
                {
                        switch (option)
                        {
                                case Popups.DesignsMoreOption.CreateNewDesign:
                                        OnAddNewItem();
                                        break;

                                case Popups.DesignsMoreOption.ImportDesign:
                                        _ = ImportDesignAsync();
                                        break;

                                case Popups.DesignsMoreOption.ImportDesignFromLink:
                                        ShowImportDesignLinkPopup();
                                        break;

                                case Popups.DesignsMoreOption.ExportAllDesigns:
                                        _ = ExportAllDesignsAsync();
                                        break;
                        }
                });

                this.ShowPopup(popup);
        }

        /// <summary>
        /// When scanning is not supported, the file picker opens directly. When it is supported and
        /// the user chooses "from file", control falls out of the if block to the file import.
        /// </summary>
        private async Task ImportDesignAsync()
        {
                try
                {
                        // On platforms where scanning works, ask how the design should be
                        // imported instead of going straight to the file picker.
                        if (QrScanner.IsSupported)
                        {
                                var source = await DisplayActionSheetAsync(
                                        AppResources.Designs_Import_Source,
                                        AppResources.Button_Cancel,
                                        null,
                                        AppResources.Designs_Import_ScanQr,
                                        AppResources.Designs_Import_FromFile);

                                if (string.IsNullOrEmpty(source) || source == AppResources.Button_Cancel)
                                        return;

                                if (source == AppResources.Designs_Import_ScanQr)
                                {
                                        await ImportDesignFromQrAsync();
                                        return;
                                }
                        }

                        await ImportDesignFromFileAsync();
                }
                catch (Exception ex)
                {
                        SentryHelper.CaptureManualException(ex, null, false, "continue");
                }
        }

        /// <summary>
        /// Each platform gets the custom design type plus a zip archive. Android also accepts a
        /// generic binary type, and WinUI filters by file extension.
        /// </summary>
        private async Task ImportDesignFromFileAsync()
        {
                var fileTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
                {
                        { DevicePlatform.iOS, new[] { "com.ralvinix.obnoza.design", "public.zip-archive" } },
                        { DevicePlatform.MacCatalyst, new[] { "com.ralvinix.obnoza.design", "public.zip-archive" } },
                        { DevicePlatform.Android, new[] { "application/vnd.obnoza.design", "application/zip", "application/octet-stream" } },
                        { DevicePlatform.WinUI, new[] { ".obnozadesign", ".zip" } }
                });

                var result = await FilePicker.Default.PickAsync(new PickOptions
                {
                        PickerTitle = AppResources.Designs_ImportPickerTitle,
                        FileTypes = fileTypes
                });

                // A cancelled picker returns null, and nothing is imported or recorded.
                if (result == null)
                        return;

                await DesignBundleImportHandler.HandleFileAsync(result.FullPath);

                AnalyticsClient.Instance.FireAndForgetSendEvent("/Designs", "import-bundle");
        }

        /// <summary>
        /// Example: a scan of plain text such as "hello" fails Uri.TryCreate and shows the
        /// invalid-QR alert. An absolute URI is accepted only if TryParseDeepLink returns a result.
        /// </summary>
        private async Task ImportDesignFromQrAsync()
        {
                var scanned = await QrScanner.ScanAsync(
                        Navigation,
                        AppResources.Designs_Import_ScanTitle,
                        AppResources.Designs_Import_ScanInstruction);

                // A cancelled scan returns empty and ends quietly without an alert.
                if (string.IsNullOrEmpty(scanned))
                        return;

                // Only design import links are accepted from a scanned QR code.
                if (!Uri.TryCreate(scanned, UriKind.Absolute, out var uri) ||
                    DesignBundleService.TryParseDeepLink(uri) is null)
                {
                        await DisplayAlertAsync(AppResources.Common_Error, AppResources.Designs_Import_InvalidQr, AppResources.Button_OK);
                        return;
                }

                // Hand off to the deep-link pipeline.
                DeepLinkHandler.HandleDeepLink(scanned);

                AnalyticsClient.Instance.FireAndForgetSendEvent("/Designs", "import-qr");
        }

        /// <summary>
        /// The entered link goes through the same deep-link handling as a scanned code, but this
        /// path does no pre-validation.
        /// </summary>
        private void ShowImportDesignLinkPopup()
        {
                var popup = new Popups.ImportDesignLinkPopup(link =>
                {
                        // Routed through the existing link-import pipeline.
                        DeepLinkHandler.HandleDeepLink(link);
                        AnalyticsClient.Instance.FireAndForgetSendEvent("/Designs", "import-link");
                });

                this.ShowPopup(popup);
        }

        /// <summary>
        /// Failures are reported to Sentry and also shown to the user, unlike the other actions,
        /// which only report.
        /// </summary>
        private async Task ExportAllDesignsAsync()
        {
        try
        {
                // Items flagged IsFirstItem and designs whose files are missing are skipped.
                // Example: 3 designs with one file deleted export 2, and the success message
                // reports 2.
                var designs = UserSettings.Instance.DesignsImageList
                        .Where(d => !d.IsFirstItem && !string.IsNullOrEmpty(d.ImagePath) && File.Exists(d.ImagePath))
                        .ToList();

                if (designs.Count == 0)
                {
                        await DisplayAlertAsync(AppResources.Designs_ExportAll, AppResources.Designs_ExportAll_NoDesigns, AppResources.Button_OK);
                        return;
                }

                using var bundleStream = new MemoryStream();
                await DesignBundleService.ExportCollectionAsync(designs, bundleStream);
                // The export leaves the stream position at its end, so it is rewound before
                // FileSaver reads it.
                bundleStream.Position = 0;

                // The name is stamped with the local year, month, day, hour and minute, so two
                // exports in the same minute get the same suggested name.
                var fileName = $"ObnoZa_designs_{DateTime.Now:yyyyMMdd_HHmm}.obnozadesign";
                var result = await FileSaver.Default.SaveAsync(fileName, bundleStream);

                // A cancelled or failed save shows no message and records no event.
                if (result.IsSuccessful)
                {
                        var message = string.Format(AppResources.Designs_ExportAll_Success, designs.Count);
                        await DisplayAlertAsync(AppResources.Designs_ExportAll, message, AppResources.Button_OK);

                        AnalyticsClient.Instance.FireAndForgetSendEvent("/Designs", "export-all-designs");
                }
        }
        catch (Exception ex)
        {
                SentryHelper.CaptureManualException(ex, null, false, "continue");
                await DisplayAlertAsync(AppResources.Common_Error, AppResources.Designs_ExportAll_Failed, AppResources.Button_OK);
        }
        }

        /// <summary>
        /// Checks OperationInProgress only on entry. The LED color is set and awaited before the
        /// image is played.
        /// </summary>
        private async void OnCustomImageListItemPlayClicked(object sender, ObnoZaImageModel? e)
        {
                if (OperationInProgress)
                        return;

                await SetLedColor(e!.LedColor);
                await PlayCustomImage(e!.ImagePath);

                AnalyticsClient.Instance.FireAndForgetSendEvent("/Designs", "play-image-list-item-clicked");
        }
        /// <summary>
        /// On phones, tapping a row plays its design; the row's binding context must be the design
        /// model.
        /// </summary>
        private async void OnMobileListItemTapped(object sender, TappedEventArgs e)
        {
                if (sender is not Grid grid) return;
                if (grid.BindingContext is not ObnoZaImageModel model) return;
                if (OperationInProgress) return;

                await SetLedColor(model.LedColor);
                await PlayCustomImage(model.ImagePath);
                AnalyticsClient.Instance.FireAndForgetSendEvent("/Designs", "play-image-list-item-clicked");
        }
        /// <summary>
        /// On phones, the row menu reuses the desktop handlers with the ImageButton as sender, so
        /// Play here obeys the same OperationInProgress guard.
        /// </summary>
        private async void OnMobileMoreClicked(object sender, EventArgs e)
        {
                if (sender is not ImageButton imageButton) return;
                if (imageButton.BindingContext is not ObnoZaImageModel model) return;

                var popup = new Popups.DesignsItemMoreOptionsPopup(model.Name, (option) =>
                {
                        switch (option)
                        {
                                case Popups.DesignsItemMoreOption.Play:
                                        OnCustomImageListItemPlayClicked(sender, model);
                                        break;
                                case Popups.DesignsItemMoreOption.Edit:
                                        OnCustomImageListItemEditClicked(sender, model);
                                        break;
                                case Popups.DesignsItemMoreOption.Download:
                                        OnCustomImageListItemDownloadClicked(sender, model);
                                        break;
                                case Popups.DesignsItemMoreOption.Share:
                                        OnCustomImageListItemShareClicked(sender, model);
                                        break;
                                case Popups.DesignsItemMoreOption.Delete:
                                        OnCustomImageListItemDeleteClicked(sender, model);
                                        break;
                        }
                });

                this.ShowPopup(popup);
        }


        /// <summary>
        /// The flag is set before ReleaseLock runs, so the release code sees that the user
        /// cancelled.
        /// </summary>
        private void OnCancelButtonPressed(object sender, EventArgs e)
        {
                _cancelButtonPressed = true;

                ReleaseLock();
        }

        /// <summary>
        /// New collections are built and assigned rather than cleared in place, so each bound view
        /// gets one property change instead of many item events. Example: 2 saved designs give
        /// DesignsWithCreateNew 3 items and DesignsOnly 2.
        /// </summary>
        private void UpdateDesignsWithCreateNewButton()
        {
                var designsWithCreateNew = new ObservableCollection<ObnoZaImageModel>();
                var designsOnly = new ObservableCollection<ObnoZaImageModel>();

                // The create-new tile is a synthetic model built from fixed arguments; it is not
                // part of the shared settings list.
                designsWithCreateNew.Add(new ObnoZaImageModel(AppResources.Designs_CreateNew, "", "#7D2BC4", 127, true));

                foreach (var userDesign in UserSettings.Instance.DesignsImageList)
                {
                        designsWithCreateNew.Add(userDesign);
                        designsOnly.Add(userDesign);
                }

                DesignsWithCreateNew = designsWithCreateNew;
                DesignsOnly = designsOnly;

                // Re-apply search filter if there's an active search
                if (!string.IsNullOrWhiteSpace(_searchText))
                {
                        FilterDesigns();
                }
        }
}
