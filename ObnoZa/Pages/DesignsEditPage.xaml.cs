/*
 * Edits a single LED display design, either a new one or an existing ObnoZaImageModel passed in
 * through Shell query parameters together with the port of a connected device. The display tab
 * produces the image and the LED tab produces the colour and pattern, and the page mirrors both in
 * a preview control. The preview button renders the full image and sends it to the device, either
 * through the cloud client or over the serial connection. Device events then carry the upload
 * through progress, storage writing and picture switching, and a timeout timer covers the final
 * step. Saving copies the image into app data and updates the design list, and the preview panel
 * moves between a right-hand column and the active tab depending on page width.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ObnoZa.Components;
using ObnoZa.Controls;
using ObnoZa.Lib;
using ObnoZa.Lib.Util;
using ObnoZa.Model.DataModel;
using ObnoZa.Model.Enum;
using ObnoZa.Pages.Designs.TabContents;
using ObnoZa.Popups;
using ObnoZa.Resources.Strings;
using ObnoZa.Services;
using ObnoZa.Utils;
using ObnoZa.Plugins;
using ByteSizeLib;
using CommunityToolkit.Maui.Extensions;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using ShellNavigationQueryParameters = Microsoft.Maui.Controls.ShellNavigationQueryParameters;
using DisplayTabContent = ObnoZa.Pages.Affirmations.TabContents.DisplayTabContent;

namespace ObnoZa.Pages;

[QueryProperty(nameof(SelectedImage), "selectedImage")]
[QueryProperty(nameof(Port), "port")]
public partial class DesignsEditPage : ContentPage
{
    /// <summary>
    /// Shell sets this from the "selectedImage" query value, possibly before the display or LED tab
    /// content exists, which is why OnAppearing runs the UI refresh again once the page is loaded.
    /// </summary>
    public ObnoZaImageModel? SelectedImage
    {
        get => _selectedImage;
        set
        {
            _selectedImage = value;
            UpdateUiFromSelectedImage();
            OnPropertyChanged(nameof(SelectedImage));
        }
    }

    /// <summary>
    /// Set from the "port" query value; on a non-null port it looks up the stored DeviceModel and
    /// subscribes to its events, and an unknown port leaves _deviceModel null so later previews
    /// fall into the error branch.
    /// </summary>
    public string? Port
    {
        get => _port;
        set
        {
            _port = value;
            OnPropertyChanged(nameof(Port));
            if (_port == null)
                return;

            _deviceModel = UserSettings.Instance.GetDeviceModel(_port);
            if (_deviceModel == null)
                return;

            // Can run again from OnAppearing for the same device; InitDeviceModel removes its
            // handlers before adding them, so handlers are not attached twice.
            InitDeviceModel(_deviceModel);
        }
    }

    /// <summary>
    /// Upload size limit in bytes, 1024 × 1024; images larger than this only get a warning in the
    /// display tab, but preview and save stop before sending or copying.
    /// </summary>
    private const int MaxSize = 1048576;
    /// <summary>
    /// Private auto-properties backing the public bindable properties above; writing these directly
    /// skips OnPropertyChanged and the UI refresh.
    /// </summary>
    private ObnoZaImageModel? _selectedImage { get; set; }
    private string? _port { get; set; }
    private DeviceModel? _deviceModel { get; set; }
    private string _pageTitle { get; set; } = AppResources.DesignEdit_NewDesign;

    /// <summary>
    /// Set only for devices with a firmware version below 2 (or none) after a successful upload,
    /// and consumed once by OnWritingInStorage when storage writing ends, so the picture is shown
    /// only after the device has stored it.
    /// </summary>
    private string? _pendingStorageWriteFileName;

    public string PageTitle
    {
        get => _pageTitle;
        set
        {
            _pageTitle = value;
            OnPropertyChanged(nameof(PageTitle));
        }
    }

    /// <summary>
    /// Path of the most recent full-size image; OnFileUploadCompleted compares its file name with
    /// the uploaded one to ignore uploads this page did not start.
    /// </summary>
    private string _imagePath = string.Empty;
    /// <summary>
    /// Stays red until a selected design supplies its colour or the LED tab reports a change.
    /// </summary>
    private Color _ledColor = Colors.Red;

    private DisplayTabContent? _displayTabContent;
    private LedTabContent? _ledTabContent;
    /// <summary>
    /// Set by the cancel button and when the page disappears, reset at the start of each preview;
    /// OnFileUploadProgress checks it on every progress event.
    /// </summary>
    private bool _cancelButtonPressed;
    /// <summary>
    /// Non-null only while a picture switch is awaiting confirmation; StartSwitchImageTimer and
    /// StopSwitchImageTimer keep at most one timer alive.
    /// </summary>
    private IDispatcherTimer? _switchImageTimeoutTimer;
    private const int ImageSwitchTimeoutSeconds = 8;

    // Preview panel that gets reused across views
    private CollapsiblePanel? _narrowPreviewPanel;
    /// <summary>
    /// Holds the preview children while the page is narrow; MovePreviewContent shuttles them
    /// between this layout and WidePreviewContent.
    /// </summary>
    private VerticalStackLayout? _narrowPreviewContent;

    // Narrow view resize guard
    private bool _isResizing;

    public DesignsEditPage()
    {
        InitializeComponent();
        BindingContext = this;
        
        // Initialize with full brightness
        ObnoZaDisplay.DisplayBrightness = 100;
        
        // Subscribe to size changes for responsive layout
        SizeChanged += OnPageSizeChanged;
        // OnPageUnloaded removes the size handler and disconnects the display canvas; the Unloaded
        // handler itself stays attached.
        Unloaded += OnPageUnloaded;
    }
    
    private void OnPageUnloaded(object? sender, EventArgs e)
    {
        SizeChanged -= OnPageSizeChanged;
        ObnoZaDisplay?.DisconnectCanvas();
    }

    /// <summary>
    /// Runs its body only once, on the first selection of the display tab, because the tab content
    /// is created by the tab view and is not available earlier.
    /// </summary>
    private void InitializeDisplayTabContent()
    {
        if (_displayTabContent != null)
            return;

        if (DisplayItemView.TabContent is not DisplayTabContent d)
            return;

        _displayTabContent = d;
        // Loads the selected design's text settings into the tab, or fresh defaults for a new
        // design.
        _displayTabContent.TextImageSettings = SelectedImage != null ? SelectedImage.TextImageParameters : new TextImageSettings();
        _displayTabContent.ImageGenerationStarted += (_, _) =>
        {
            PreviewLoadingIndicator.IsRunning = true;
            PreviewLoadingIndicator.IsVisible = true;
            ObnoZaDisplay.Opacity = 0.4;
        };  

        _displayTabContent.ImageGenerationCompleted += (_, _) =>
        {
            PreviewLoadingIndicator.IsRunning = false;
            PreviewLoadingIndicator.IsVisible = false;
            ObnoZaDisplay.Opacity = 1;
        };  

        // Fired with the path of a newly generated image; the preview is cleared first so the same
        // path can be reloaded.
        _displayTabContent.ImageSourceChanged += (_, s) =>
        {
            ObnoZaDisplay.ImageSource = null;
            FileDetailsView.FilePath = s;
            try
            {
                FileInfo fileInfo = new(s);
                // An image over MaxSize only gets a note that it will be optimized; the hard stop
                // happens later in preview and save.
                if (fileInfo.Length > MaxSize)
                {
                    FileUploadStatusView.SetWarningMessage(string.Format(AppResources.Info_FileSizeWillBeOptimized, 
                        ByteSize.FromBytes(fileInfo.Length), ByteSize.FromBytes(MaxSize)),
                        true);
                }
                else
                {
                    FileUploadStatusView.SetWarningVisibility(false);
                }
            }
            catch
            {}

            MainThread.BeginInvokeOnMainThread(() =>
            {
                // On Android the file is loaded as a URI with a tick-count query and caching off,
                // so a regenerated image at the same path is fetched again instead of coming from
                // the cache.
                if (OperatingSystem.IsAndroid())
                {
                    var timestamp = DateTime.Now.Ticks;
                    var uri = new Uri($"file://{s}?t={timestamp}");
                    
                    ObnoZaDisplay.ImageSource = new UriImageSource
                    {
                        Uri = uri,
                        CachingEnabled = false
                    };
                }
                else
                {
                    ObnoZaDisplay.ImageSource = FileImageSource.FromFile(s);
                }
            });
        };
        
        // Create the narrow preview panel (will be moved to content area)
        CreateNarrowPreviewPanel();
        // The narrow panel did not exist during earlier SizeChanged events, so a page already
        // narrower than 850 units switches layout here.
        if (Width < 850)
        {
            SwitchToNarrowView();
        }
    }

    /// <summary>
    /// Creates the panel once and keeps it hidden; SwitchToNarrowView shows it and
    /// MovePreviewPanelToCurrentTab places it in a tab.
    /// </summary>
    private void CreateNarrowPreviewPanel()
    {
        if (_narrowPreviewPanel != null) return;
        
        _narrowPreviewContent = new VerticalStackLayout
        {
            Padding = new Thickness(16),
            Spacing = 16
        };
        
        _narrowPreviewPanel = new CollapsiblePanel
        {
            Title = AppResources.DesignEdit_Preview,
            TitleImage = "picture.png",
            Margin = new Thickness(0, 8, 0, 0),
            IsVisible = false,
            PanelContent = _narrowPreviewContent
        };
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Subscribed here and removed in OnDisappearing, so download state updates reach only a
        // visible page.
        DeviceStatusService.Instance.DeviceDownloadStateChanged += OnDeviceDownloadStateChanged;
        _displayTabContent?.OnViewAppearing();
        if (_port != null)
        {
            _deviceModel = UserSettings.Instance.GetDeviceModel(_port);
            if (_deviceModel != null)
            {
                InitDeviceModel(_deviceModel);
            }
        }
        // Deferred to the main-thread queue so it runs after the current appearing work, when tab
        // contents assigned meanwhile can receive the selected design's settings.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            // Force refresh UI after the page is fully loaded
            UpdateUiFromSelectedImage();
        });
    }

    protected override void OnDisappearing()
    {
        StopSwitchImageTimer();
        DeviceStatusService.Instance.DeviceDownloadStateChanged -= OnDeviceDownloadStateChanged;
        // Marks any upload that is still running as cancelled; the next preview clears the flag
        // again.
        _cancelButtonPressed = true;
        if (_port != null)
        {
            var deviceModel = UserSettings.Instance.GetDeviceModel(_port);
            if (deviceModel != null)
            {
                DeInitDeviceModel(deviceModel);
            }
        }

        // Hides upload status so a later visit does not show stale progress or warnings.
        FileUploadStatusView.SetProgressVisibility(false);
        FileUploadStatusView.SetWarningVisibility(false);
        base.OnDisappearing();
    }

    /// <summary>
    /// Pushes the selected design (or new-design defaults) into the title, display tab, preview
    /// colour and LED tab; each tab part is skipped while that tab is not yet initialized and gets
    /// its values when first selected.
    /// </summary>
    private void UpdateUiFromSelectedImage()
    {
        try
        {
            if (_selectedImage != null)
            {
                _ledColor = Color.FromArgb(_selectedImage.LedColor);
                PageTitle = "Edit: " + _selectedImage.Name;
                if (_displayTabContent != null)
                {
                    _displayTabContent.TextImageSettings = _selectedImage.TextImageParameters;
                }
            }
            else
            {
                PageTitle = AppResources.DesignEdit_NewDesign;
                if (_displayTabContent != null)
                {
                    _displayTabContent.TextImageSettings = new TextImageSettings();
                }
            }

            ObnoZaDisplay.Color = _ledColor;
            // Preview brightness follows the colour's brightness, so a dark LED colour shows a dim
            // preview.
            ObnoZaDisplay.LedBrightness = ColorUtils.GetBrightness(_ledColor);
            if (_ledTabContent != null)
            {
                _ledTabContent.LedColor = _ledColor;
            }
        }
        catch (Exception ex)
        {
            SentryHelper.CaptureManualException(ex);
        }
    }

    private void BackImageButtonOnClicked(object? sender, EventArgs e)
    {
        GoBack();
    }

    /// <summary>
    /// Renders the full image, rejects files over MaxSize, then sends the image through the cloud
    /// when the device is cloud-connected with an ID, over serial when a serial device exists, and
    /// otherwise shows an activation error.
    /// </summary>
    private async void PreviewButtonOnClicked(object? sender, EventArgs evn)
    {
        try
        {
            _cancelButtonPressed = false;

            // Note: Don't clear FileDetailsView.FilePath here - it would clear the preview image
            var progress = new Progress<float>(value => 
            {
                FileUploadStatusView.SetProgressMessage(string.Format(AppResources.Progress_PreparingImage, value.ToString("0")));
            });

            // An empty path means no image was produced, and the method returns without sending
            // anything.
            _imagePath = await _displayTabContent?.GetFullImageSourceAsync(progress) ?? "";
            if (string.IsNullOrEmpty(_imagePath))
            {
                return;
            }
            
            ObnoZaDisplay.ImageSource = FileImageSource.FromFile(_imagePath);
            
            // Only set FilePath after successfully getting the image path to preserve preview
            FileDetailsView.FilePath = _imagePath;
            FileUploadStatusView.SetFileInfoTooltip(_imagePath);

            FileInfo fileInfo = new(_imagePath);
            if (fileInfo.Length > MaxSize)
            {
                FileUploadStatusView.SetWarningMessage(string.Format(AppResources.Warning_FileSizeTooLarge, 
                    ByteSize.FromBytes(fileInfo.Length), ByteSize.FromBytes(MaxSize)),
                    true);
                // The size warning replaces the upload, and nothing is sent to the device.
                return; 
            }

            // Route to cloud or local preview
            if (_deviceModel?.ConnectionType == ConnectionTypeEnum.Cloud && !string.IsNullOrEmpty(_deviceModel.DeviceId))
            {
                // For cloud devices the whole flow, including showing the picture, runs inside
                // PreviewImageCloud.
                await PreviewImageCloud(_imagePath);
            }
            else if (_deviceModel?.SerialDevice != null)
            {
                // Serial uploads continue through device events: progress, OnFileUploadCompleted,
                // then either an immediate show or a wait for storage writing.
                await _deviceModel.SendNewFileAsync(_imagePath);
            }
            else
            {
                FileUploadStatusView.SetProgressVisibility(false);
                var errorPopup = new InfoPopup(AppResources.Error_ActivationFailed);
                this.ShowPopup(errorPopup);
            }
        }
        catch (Exception e)
        {
            SentryHelper.CaptureManualException(e, null, true);
        }
    }

    /// <summary>
    /// Uploads the image bytes with the cloud client, sets the device's solid LED colour, then asks
    /// the device to show the uploaded file; upload failure and any other exception end in an error
    /// popup.
    /// </summary>
    private async Task PreviewImageCloud(string path)
    {
        if (_deviceModel == null || string.IsNullOrEmpty(_deviceModel.DeviceId))
        {
            FileUploadStatusView.SetProgressVisibility(false);
            var errorPopup = new InfoPopup(AppResources.Upload_CannotActivateNoDeviceId);
            this.ShowPopup(errorPopup);
            return;
        }

        try
        {
            FileUploadStatusView.SetProgressMessage(AppResources.Status_PreparingDisplay);

            var imageData = await File.ReadAllBytesAsync(path);
            var fileName = Path.GetFileName(path);

            using var cloudClient = new ObnoZaCloudClient(ApiConfig.CloudApiBaseUrl, _deviceModel.DeviceId);
            
            FileUploadStatusView.SetProgressMessage(string.Format(AppResources.Upload_UploadingFile, fileName));
            var uploadResult = await cloudClient.UploadImageAsync(imageData, fileName);
            
            if (!uploadResult.Success)
            {
                FileUploadStatusView.SetProgressVisibility(false);
                var errorPopup = new InfoPopup(string.Format(AppResources.Upload_FailedUploadImage, uploadResult.ErrorMessage));
                this.ShowPopup(errorPopup);
                return;
            }

            _deviceModel.UnadjustedColor = _ledColor;
            // The colour passed to the device is the device-adjusted form of the design colour,
            // not the raw one.
            var ledColor = _deviceModel.GetAdjustedColor();
            // Converts the 0 to 1 channels to a six-digit RGB hex string; for red 1.0, green 0.5,
            // blue 0 the casts give 255, 127 and 0, which becomes "FF7F00".
            var hex = $"{(int)(ledColor.Red * 255):X2}{(int)(ledColor.Green * 255):X2}{(int)(ledColor.Blue * 255):X2}";
            // A failure to set the colour is ignored, so the picture is still shown.
            try { await DeviceStatusService.Instance.SetSolidColorAsync(_deviceModel.DeviceId, hex); }
            catch (Exception) { }

            // Prefers the name the server returned, falling back to the local name, and strips
            // trailing semicolons, so "logo.png;" becomes "logo.png".
            var fileNameReceived = (uploadResult.FileName ?? fileName).TrimEnd(';');
            // Read before showing the picture; an offline device gets its progress hidden here,
            // because no ShowingPictureReceived confirmation will arrive.
            var deviceOnline = _deviceModel.Connected;
            if (deviceOnline)
                FileUploadStatusView.SetProgressMessage(AppResources.FocusSession_SwitchingImage);
            try 
            {
                // Tells the plugin playback coordinator that an outside image is being shown
                // before the show request is sent.
                PluginPlaybackCoordinator.NotifyExternalImageShown();
                await DeviceStatusService.Instance.ShowPictureAsync(_deviceModel.DeviceId, fileNameReceived);
            }
            catch (Exception) { }

            if (!deviceOnline)
            {
                FileUploadStatusView.SetProgressVisibility(false);
            }
            // When device is online, hide is handled by ShowingPictureReceived
        }
        catch (Exception e)
        {
            FileUploadStatusView.SetProgressVisibility(false);
            var errorPopup = new InfoPopup(string.Format(AppResources.Upload_ErrorGeneric, e.Message));
            this.ShowPopup(errorPopup);
        }
    }

    /// <summary>
    /// Save the design
    /// </summary>
    private void SaveButtonOnClicked(object? sender, EventArgs evn)
    {
        // New designs start with the tab's suggested name and edited ones with their current name.
        var defaultName = _selectedImage == null ? (_displayTabContent?.SuggestedDesignName ?? "") : _selectedImage.Name;
        var popup = new EditTextFieldPopup(AppResources.Popup_SaveDesign,
            AppResources.Popup_Name,
            defaultName,
            AppResources.Popup_GiveDesignName);
        // Validates the entered name, renders and copies the image, then updates or adds the
        // design and persists the list; each failed check leaves the popup open with a warning.
        popup.SaveNewEntryTextEvent += async (_, arg) =>
        {
            if (string.IsNullOrWhiteSpace(arg))
            {
                popup.SetWarningMessage(AppResources.Error_ValidationName);
                return;
            }

            // A new design may not reuse any existing name.
            if (_selectedImage == null && UserSettings.Instance.DesignsImageList.Any(item => item.Name == arg && item != _selectedImage))
            {
                popup.SetWarningMessage(string.Format(AppResources.Error_NameExists, arg));
                return;
            }
            
            // An edited design may keep its own name, so saving "Sun" as "Sun" passes, but
            // renaming it to another design's name is refused.
            if (_selectedImage != null && _selectedImage.Name != arg &&
                UserSettings.Instance.DesignsImageList.Any(item => item.Name == arg && item != _selectedImage))
            {
                popup.SetWarningMessage(string.Format(AppResources.Error_NameExists, arg));
                return;
            }

            var progress = new Progress<float>(value => 
            {
                popup.SetProgressMessage(string.Format(AppResources.Progress_SavingImage, value.ToString("0")));
            });

            try
            {
                _imagePath = await _displayTabContent?.GetFullImageSourceAsync(progress)!;
                ObnoZaDisplay.ImageSource = FileImageSource.FromFile(_imagePath);
                FileDetailsView.FilePath = _imagePath;
                FileInfo fileInfo = new(_imagePath);
                // An oversized image closes the popup and shows the warning on the page without
                // saving anything.
                if (fileInfo.Length > MaxSize)
                {
                    FileUploadStatusView.SetWarningMessage(string.Format(AppResources.Warning_FileSizeTooLarge, 
                        ByteSize.FromBytes(fileInfo.Length), ByteSize.FromBytes(MaxSize)),
                        true);
                    _ = popup.CloseAsync();
                    return;
                }

                var ext = Path.GetExtension(_imagePath);
                string appendedText = StringUtils.RandomString(8);
                // The saved file name combines the sanitized design name, an underscore, a random
                // suffix and the original extension, passed through the truncation helper with a
                // limit of 30.
                var filename = StringUtils.TruncateFilename(StringUtils.SanitizeForFilename(arg, 10) + "_" + appendedText + ext, 30);
                var finalDestination = Path.Combine(CustomAppInfoService.CustomAppDataDirectory(), filename);

                // Copies rather than moves, so the generated image at _imagePath stays where it is
                // for the preview.
                File.Copy(_imagePath, finalDestination, true);

                if (_selectedImage != null)
                {
                    // Delete the old image file if it is not located in the Thumbnails folder
                    if (!Path.GetDirectoryName(_selectedImage.ImagePath)!.EndsWith("Thumbnails"))
                    {
                        File.Delete(_selectedImage.ImagePath);
                    }

                    _selectedImage.Name = arg;
                    _selectedImage.ImagePath = finalDestination;
                    _selectedImage.LedColor = _ledColor.ToRgbaHex();
                    // Clones the settings so later edits in the tab do not change the saved
                    // design.
                    _selectedImage.TextImageParameters = _displayTabContent!.TextImageSettings.Clone();
                }
                else
                {
                    ObnoZaImageModel model = new(arg, finalDestination, _ledColor.ToRgbaHex(), 127)
                    {
                        TextImageParameters = _displayTabContent!.TextImageSettings.Clone(),
                    };
                    UserSettings.Instance.DesignsImageList.Add(model);
                }

                // Persisted for both the edit and the add path before navigating away.
                UserSettings.Instance.SaveDesignsImageList();
                popup.SetProgressMessageVisibility(false);
                _ = popup.CloseAsync();
                GoBack();
            }
            catch (Exception ex)
            {
                popup.SetProgressMessageVisibility(false);
                SentryHelper.CaptureManualException(ex, null, true);
            }
        };
        this.ShowPopup(popup);
    }
    
    /// <summary>
    /// Wires each tab's content the first time it is shown, pushes the current LED colour into the
    /// LED tab on every visit, and then moves the narrow preview panel into the new tab.
    /// </summary>
    private void OnSelectedTabChanged(object? sender, TabItemView e)
    {
        if (e.TabContent is DisplayTabContent)
        {
            InitializeDisplayTabContent();
        }
        if (e.TabContent is LedTabContent ledTabContent)
        {
            if (_ledTabContent == null)
            {
                _ledTabContent = ledTabContent;
                // Removing the handlers before adding them keeps a single subscription even if
                // this block runs again.
                _ledTabContent.LedColorChanged -= LedColorChanged;
                _ledTabContent.PatternChanged -= PatternChanged;
                _ledTabContent.LedColorChanged += LedColorChanged;
                _ledTabContent.PatternChanged += PatternChanged;
            }
            _ledTabContent.LedColor = _ledColor;
        }

        // Move preview panel to the current tab's placeholder
        MovePreviewPanelToCurrentTab(e);
    }

    /// <summary>
    /// Only acts in narrow layout; the panel is detached from both placeholders before being
    /// attached to the selected tab, because one view can have only one parent.
    /// </summary>
    private void MovePreviewPanelToCurrentTab(TabItemView currentTab)
    {
        if (_narrowPreviewPanel == null || WidePreviewPanel.IsVisible) return;

        // First, detach panel from all tabs
        if (_displayTabContent != null)
        {
            _displayTabContent.PreviewPanelPlaceholder.Content = null;
        }
        if (_ledTabContent != null)
        {
            _ledTabContent.PreviewPanelPlaceholder.Content = null;
        }

        // Then attach to current tab
        if (currentTab.TabContent is DisplayTabContent display)
        {
            display.PreviewPanelPlaceholder.Content = _narrowPreviewPanel;
        }
        else if (currentTab.TabContent is LedTabContent led)
        {
            led.PreviewPanelPlaceholder.Content = _narrowPreviewPanel;
        }
    }
    
    private void OnCancelButtonPressed(object? sender, EventArgs e)
    {
        _cancelButtonPressed = true;
    }

    /// <summary>
    /// Returns to the designs overview with the current port, so that page stays bound to the same
    /// device.
    /// </summary>
    private async void GoBack()
    {
        try
        {
            ShellNavigationQueryParameters navigationParameter = new()
            {
                { "port", _port },
            };
            
            await Task.Delay(50); // Brief delay to allow navigation to stabilize
            
            // Navigate back to the designs overview with the parameters
            await Shell.Current.GoToAsync("//Designs", true, navigationParameter);
        }
        catch (Exception e)
        {
            SentryHelper.CaptureManualException(e);
        }
    }

    /// <summary>
    /// Sets the preview's LED byte from the device and subscribes to its upload and connection
    /// events, removing each handler first so repeated calls leave exactly one subscription.
    /// </summary>
    private void InitDeviceModel(DeviceModel deviceModel)
    {
        if (deviceModel.LedBits != null)
        {
            ObnoZaDisplay.LedByte = (byte)deviceModel.LedBits;
        }
    
        deviceModel.ConnectionStateChanged -= ConnectionStateChanged;
        deviceModel.FileUploadCompleted -= OnFileUploadCompleted;
        deviceModel.FileUploadProgressChanged -= OnFileUploadProgress;
        deviceModel.WritingInStorageChanged -= OnWritingInStorage;
        deviceModel.ShowingPictureReceived -= OnShowingPictureReceived;
        deviceModel.ConnectionStateChanged += ConnectionStateChanged;
        deviceModel.FileUploadCompleted += OnFileUploadCompleted;
        deviceModel.FileUploadProgressChanged += OnFileUploadProgress;
        deviceModel.WritingInStorageChanged += OnWritingInStorage;
        deviceModel.ShowingPictureReceived += OnShowingPictureReceived;
    }

    /// <summary>
    /// Mirrors InitDeviceModel; called from OnDisappearing so a hidden page no longer reacts to
    /// device events.
    /// </summary>
    private void DeInitDeviceModel(DeviceModel deviceModel)
    {
        deviceModel.ConnectionStateChanged -= ConnectionStateChanged;
        deviceModel.FileUploadCompleted -= OnFileUploadCompleted;
        deviceModel.FileUploadProgressChanged -= OnFileUploadProgress;
        deviceModel.WritingInStorageChanged -= OnWritingInStorage;
        deviceModel.ShowingPictureReceived -= OnShowingPictureReceived;
    }

    private void ConnectionStateChanged(object? sender, bool data)
    {
        if (_deviceModel != null)
        {
            AccessibilityHelper.SafeAnnounce(_deviceModel.ConnectionText);
        }
    }

    /// <summary>
    /// Acts only on the upload of this page's current image; firmware 2 or newer shows the picture
    /// at once, while older firmware waits for storage writing to finish.
    /// </summary>
    private void OnFileUploadCompleted(object? sender, Lib.Util.DevEventArgs.FileUploadFinishedArgs fileUploadFinishedArgs)
    {
        var fileName = Path.GetFileName(_imagePath);
        if (fileUploadFinishedArgs.FileName != fileName)
            return;

        var version = _deviceModel?.FirmwareVersionFloat;
        // A null firmware version makes this lifted comparison false, so such a device takes the
        // older-firmware path.
        if (version >= 2)
        {
            if (fileUploadFinishedArgs.Success)
                _deviceModel?.ShowPictureAsync(fileName);
        }
        else if (fileUploadFinishedArgs.Success)
        {
            _pendingStorageWriteFileName = fileName;
        }

        MainThread.BeginInvokeOnMainThread(() =>
        {
            if (fileUploadFinishedArgs.Success)
                FileUploadStatusView.SetProgressMessage(AppResources.Progress_Saving);
            else
                FileUploadStatusView.SetWarningMessage(fileUploadFinishedArgs.ErrorMessage ?? "", true);
        });
    }

    /// <summary>
    /// On every progress event, a pending cancel makes the device stop the upload and delete the
    /// partial file; otherwise the status shows percent, file name and speed.
    /// </summary>
    private void OnFileUploadProgress(object? sender, Lib.Util.DevEventArgs.UploadProgressArgs data)
    {
        if (_cancelButtonPressed && _deviceModel != null)
        {
            _deviceModel.CancelFileUpload();
            _deviceModel.DeleteFileAsync(data.FileName);
        }
        else
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                string speed = StringUtils.FormatUploadSpeed(data.SpeedBytesPerSecond);
                FileUploadStatusView.SetProgressMessage(
                    string.Format(AppResources.Progress_UploadingToDevice, data.ProgressLevel.ToString("0"), data.FileName, speed));
            });
        }
    }

    /// <summary>
    /// A true value shows the progress view; a false value with a pending file starts the picture
    /// switch and its timeout, and the pending name is cleared first so it is shown only once.
    /// </summary>
    private void OnWritingInStorage(object? sender, bool data)
    {
        if (data)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                FileUploadStatusView.SetProgressVisibility(true);
            });
        }
        else if (!string.IsNullOrEmpty(_pendingStorageWriteFileName))
        {
            var fileToShow = _pendingStorageWriteFileName;
            _pendingStorageWriteFileName = null;
            MainThread.BeginInvokeOnMainThread(() =>
            {
                FileUploadStatusView.SetProgressMessage(AppResources.FocusSession_SwitchingImage);
                StartSwitchImageTimer();
                _deviceModel?.ShowPictureAsync(fileToShow);
            });
        }
    }

    /// <summary>
    /// The device confirmed the switch, so the design's LED colour is applied again and the timeout
    /// and progress view are cleared.
    /// </summary>
    private void OnShowingPictureReceived(object? sender, string pictureName)
    {
        _deviceModel?.SetLedColor(_ledColor);
        MainThread.BeginInvokeOnMainThread(() =>
        {
            StopSwitchImageTimer();
            FileUploadStatusView.SetProgressVisibility(false);
        });
    }

    /// <summary>
    /// Hides the progress view after ImageSwitchTimeoutSeconds if no ShowingPictureReceived
    /// arrives; any earlier timer is stopped first.
    /// </summary>
    private void StartSwitchImageTimer()
    {
        StopSwitchImageTimer();
        // No timer is created when there is no current application, and the switch then runs
        // without a timeout.
        _switchImageTimeoutTimer = Application.Current?.Dispatcher.CreateTimer();
        if (_switchImageTimeoutTimer == null) return;
        _switchImageTimeoutTimer.Interval = TimeSpan.FromSeconds(ImageSwitchTimeoutSeconds);
        _switchImageTimeoutTimer.Tick += (_, _) =>
        {
            MainThread.BeginInvokeOnMainThread(() => FileUploadStatusView.SetProgressVisibility(false));
            _switchImageTimeoutTimer?.Stop();
        };
        _switchImageTimeoutTimer.Start();
    }

    private void StopSwitchImageTimer()
    {
        if (_switchImageTimeoutTimer == null) return;
        _switchImageTimeoutTimer.Stop();
        _switchImageTimeoutTimer = null;
    }

    /// <summary>
    /// Only the on-screen preview changes here; the device receives the colour when a picture is
    /// shown or during a cloud preview.
    /// </summary>
    private void LedColorChanged(object? sender, Color data)
    {
        _ledColor = data;
        ObnoZaDisplay.Color = _ledColor;
        ObnoZaDisplay.LedBrightness = ColorUtils.GetBrightness(_ledColor);
    }

    /// <summary>
    /// Unknown pattern names are ignored; a known pattern's lines go to the device with the flag
    /// set to true.
    /// </summary>
    private void PatternChanged(object? sender, string name)
    {
        var pattern =  PatternListCommands.PatternListByName(name)?.PatternLines;
        if (pattern != null)
        {
            _deviceModel?.SetNewCustomPattern(pattern, true);
        }
    }
    
    // ========================================
    // Responsive Layout Methods
    // ========================================
    
    private void OnPageSizeChanged(object? sender, EventArgs e)
    {
        // Layout changes made below can raise SizeChanged again; the flag, set while the switch
        // runs on the main thread, makes those nested events return early.
        if (_isResizing) return;

        MainThread.BeginInvokeOnMainThread(() =>
        {
            _isResizing = true;
            try
            {
                // Below 850: content only, preview BELOW tabs
                // Otherwise: content on left, preview on right (350)
                if (Width < 850)
                {
                    SwitchToNarrowView();
                    return;
                }

                SwitchToWideView();
            }
            finally
            {
                _isResizing = false;
            }
        });
    }

    /// <summary>
    /// Rebuilds the grid as one star column, moves the preview children into the narrow panel,
    /// hides the wide panel and attaches the narrow panel to the selected tab.
    /// </summary>
    private void SwitchToNarrowView()
    {
        // Single-column layout for narrow view
        MainContentGrid.ColumnDefinitions.Clear();
        MainContentGrid.RowDefinitions.Clear();
        MainContentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Move preview panel content into narrow view
        if (_narrowPreviewContent != null)
        {
            MovePreviewContent(WidePreviewContent, _narrowPreviewContent);
        }

        // Hide wide preview panel
        WidePreviewPanel.IsVisible = false;

        // Show narrow preview panel under preview container
        if (_narrowPreviewPanel != null)
        {
            _narrowPreviewPanel.IsVisible = true;
            
            // After switching to narrow view, attach panel to current tab only
            var currentTab = DesignTabView.SelectedTab;
            MovePreviewPanelToCurrentTab(currentTab);
        }

        // Content area: left side, preview below tabs
        Microsoft.Maui.Controls.Grid.SetColumn(MainContentArea, 0);
        Microsoft.Maui.Controls.Grid.SetRow(MainContentArea, 0);
    }

    /// <summary>
    /// Reverses SwitchToNarrowView; the narrow panel must leave every tab placeholder before its
    /// children move back into WidePreviewContent.
    /// </summary>
    private void SwitchToWideView()
    {
        // Hide narrow preview panel
        if (_narrowPreviewPanel != null)
        {
            _narrowPreviewPanel.IsVisible = false;
        }

        // Ensure panel is completely detached from all tabs before moving content back
        if (_displayTabContent != null)
        {
            _displayTabContent.PreviewPanelPlaceholder.Content = null;
        }
        if (_ledTabContent != null)
        {
            _ledTabContent.PreviewPanelPlaceholder.Content = null;
        }

        // Move preview panel content back to wide view
        if (_narrowPreviewContent != null)
        {
            MovePreviewContent(_narrowPreviewContent, WidePreviewContent);
        }

        // Switch back to 3-column layout for wide view
        MainContentGrid.ColumnDefinitions.Clear();
        MainContentGrid.RowDefinitions.Clear();
        MainContentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        MainContentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The preview sits in this fixed 350-unit third column, placed there by the column index 2
        // below.
        MainContentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(350) });

        // Show wide preview panel
        WidePreviewPanel.IsVisible = true;

        // Content area: left side
        Microsoft.Maui.Controls.Grid.SetColumn(MainContentArea, 0);
        Microsoft.Maui.Controls.Grid.SetRow(MainContentArea, 0);
        
        // Preview panel: right side
        Microsoft.Maui.Controls.Grid.SetColumn(WidePreviewPanel, 2);
        Microsoft.Maui.Controls.Grid.SetRow(WidePreviewPanel, 0);
    }

    /// <summary>
    /// The children are copied to a list before clearing, because enumerating the live collection
    /// while it changes would fail and a child must leave its old parent before joining the new
    /// one.
    /// </summary>
    private void MovePreviewContent(Layout fromContainer, Layout toContainer)
    {
        // Move children from one container to another
        var children = fromContainer.Children.ToList();
        fromContainer.Children.Clear();

        foreach (var child in children)
        {
            toContainer.Children.Add(child);
        }
    }

    private void OnDeviceDownloadStateChanged(object? sender, DeviceDownloadStateEventArgs e)
    {
        // Ignores download state changes for other devices or when no device is known.
        if (_deviceModel == null || _deviceModel.DeviceId != e.DeviceId) return;
        MainThread.BeginInvokeOnMainThread(() =>
        {
            if (e.IsDownloading)
                FileUploadStatusView.SetProgressMessage(AppResources.Upload_DeviceDownloading);
            else
                FileUploadStatusView.SetProgressVisibility(false);
        });
    }
}
