/*
 * Lets the user compose text over a background picture or colour, using the affirmation list
 * stored in UserSettings as a source of phrases, and shows the result as a live preview. Each
 * control handler writes its value into the shared _textImageSettings, or the background path into
 * _imageSource, and then calls GenerateNewImage. That method renders the preview on a worker
 * thread through SkiaSharpTextEditUtils.DealWithImage and reports the result through
 * ImageSourceChanged. GetFullImageSourceAsync produces the final output and takes the animated GIF
 * path when the background is a GIF.
 */
using ObnoZa.Controls;
using ObnoZa.Helpers;
using ObnoZa.Model.DataModel;
using ObnoZa.Model.Enum;
using ObnoZa.Popups;
using ObnoZa.Utils;
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Maui.Converters;
using SkiaSharp;

namespace ObnoZa.Pages.Affirmations.TabContents;

public partial class DisplayTabContent
{
    /// <summary>
    /// Only replacing the whole object refreshes the controls through UpdateUi; changing its
    /// properties directly leaves the controls showing old values.
    /// </summary>
    public TextImageSettings TextImageSettings
    {
        get => _textImageSettings;
        set
        {
            _textImageSettings = value;

            UpdateUi(_textImageSettings);
        }
    }

    /// <summary>
    /// Carries the string returned by DealWithImage, and is raised from the worker thread inside
    /// GenerateNewImage, not from the main thread.
    /// </summary>
    public event EventHandler<string>? ImageSourceChanged;

    /// <summary>Raised on the main thread when a preview render starts and when it ends.</summary>
    public event EventHandler? ImageGenerationStarted;
    public event EventHandler? ImageGenerationCompleted;

    /// <summary>The text, or else the background picture's name: the name offered when saving.</summary>
    public string SuggestedDesignName => string.IsNullOrWhiteSpace(_textImageSettings.Text)
        ? Path.GetFileNameWithoutExtension(_imageSource)
        : _textImageSettings.Text.Trim();

    /// <summary>
    /// Static, so at most one preview render runs at a time across every instance of this view. A
    /// request that arrives while it is set is dropped, not queued, so the preview catches up only
    /// on the next change.
    /// </summary>
    private static bool _generatingNewImage;

    /// <summary>
    /// Current background picture path; empty means the background colour alone is drawn. It is
    /// copied into the settings object only by GetFullImageSourceAsync.
    /// </summary>
    private string _imageSource = string.Empty;
    private TextImageSettings _textImageSettings = new();

    public DisplayTabContent()
    {
        InitializeComponent();

        // The list and CustomInfoArea are always shown one at a time; the add and delete handlers
        // repeat this toggle after changing the list.
        AffirmationListView.ItemsSource = UserSettings.Instance.AffirmationsList;
        AffirmationListView.IsVisible = UserSettings.Instance.AffirmationsList.Count > 0;
        CustomInfoArea.IsVisible = !AffirmationListView.IsVisible;

        FontNamePicker.ItemsSource = FontHelper.ListSupportedFonts();
        FontSizePicker.ItemsSource = FontHelper.ListFontSizes();

        // Pushes the default settings into the controls, and their change handlers can start the
        // first render.
        UpdateUi(_textImageSettings);
    }

    public void OnViewAppearing()
    {
        // Runs off the UI thread after a 350 ms wait, then takes the background path from the
        // settings, so settings assigned before the view appeared are rendered.
        Task.Run(async () =>
        {
            await Task.Delay(350);
            _imageSource = _textImageSettings.ImageSource;

            GenerateNewImage(_imageSource);
        });
    }

