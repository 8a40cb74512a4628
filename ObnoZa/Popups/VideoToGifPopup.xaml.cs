/*
 * Shows a trim-and-convert dialog for a video file: after construction it loads the video's
 * duration in the background, sets up a range slider over it and shows a preview frame. Moving
 * either slider thumb updates the time labels and, after a short debounce, reloads the preview at
 * that position. Pressing create converts the chosen segment to a GIF while showing percent
 * progress, stores the path in ResultGifPath and closes. Closing by hand cancels pending work and
 * leaves ResultGifPath null.
 */
using ObnoZa.Controls;
using ObnoZa.Resources.Strings;
using ObnoZa.Utils;
using CommunityToolkit.Maui.Views;

namespace ObnoZa.Popups;

public partial class VideoToGifPopup : Popup
{
    /// <summary>
    /// Slider span limits in seconds; InitializeAsync caps the minimum to the video length so short
    /// clips still fit.
    /// </summary>
    private const double MinSpanSeconds = 0.5;
    private const double MaxSpanSeconds = 20.0;

    private readonly string _videoPath;
    private CancellationTokenSource? _previewCts;
    private CancellationTokenSource? _convertCts;
    private bool _isConverting;
    /// <summary>
    /// True while InitializeAsync sets the slider, so the value-changed events it raises only
    /// refresh labels and load no preview.
    /// </summary>
    private bool _settingUpTrim;
    private TimeSpan _videoDuration = TimeSpan.Zero;

    public string? ResultGifPath { get; private set; }

    public string? SuggestedName { get; private set; }

    public VideoToGifPopup(string videoPath)
    {
        InitializeComponent();
        _videoPath = videoPath;
        SuggestedName = Path.GetFileNameWithoutExtension(videoPath);
        UpdateTimeLabels();
        // Not awaited; InitializeAsync catches its own exceptions and shows the load error
        // instead.
        _ = InitializeAsync();
    }

    private async Task InitializeAsync()
    {
        try
        {
            ProgressStatusView.SetProgressMessage(AppResources.VideoToGif_Loading, true, true);

            _videoDuration = await VideoToGifUtils.GetVideoDurationAsync(_videoPath);
            if (_videoDuration <= TimeSpan.Zero)
            {
                ShowLoadError();
                return;
            }

            // For a 0.2 s video, MinimumRange and UpperValue both become 0.2, and the selection
            // spans the whole clip.
            double maxSeconds = Math.Max(0.01, _videoDuration.TotalSeconds);

            _settingUpTrim = true;
            try
            {
                TrimRangeSlider.MinimumRange = Math.Min(MinSpanSeconds, maxSeconds);
                TrimRangeSlider.MaximumRange = MaxSpanSeconds;
                TrimRangeSlider.Maximum = maxSeconds;
                TrimRangeSlider.LowerValue = 0;
                TrimRangeSlider.UpperValue = Math.Min(3, maxSeconds);
            }
            finally
            {
                _settingUpTrim = false;
            }

            CreateGifButton.IsEnabled = true;
            UpdateTimeLabels();

            ProgressStatusView.SetProgressVisibility(false);
            // Initial frame at zero; its token is not tied to _previewCts, so slider moves do not
            // cancel it.
            await LoadPreviewAsync(TimeSpan.Zero, CancellationToken.None);
        }
        catch (Exception)
        {
            ShowLoadError();
        }
    }

    private void ShowLoadError()
    {
        ProgressStatusView.SetWarningMessage(AppResources.VideoToGif_LoadError, true, false);
        CreateGifButton.IsEnabled = false;
    }

    private string FormatTime(double seconds)
    {
        // Videos of a minute or longer use m:ss (75.4 s shows as 1:15); shorter ones show seconds
        // with one decimal, such as 2.46 giving 2.5.
        if (_videoDuration.TotalSeconds >= 60)
            return TimeSpan.FromSeconds(seconds).ToString(@"m\:ss"); 

        return string.Format(AppResources.VideoToGif_SecondsFormat, seconds.ToString("F1"));
    }

    private void UpdateTimeLabels()
    {
        StartTimeValueLabel.Text = $"{AppResources.VideoToGif_StartTime}: {FormatTime(TrimRangeSlider.LowerValue)}";
        EndTimeValueLabel.Text = $"{AppResources.VideoToGif_EndTime}: {FormatTime(TrimRangeSlider.UpperValue)}";
        double clipSeconds = Math.Max(0, TrimRangeSlider.UpperValue - TrimRangeSlider.LowerValue);
        ClipLengthLabel.Text = $"{AppResources.VideoToGif_ClipLength}: {string.Format(AppResources.VideoToGif_SecondsFormat, clipSeconds.ToString("F1"))}";
    }

