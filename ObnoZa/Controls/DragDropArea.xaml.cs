using ObnoZa.Utils.Analytics;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;
#if WINDOWS
using Microsoft.UI.Xaml;
using Windows.Storage;
#endif
using Application = Microsoft.Maui.Controls.Application;
using View = Microsoft.Maui.Controls.View;
using DragEventArgs = Microsoft.Maui.Controls.DragEventArgs;

namespace ObnoZa.Controls;

public partial class DragDropArea
{
    // ── Bindable properties ──────────────────────────────────────────

    public static readonly BindableProperty IsUploadModeProperty =
        BindableProperty.Create(nameof(IsUploadMode), typeof(bool), typeof(DragDropArea), true);

    public static readonly BindableProperty BorderColorProperty =
        BindableProperty.Create(nameof(BorderColor), typeof(Color), typeof(DragDropArea));

    /// <summary>
    /// Set to <c>true</c> when an image preview is displayed and to <c>false</c>
    /// when the area returns to its empty state.
    /// </summary>
    public static readonly BindableProperty HasImageProperty =
        BindableProperty.Create(nameof(HasImage), typeof(bool), typeof(DragDropArea), false);

    // ── Events ──────────────────────────────────────────────────────

    public event EventHandler<string> ImageSourceChanged;

    /// <summary>Fired when the user selects a video file.</summary>
    public event EventHandler<string> VideoSourceChanged;

    private static readonly FilePickerFileType ImageAndVideoFileTypes = new(
        new Dictionary<DevicePlatform, IEnumerable<string>>
        {
            { DevicePlatform.iOS, ["public.png", "public.gif", "com.compuserve.gif", "public.movie"] },
            { DevicePlatform.Android, ["image/png", "image/gif", "video/*"] },
            { DevicePlatform.WinUI, [".png", ".gif", ".mp4", ".mov", ".m4v", ".avi", ".wmv"] },
            { DevicePlatform.macOS, ["png", "gif", "mp4", "mov", "m4v"] },
            { DevicePlatform.MacCatalyst, ["png", "gif", "public.movie"] }
        });

    /// <summary>
    /// This must stay in line with the WinUI picker list, or a picked video would be shown as an
    /// image preview.
    /// </summary>
    private static readonly string[] VideoExtensions = [".mp4", ".mov", ".m4v", ".avi", ".wmv"];

    /// <summary>
    /// The comparison ignores case, so "clip.MP4" counts as a video. A path with no extension never
    /// matches.
    /// </summary>
    private static bool IsVideoFile(string path) =>
        VideoExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    private string _currentImagePath = string.Empty;

    // ── Constructor ──────────────────────────────────────────────────

    public DragDropArea()
    {
        InitializeComponent();
        UpdateLabelsForPlatform();
    }

    // ── Public properties ────────────────────────────────────────────

    public bool IsUploadMode
    {
        get => (bool)GetValue(IsUploadModeProperty);
        set => SetValue(IsUploadModeProperty, value);
    }

    public Color BorderColor
    {
        get => (Color)GetValue(BorderColorProperty);
        set => SetValue(BorderColorProperty, value);
    }

    public bool HasImage
    {
        get => (bool)GetValue(HasImageProperty);
        set => SetValue(HasImageProperty, value);
    }

    // ── Platform-specific UI ─────────────────────────────────────────

    /// <summary>
    /// Adjusts visible elements based on platform: tap-only on phone/tablet,
    /// drag-and-drop with browse on desktop.
    /// </summary>
    private void UpdateLabelsForPlatform()
    {
        // Desktop idioms keep the default label and the browse link.
        if (DeviceInfo.Idiom == DeviceIdiom.Phone || DeviceInfo.Idiom == DeviceIdiom.Tablet)
        {
            UploadLabel.Text = ObnoZa.Resources.Strings.AppResources.Upload_TapToBrowse;
            BrowseLabel.IsVisible = false;
        }
    }