    public async Task<string> GetFullImageSourceAsync(IProgress<float>? progress = null)
    {
        // Writes the live background path back into the settings so that a caller saving them
        // afterwards stores the same picture that was rendered.
        _textImageSettings.ImageSource = _imageSource;

        // Only a case-insensitive "gif" ending of a file that exists sends the picture down the
        // animated path; anything else, including an empty source, is rendered as a still image.
        if (_textImageSettings.ImageSource.EndsWith("gif", StringComparison.OrdinalIgnoreCase) && File.Exists(_textImageSettings.ImageSource))
        {
            // The GIF branch is awaited and reports progress. The still-image branch runs
            // synchronously on the calling thread.
            return await SkiaSharpTextEditUtils.DealWithGif(_textImageSettings.ImageSource,
                _textImageSettings.Text,
                _textImageSettings.TextColor, _textImageSettings.BackgroundColor, _textImageSettings.FontFamily,
                _textImageSettings.TextAlign, _textImageSettings.FontSize, _textImageSettings.PaddingTop,
                _textImageSettings.PaddingLeftRight, _textImageSettings.IsBoldText,
                _textImageSettings.IsItalicText, _textImageSettings.IsUnderlineText, progress);
        }

        return SkiaSharpTextEditUtils.DealWithImage(_textImageSettings.ImageSource, _textImageSettings.Text,
            _textImageSettings.TextColor, _textImageSettings.BackgroundColor, _textImageSettings.FontFamily,
            _textImageSettings.TextAlign, _textImageSettings.FontSize, _textImageSettings.PaddingTop,
            _textImageSettings.PaddingLeftRight, _textImageSettings.IsBoldText,
            _textImageSettings.IsItalicText, _textImageSettings.IsUnderlineText, progress);
    }

    private void OnAffirmationSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (e.CurrentSelection.Count == 0)
        {
            return;
        }

        if (e.CurrentSelection[0] is not AffirmationListItem affirmation)
        {
            return;
        }