    private void OnTrimLowerValueChanged(object? sender, double value) => OnTrimValueChanged(value);

    private void OnTrimUpperValueChanged(object? sender, double value) => OnTrimValueChanged(value);

    private async void OnTrimValueChanged(double previewSeconds)
    {
        UpdateTimeLabels();
        if (_settingUpTrim)
            return;

        // Debounce: each change cancels the previous wait, so in a burst of drags only the last
        // position waiting 250 ms loads a frame.
        _previewCts?.Cancel();
        _previewCts = new CancellationTokenSource();
        CancellationToken ct = _previewCts.Token;

        try
        {
            await Task.Delay(250, ct);
            await LoadPreviewAsync(TimeSpan.FromSeconds(previewSeconds), ct);
        }
        catch (OperationCanceledException)
        {
            // ignore
        }
        catch (Exception)
        {
            // ignore
        }
    }

    private async Task LoadPreviewAsync(TimeSpan position, CancellationToken ct)
    {
        byte[]? pngBytes = await VideoToGifUtils.GetPreviewFramePngAsync(_videoPath, position, ct);
        // Dropping a frame whose request was cancelled keeps a slow, stale result from replacing a
        // newer preview.
        if (pngBytes is null || ct.IsCancellationRequested)
            return;

        // The factory makes a fresh stream over the same bytes each time the image source is read.
        PreviewFrameImage.Source = ImageSource.FromStream(() => new MemoryStream(pngBytes));
    }

    private async void OnCreateGifClicked(object? sender, EventArgs e)
    {
        // Blocks a second conversion from starting while one is still running.
        if (_isConverting)
            return;

        _isConverting = true;
        CreateGifButton.IsEnabled = false;
        _convertCts = new CancellationTokenSource();

        try
        {
            ProgressStatusView.SetProgressMessage(AppResources.VideoToGif_Processing, true, true);

            TimeSpan start = TimeSpan.FromSeconds(TrimRangeSlider.LowerValue);
            // Clip length is at least 0.1 s even if both thumbs meet.
            TimeSpan clipLength = TimeSpan.FromSeconds(Math.Max(0.1, TrimRangeSlider.UpperValue - TrimRangeSlider.LowerValue));

            int lastPercent = -1;
            Progress<float> progress = new(fraction =>
            {
                // Maps the 0–1 fraction to a whole percent, so 0.423 becomes 42; repeated percents
                // are skipped to avoid redundant UI updates.
                int percent = Math.Clamp((int)Math.Round(fraction * 100f), 0, 100);
                if (percent == lastPercent) 
                    return;

                lastPercent = percent;
                ProgressStatusView.SetProgressMessage(
                    $"{AppResources.VideoToGif_Processing} {percent}%",
                    true,
                    false);
            });

            string? gifPath = await VideoToGifUtils.ConvertSegmentToGifAsync(
                _videoPath,
                start,
                clipLength,
                0,
                progress,
                _convertCts.Token);

            // A null or empty path counts as failure; the popup stays open with a warning.
            if (string.IsNullOrEmpty(gifPath))
            {
                ProgressStatusView.SetWarningMessage(AppResources.VideoToGif_LoadError, true, false);
                return;
            }

            // Set before closing so the caller can read the GIF path once the popup is dismissed.
            ResultGifPath = gifPath;
            await CloseAsync();
        }
        catch (OperationCanceledException)
        {
            // ignore
        }
        catch (Exception)
        {
            ProgressStatusView.SetWarningMessage(AppResources.VideoToGif_LoadError, true, false);
        }
        finally
        {
            // Runs after any path, including after CloseAsync, and allows another attempt after a
            // failure.
            _isConverting = false;
            CreateGifButton.IsEnabled = true;
        }
    }

    private async void OnCloseClicked(object? sender, EventArgs e)
    {
        // Cancels any pending preview and running conversion; a null ResultGifPath tells the
        // caller nothing was made.
        _previewCts?.Cancel();
        _convertCts?.Cancel();
        ResultGifPath = null;
        await CloseAsync();
    }
}