    // ── Image preview ────────────────────────────────────────────────

    /// <summary>
    /// Shows a scaled preview of the image at the given file path,
    /// swapping the drop-zone for the preview border.
    /// </summary>
    private void ShowImagePreview(string filePath)
    {
        // The path is stored before HasImage changes, so bindings that react to HasImage see the
        // current path.
        _currentImagePath = filePath;
        HasImage = true;
        PreviewImage.Source = ImageSource.FromFile(filePath);
        FileNameLabel.Text = Path.GetFileName(filePath);
    }

    /// <summary>
    /// Called from the ViewModel when the current card image changes,
    /// so the drag-drop area can display a matching preview.
    /// </summary>
    public void SetImageSource(string filePath)
    {
        // Null and empty paths both clear the preview, so the ViewModel can reset the area without
        // a separate call.
        if (string.IsNullOrEmpty(filePath))
        {
            ClearImagePreview();
            return;
        }

        ShowImagePreview(filePath);
    }

    /// <summary>
    /// Removes the preview and restores the drag-drop empty state.
    /// </summary>
    private void ClearImagePreview()
    {
        _currentImagePath = string.Empty;
        HasImage = false;
        PreviewImage.Source = null;
        FileNameLabel.Text = string.Empty;
    }

    // ── Core UI events ──────────────────────────────────────────────

    private void OnCloseButtonClicked(object sender, EventArgs e)
    {
        ClearImagePreview();
        // An empty string tells listeners the image was removed. SetImageSource treats an empty
        // path the same way.
        ImageSourceChanged?.Invoke(this, string.Empty);
    }

    /// <summary>
    /// Desktop idioms rely on pointer release instead, so tapping there opens nothing and the
    /// picker never opens twice.
    /// </summary>
    private void OnTapped(object sender, TappedEventArgs e)
    {
        // Phone/tablet: tap opens the system file/photo picker.
        if (DeviceInfo.Platform == DevicePlatform.Android ||
            DeviceInfo.Platform == DevicePlatform.iOS)
        {
            OpenFilePicker();
        }
    }

    /// <summary>
    /// Pointer pressed: set upload mode and highlight the border.
    /// </summary>
    private void OnPointerPressed(object sender, PointerEventArgs e)
    {
        IsUploadMode = true;
        if (Application.Current != null)
        {
            // The color is looked up by key without a type check, so a missing key or a value that
            // is not a Color throws here.
            BorderColor = (Color)Application.Current.Resources["Gray500"];
        }
    }

    /// <summary>
    /// Pointer released: restore the normal border color and open the
    /// file picker (desktop "Browse" button behavior).
    /// </summary>
    private void OnPointerReleased(object sender, PointerEventArgs e)
    {
        if (Application.Current != null)
        {
            BorderColor = (Color)Application.Current.Resources["White500"];
        }
        // On desktop every pointer release opens the picker, not just a press on the browse label.
        OpenFilePicker();
    }

    private void OnPointerEntered(object sender, PointerEventArgs e)
    {
        if (Application.Current != null)
        {
            BorderColor = (Color)Application.Current.Resources["Gray300"];
        }
    }

    private void OnPointerExited(object sender, PointerEventArgs e)
    {
        if (Application.Current != null)
        {
            BorderColor = (Color)Application.Current.Resources["White500"];
        }
    }

    private void OnDrop(object sender, DropEventArgs e)
    {
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
#if WINDOWS
        var args = e.PlatformArgs?.DragEventArgs;
        var dragUiOverride = args?.DragUIOverride;
        // The caption and glyph are hidden only when the drag shows content, which leaves just the
        // dragged content as feedback.
        if (dragUiOverride is { IsContentVisible: true })
        {
            dragUiOverride.IsCaptionVisible = false;
            dragUiOverride.IsGlyphVisible = false;
        }

        // With None, no drop is offered to the system, and the drag stays in the hover state until
        // it leaves.
        e.AcceptedOperation = DataPackageOperation.None;
#endif
        IsUploadMode = true;
        if (Application.Current != null)
        {
            BorderColor = (Color)Application.Current.Resources["Gray500"];
        }
    }