        // The entry's TextChanged stores the text and renders it. Clearing the selection lets the
        // same phrase be chosen again.
        TextEntry.Text = affirmation.Text;
        AffirmationListView.SelectedItem = null;
    }

    private void OnAffirmationListItemDeleteClicked(object? sender, AffirmationListItem? e)
    {
        // The removal is saved at once, before the visibility of the empty-list area is refreshed.
        UserSettings.Instance.AffirmationsList.Remove(e!);
        UserSettings.Instance.SaveAffirmationsList();
        AffirmationListView.IsVisible = UserSettings.Instance.AffirmationsList.Count > 0;
        CustomInfoArea.IsVisible = !AffirmationListView.IsVisible;
    }

    private void OnTextChanged(object? sender, TextChangedEventArgs e)
    {
        _textImageSettings.Text = e.NewTextValue;

        GenerateNewImage(_imageSource);
    }

    private void OnImageButtonClicked(object? sender, EventArgs e)
    {
        var affirmationsList = UserSettings.Instance.AffirmationsList;

        // Uses exact, case-sensitive equality, so "Calm" and "calm" are stored as two entries.
        if (affirmationsList.Any(affirmation => affirmation.Text == _textImageSettings.Text))
        {
            return;
        }

        affirmationsList.Add(new AffirmationListItem(_textImageSettings.Text));
        UserSettings.Instance.SaveAffirmationsList();
        AffirmationListView.IsVisible = affirmationsList.Count > 0;
        CustomInfoArea.IsVisible = !AffirmationListView.IsVisible;
    }

    private void OnImageSourceChanged(object? sender, string e)
    {
        // Also used by OnVideoSourceChanged once a GIF has been made from the video.
        _imageSource = e;

        GenerateNewImage(e);
    }

    /// <summary>A video becomes a GIF in VideoToGifPopup, which is then the background picture.</summary>
    private async void OnVideoSourceChanged(object? sender, string e)
    {
        var popup = new VideoToGifPopup(e);
        await Shell.Current.CurrentPage.ShowPopupAsync(popup);
        // If the popup closes without a result, the background stays as it was.
        if (!string.IsNullOrEmpty(popup.ResultGifPath))
            OnImageSourceChanged(sender, popup.ResultGifPath);
    }

    private void OnBackgroundColorChanged(object? sender, Color e)
    {
        _textImageSettings.BackgroundColor = e.ConvertToSkColor();
        // Clearing the path makes the colour the whole background. A picture chosen earlier has to
        // be picked again.
        _imageSource = string.Empty;

        GenerateNewImage(_imageSource);
    }

    private void OnSelectedFontSizeChanged(object? sender, EventArgs e)
    {
        if (sender == null)
        {
            return;
        }

        var currentPicker = (Picker)sender;
        var selected = currentPicker.SelectedIndex;
        // -1 means no item is selected, so the previous size is kept and no render starts.
        if (selected == -1)
        {
            return;
        }

        // Parsing uses the current culture; for example, the item "24" gives 24f.
        _textImageSettings.FontSize = float.Parse(currentPicker.Items[selected]);

        GenerateNewImage(_imageSource);
    }

    private void OnSelectedFontNameChanged(object? sender, EventArgs e)
    {
        if (sender == null)
        {
            return;
        }

        var currentPicker = (Picker)sender;
        var selected = currentPicker.SelectedIndex;
        if (selected == -1)
        {
            return;
        }

        // The picker's item text is used directly as the family name passed to the renderer.
        _textImageSettings.FontFamily = currentPicker.Items[selected];

        GenerateNewImage(_imageSource);
    }

    private void OnTextAlignChanged(object sender, SKTextAlign e)
    {
        _textImageSettings.TextAlign = e;

        GenerateNewImage(_imageSource);
    }

    private void OnTextFontStyleChanged(object? sender, TextAttributesEnum e)
    {
        // Each flag is tested separately. For example, Bold|Underline sets bold and underline to
        // true and italic to false.
        _textImageSettings.IsBoldText = (e & TextAttributesEnum.Bold) == TextAttributesEnum.Bold;
        _textImageSettings.IsItalicText = (e & TextAttributesEnum.Italic) == TextAttributesEnum.Italic;
        _textImageSettings.IsUnderlineText = (e & TextAttributesEnum.Underline) == TextAttributesEnum.Underline;

        GenerateNewImage(_imageSource);
    }

    private void OnLeftRightSliderValueChanged(object? sender, double e)
    {
        // The slider's double value is narrowed to float because the renderer takes float padding.
        _textImageSettings.PaddingLeftRight = (float)e;

        GenerateNewImage(_imageSource);
    }

    private void OnTopOffsetSliderValueChanged(object? sender, double e)
    {
        _textImageSettings.PaddingTop = (float)e;

        GenerateNewImage(_imageSource);
    }

    private void OnTextColorChanged(object? sender, Color e)
    {
        _textImageSettings.TextColor = e.ConvertToSkColor();

        GenerateNewImage(_imageSource);
    }

    private void UpdateUi(TextImageSettings textImageSettings)
    {
        // Each assignment can raise that control's change handler, which writes the value back and
        // asks for a render. Because of the static guard, only the first of these requests runs.
        TextEntry.Text = textImageSettings.Text;
        FontNamePicker.SelectedItem = textImageSettings.FontFamily;
        FontSizePicker.SelectedItem = textImageSettings.FontSize;
        TextAttributesControls.IsBold = textImageSettings.IsBoldText;
        TextAttributesControls.IsItalic = textImageSettings.IsItalicText;
        TextAttributesControls.IsUnderline = textImageSettings.IsUnderlineText;
        TextAlignControls.Align = textImageSettings.TextAlign;
        LeftRightOffsetSlider.Value = textImageSettings.PaddingLeftRight;
        TopOffsetSlider.Value = textImageSettings.PaddingTop;
        BackgroundChooser.SelectedColor = textImageSettings.BackgroundColor;
        TextColorChooser.SelectedColor = textImageSettings.TextColor;
        // Set last, after the controls, so the stored path comes from the new settings.
        _imageSource = textImageSettings.ImageSource;
    }

    private void GenerateNewImage(string fileName)
    {
        // Returns before ImageGenerationStarted, so a dropped request raises neither event.
        if (_generatingNewImage)
        {
            return;
        }

        _generatingNewImage = true;
        ImageGenerationStarted?.Invoke(this, EventArgs.Empty);
        Task.Run(() =>
        {
            try
            {
                // The settings are read when the task runs, not when the request was made, so a
                // change made in between is included.
                var imageSource = SkiaSharpTextEditUtils.DealWithImage(fileName, _textImageSettings.Text,
                    _textImageSettings.TextColor, _textImageSettings.BackgroundColor, _textImageSettings.FontFamily,
                    _textImageSettings.TextAlign, _textImageSettings.FontSize, _textImageSettings.PaddingTop,
                    _textImageSettings.PaddingLeftRight,
                    _textImageSettings.IsBoldText, _textImageSettings.IsItalicText, _textImageSettings.IsUnderlineText,
                    null);
                // Subscribers run on the worker thread and must move to the main thread themselves
                // before touching controls.
                ImageSourceChanged?.Invoke(this, imageSource);
            }
            finally
            {
                // Cleared only after the subscribers return, so renders stay blocked until then,
                // and also when the render throws, so later renders still run.
                _generatingNewImage = false;
                // Posted to the main thread, unlike ImageSourceChanged, so handlers can update
                // busy indicators directly.
                MainThread.BeginInvokeOnMainThread(() => ImageGenerationCompleted?.Invoke(this, EventArgs.Empty));
            }
        });
    }
}