    private async void OnDragLeave(object sender, DragEventArgs e)
    {
#if WINDOWS
        var args = e.PlatformArgs?.DragEventArgs;
        var dragUiOverride = args?.DragUIOverride;
        if (dragUiOverride is { IsContentVisible: true })
        {
            dragUiOverride.IsCaptionVisible = false;
            dragUiOverride.IsGlyphVisible = false;
        }

        e.AcceptedOperation = DataPackageOperation.None;
#endif

        if (Application.Current != null)
        {
            BorderColor = (Color)Application.Current.Resources["White500"];
        }
#if WINDOWS

        // Files are only handled when the pointer leaves the area, since OnDrop is empty and
        // drag-over accepts no operation. Each dropped file is handled in turn, so a later file
        // replaces the preview and raises another event. Text or other content without files
        // has no storage items to read.
        if (args?.DataView.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems) != true)
            return;
        var items = await args.DataView.GetStorageItemsAsync();
        foreach (var item in items)
        {
            if (item is StorageFile file)
            {
                var path = file.Path;
                // The match is on the path ending, not the extension, so any name ending in "png"
                // or "gif" counts as an image, with or without a dot before it.
                if (path.EndsWith("png", StringComparison.OrdinalIgnoreCase) ||
                    path.EndsWith("gif", StringComparison.OrdinalIgnoreCase))
                {
                    ShowImagePreview(path);
                    ImageSourceChanged?.Invoke(this, path);

                    // Sent only for images, tagged "drag-drop" to tell them apart from picker
                    // choices, which are tagged "browse". Videos are never logged.
                    AnalyticsClient.Instance.FireAndForgetSendEvent("/Designs/DesignsEdit", "image-selected", ("local", "drag-drop"));
                }
                else if (IsVideoFile(path))
                {
                    VideoSourceChanged?.Invoke(this, path);
                }
                else
                {
                    // Only an unsupported file clears upload mode. A later supported file in the
                    // same drop does not set it back to true.
                    IsUploadMode = false;
                }
            }
        }
#endif
    }

    /// <summary>
    /// Opens the file picker restricted to image and video formats.
    /// On video selection the <see cref="VideoSourceChanged"/> event is raised;
    /// on image selection the path is forwarded to <see cref="ShowImagePreview"/>.
    /// </summary>
    private void OpenFilePicker()
    {
        var options = new PickOptions
        {
            PickerTitle = ObnoZa.Resources.Strings.AppResources.Upload_SelectImage,
            FileTypes = ImageAndVideoFileTypes
        };
        // The task is discarded, so callers go on at once. Exceptions are caught inside
        // PickAndShow, so none reach this handler.
        _ = PickAndShow(options);
    }

    /// <summary>
    /// Performs the actual file pick and dispatches to the appropriate preview path.
    /// </summary>
    private async Task<FileResult> PickAndShow(PickOptions options)
    {
        try
        {
            var result = await FilePicker.Default.PickAsync(options);
            if (result != null)
            {
                var path = result.FullPath;
                // The picker filter lets both images and videos through, so anything that is not a
                // video extension is taken as an image, including other types picked on platforms
                // where the filter is looser.
                if (IsVideoFile(path))
                {
                    VideoSourceChanged?.Invoke(this, path);
                }
                else
                {
                    ShowImagePreview(path);
                    ImageSourceChanged?.Invoke(this, path);

                    AnalyticsClient.Instance.FireAndForgetSendEvent("/Designs/DesignsEdit", "image-selected", ("local", "browse"));
                }
            }

            // A non-null result is returned only after the events and the analytics call have run.
            return result!;
        }
        catch (Exception)
        {
        }

        // Reached when the picker is cancelled or anything in the try block throws, and the
        // failure is swallowed.
        return null;
    }
}
