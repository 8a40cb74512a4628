/*
 * Drives an LED control page for one device picked by a "port" query value. It loads the device's
 * saved colour and brightness, lets the user choose a colour from an HSV picker or preset buttons,
 * set brightness, and play or stop a built-in pattern. Colour and brightness changes all lead into
 * UpdateDeviceColor. That method either sends a hex colour to the cloud service and waits for
 * confirmation, or writes straight to a directly connected device model. When the page sets the
 * picker itself, it stamps a time so the picker's own change event is ignored for 300 ms, and
 * cloud colour sends are debounced by the same window.
 */
using ObnoZa.Controls;
using ObnoZa.Helpers;
using ObnoZa.Lib;
using ObnoZa.Lib.Util;
using ObnoZa.Lib.Util.DevEventArgs;
using ObnoZa.Model;
using ObnoZa.Model.DataModel;
using ObnoZa.Model.Enum;
using ObnoZa.Resources.Strings;
using ObnoZa.Utils;
using ObnoZa.Utils.Analytics;
using SkiaSharp.Views.Maui;
using System.Collections.ObjectModel;

namespace ObnoZa.Pages;

[QueryProperty(nameof(Port), "port")]
public partial class LedPage : ContentPage
{
    /// <summary>
    /// Set by Shell navigation through the QueryProperty attribute and used as the key for every
    /// device lookup in UserSettings.
    /// </summary>
    private string _port;
    /// <summary>
    /// Looked up again from UserSettings on each appearance and disappearance, so the instance can
    /// be replaced. Null means no saved device for the port, and every sending path checks for
    /// that.
    /// </summary>
    private DeviceModel _deviceModel;
    private ObservableCollection<DefaultPatternListItem> _patternList = new();
    /// <summary>
    /// Holds the colour as the user picked it, before brightness scaling. It stays red until a
    /// device model supplies a non-null UnadjustedColor.
    /// </summary>
    private Color _currentColor = Colors.Red;
    /// <summary>
    /// Treated as a percent: the cloud path divides it by 100 to scale each colour channel, and it
    /// is copied onto the device model on every send.
    /// </summary>
    private int _ledBrightness = 100;
    private string _ledBrightnessText = string.Format(AppResources.LED_BrightnessPercent, 100);
    /// <summary>
    /// DateTime.MinValue means no programmatic update has happened yet, so the first real picker
    /// change is never filtered out.
    /// </summary>
    private DateTime _lastProgrammaticUpdate = DateTime.MinValue;
    /// <summary>
    /// Serves two purposes: the echo-suppression window in OnColorChanged and the delay before a
    /// debounced cloud colour send.
    /// </summary>
    private const int IgnoreWindowMs = 300;
    /// <summary>
    /// Set as soon as loading is scheduled, not when it finishes, so a second OnAppearing during
    /// the 500 ms delay does not start a second load.
    /// </summary>
    private bool _patternListInitialized = false;
    /// <summary>
    /// Replaced in ShowStatusWithAutoHide each time a message is shown, which cancels the hide
    /// timer of the previous message.
    /// </summary>
    private CancellationTokenSource _statusHideCts = new CancellationTokenSource();
    private bool _isPatternPlaying = false;
    private bool _isLoadingPatterns = false;
    private bool _isVisiblePatterns = false;
    private bool _isColorPickerLoaded = false;
    private HsvColorPicker? _ledColorChooser;
    private bool _isLoadingColorPicker = true;
    /// <summary>
    /// Null until the first cloud colour change. Each later change cancels the previous token, so
    /// only the last change inside the window is sent.
    /// </summary>
    private CancellationTokenSource? _colorDebounceCts;

    /// <summary>
    /// Setting Port looks up the device and wires it up at once. OnAppearing repeats the lookup,
    /// and InitDeviceModel's remove-then-add of handlers keeps the two calls from doubling
    /// subscriptions.
    /// </summary>
    public string Port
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

            InitDeviceModel(_deviceModel);
        }
    }

    public string LedBrightnessText
    {
        get => _ledBrightnessText;
        set
        {
            _ledBrightnessText = value;
            OnPropertyChanged(nameof(LedBrightnessText));
        }
    }

    /// <summary>
    /// The setter shows, hides and enables the stop button directly, so it has to run on the main
    /// thread; OnPlayPatternStatusChanged marshals for that reason.
    /// </summary>
    public bool IsPatternPlaying
    {
        get => _isPatternPlaying;
        set
        {
            _isPatternPlaying = value;
            BtnStopPattern.Opacity = _isPatternPlaying ? 1 : 0;
            BtnStopPattern.IsEnabled = _isPatternPlaying;
            OnPropertyChanged(nameof(IsPatternPlaying));
        }
    }

    public bool IsLoadingPatterns
    {
        get => _isLoadingPatterns;
        set
        {
            _isLoadingPatterns = value;
            OnPropertyChanged(nameof(IsLoadingPatterns));
        }
    }

    public ObservableCollection<DefaultPatternListItem> PatternList
    {
        get => _patternList;
        set
        {
            _patternList = value;
            OnPropertyChanged(nameof(PatternList));
        }
    }

    public bool IsVisiblePatterns
    {
        get => _isVisiblePatterns;
        set
        {
            _isVisiblePatterns = value;
            OnPropertyChanged(nameof(IsVisiblePatterns));
        }
    }

    public bool IsLoadingColorPicker
    {
        get => _isLoadingColorPicker;
        set
        {
            _isLoadingColorPicker = value;
            OnPropertyChanged(nameof(IsLoadingColorPicker));
        }
    }

    public bool IsColorPickerLoaded
    {
        get => _isColorPickerLoaded;
        set
        {
            _isColorPickerLoaded = value;
            OnPropertyChanged(nameof(IsColorPickerLoaded));
        }
    }

    /// <summary>
    /// The page is its own binding context, so the properties above raise their own change
    /// notifications for the XAML bindings.
    /// </summary>
    public LedPage()
    {
        InitializeComponent();
        BindingContext = this;
        this.Unloaded += OnPageUnloaded;
    }

    /// <summary>
    /// Only the picker's canvases are disconnected; the picker field is kept, so OnAppearing does
    /// not build a new picker when the page returns.
    /// </summary>
    private void OnPageUnloaded(object? sender, EventArgs e)
    {
        _ledColorChooser?.DisconnectCanvases();
    }

    /// <summary>
    /// Each appearance reads the device model again and reapplies its colour, brightness and
    /// pattern state. The picker and the pattern list are each built only once, after short delays
    /// so the page can render first.
    /// </summary>
    protected override void OnAppearing()
    {
        base.OnAppearing();

        // Lazy initialization - create color picker after page is visible
        if (_ledColorChooser == null)
        {
            // The picker is null until this posted work runs about 100 ms later. OnColorChanged
            // and SetColorPickerSilently both check for null. Until then, InitDeviceModel only
            // updates _currentColor, and the silent set below applies that colour once the picker exists.
            Task.Run(async () =>
            {
                await Task.Delay(100);
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    _ledColorChooser = new HsvColorPicker();
                    ColorPickerContainer.Children.Add(_ledColorChooser);
                    // Off-white for white, as in InitDeviceModel, or the picker will not draw it
                    SetColorPickerSilently(_currentColor.Equals(Colors.White) ? Color.FromRgb(254, 254, 254) : _currentColor);
                    _ledColorChooser.ColorChanged += OnColorChanged;
                    IsLoadingColorPicker = false;
                    IsColorPickerLoaded = true;
                });
            });
        }

        // Initialize pattern list asynchronously (but only once)
        if (!_patternListInitialized)
        {
            // The loading indicator shows and the list stays hidden until the posted work fills
            // PatternList about 500 ms later.
            IsLoadingPatterns = true;
            IsVisiblePatterns = false;
            _patternListInitialized = true;

            Task.Run(async () =>
            {
                await Task.Delay(500);
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    InitializePatternList();
                    IsLoadingPatterns = false;
                    IsVisiblePatterns = true;
                });
            });
        }
        else
        {
            // Pattern list already initialized, just make it visible
            IsVisiblePatterns = true;
        }

        if (_port != null)
        {
            _deviceModel = UserSettings.Instance.GetDeviceModel(_port);
            if (_deviceModel != null)
            {
                // Update unadjusted color from device model when page appears
                InitDeviceModel(_deviceModel);
            }
        }
    }

    /// <summary>
    /// Builds a new collection from a ToList snapshot of PatternListCommands.PatternList and skips
    /// entries whose value is null. Each item pairs the localized display name with the internal
    /// name and the pattern lines. The result is assigned to the bound property and also set
    /// directly as the flex layout's item source.
    /// </summary>
    private void InitializePatternList()
    {
        var newPatternList = new ObservableCollection<DefaultPatternListItem>();
        foreach (var pattern in PatternListCommands.PatternList.ToList())
        {
            if (pattern.Value != null)
            {
                // Get localized pattern name
                var localizedName = PatternNameHelper.GetLocalizedPatternName(pattern.Value.Name);
                newPatternList.Add(new DefaultPatternListItem(localizedName, pattern.Value.Name, pattern.Value.PatternLines));
            }
        }

        PatternList = newPatternList;
        BindableLayout.SetItemsSource(PatternsFlexLayout, _patternList);
    }

    /// <summary>
    /// Detaches device events so the model stops calling into a hidden page. It then cancels
    /// pending debounce and status-hide work and hides both status indicators.
    /// </summary>
    protected override void OnDisappearing()
    {
        base.OnDisappearing();

        if (_port != null)
        {
            _deviceModel = UserSettings.Instance.GetDeviceModel(_port);
            if (_deviceModel != null)
                DeInitDeviceModel(_deviceModel);
        }

        // Cancel debounce timer
        try
        {
            // Cancelling this token makes any pending debounced cloud send skip, because its
            // continuation checks IsCanceled before posting UpdateDeviceColor.
            _colorDebounceCts?.Cancel();
            _colorDebounceCts?.Dispose();
            _colorDebounceCts = null;

            // Cancel any pending status hide operations
            _statusHideCts.Cancel();
            // The source stays disposed but cancelled. A later ShowStatusWithAutoHide sees
            // IsCancellationRequested, skips Cancel, and replaces it with a new source, so status
            // messages still work after the page returns.
            _statusHideCts.Dispose();
        }
        catch (ObjectDisposedException)
        {
            // Already disposed, ignore
        }
        StatusView.SetProgressVisibility(false);
        StatusView.SetWarningVisibility(false);
    }

    private void OnColorChanged(object? sender, Color e)
    {
        try
        {
            // Example: SetColorPickerSilently runs at t=0 and the picker raises ColorChanged at
            // t=40 ms; 40 < 300, so the handler returns without sending. A real user change inside
            // those 300 ms is dropped the same way.
            if ((DateTime.Now - _lastProgrammaticUpdate).TotalMilliseconds < IgnoreWindowMs)
                return;

            if (_ledColorChooser != null)
            {
                // Update internal color immediately for UI responsiveness
                _currentColor = _ledColorChooser.SelectedColor.ToMauiColor();

                // For Cloud devices, debounce network calls to avoid overwhelming the service
                if (_deviceModel?.ConnectionType == ConnectionTypeEnum.Cloud)
                {
                    // Cancel previous debounce timer
                    _colorDebounceCts?.Cancel();
                    _colorDebounceCts = new CancellationTokenSource();
                    var token = _colorDebounceCts.Token;

                    // Wait before sending to avoid flooding from prism wheel dragging
                    _ = Task.Delay(IgnoreWindowMs, token).ContinueWith(t =>
                    {
                        if (!t.IsCanceled)
                        {
                            MainThread.BeginInvokeOnMainThread(() =>
                            {
                                UpdateDeviceColor();
                            });
                        }
                    }, TaskScheduler.Default);
                }
                else
                {
                    // For direct connection, update immediately
                    UpdateDeviceColor();
                }
            }
        }
        catch (Exception ex)
        {
            // Report unexpected errors for diagnostics but allow UI to continue
            SentryHelper.CaptureManualException(ex, "LED color change failed", showPopup: true, defaultAction: "continue");
        }
    }

    /// <summary>
    /// The time is stamped before the colour is set, so the ColorChanged event raised by the set
    /// falls inside the ignore window. If the picker is still null, only the stamp happens, and
    /// OnAppearing applies _currentColor once the picker exists.
    /// </summary>
    private void SetColorPickerSilently(Color color)
    {
        _lastProgrammaticUpdate = DateTime.Now;
        if (_ledColorChooser != null)
        {
            _ledColorChooser.SelectedColor = color.ToSKColor();
        }
    }

    /// <summary>
    /// Each preset button carries its colour as BackgroundColor. The picker is moved silently, then
    /// the colour is sent at once with no debounce, even for cloud devices.
    /// </summary>
    private void OnPresetColorClicked(object? sender, EventArgs e)
    {
        try
        {
            if (sender is not Button button)
                return;

            _currentColor = button.BackgroundColor;
            SetColorPickerSilently(_currentColor);

            UpdateDeviceColor();
            AnalyticsClient.Instance.FireAndForgetSendEvent("/LED", "solid-color-clicked", null);
        }
        catch (Exception ex)
        {
            // Report unexpected errors for diagnostics but allow UI to continue
            SentryHelper.CaptureManualException(ex, "LED preset color selection failed", showPopup: true, defaultAction: "continue");
        }
    }

    /// <summary>
    /// The label updates on every slider move. For non-cloud devices each value is sent; a null
    /// device model also passes this check, and UpdateDeviceColor then returns early.
    /// </summary>
    private void OnLedBrightnessChanged(object? sender, ValueChangedEventArgs e)
    {
        _ledBrightness = ((int)e.NewValue);
        LedBrightnessText = string.Format(AppResources.LED_BrightnessPercent, _ledBrightness);

        // For Cloud devices, don't send updates on every change to avoid spamming the service
        // Only send for direct connections or on drag complete
        if (_deviceModel?.ConnectionType != ConnectionTypeEnum.Cloud)
        {
            UpdateDeviceColor();
        }
    }

    /// <summary>
    /// Works with OnLedBrightnessChanged: cloud devices send once, when the drag ends. The
    /// analytics event fires for every connection type.
    /// </summary>
    private void OnLedBrightnessDragCompleted(object? sender, EventArgs e)
    {
        // Send the final brightness value to device/cloud
        if (_deviceModel?.ConnectionType == ConnectionTypeEnum.Cloud)
        {
            UpdateDeviceColor();
        }
        AnalyticsClient.Instance.FireAndForgetSendEvent("/LED", "led-brightness-changed", null);
    }

    private void OnPatternFlexItemTapped(object? sender, TappedEventArgs e)
    {
        try
        {
            // The tapped item arrives as the gesture parameter; any other parameter type is
            // ignored.
            if (e.Parameter is DefaultPatternListItem pattern)
            {
                PlayPattern(pattern);
                AnalyticsClient.Instance.FireAndForgetSendEvent("/LED", "pattern-play-clicked", null);
            }
        }
        catch (Exception ex)
        {
            // Report unexpected errors for diagnostics but allow UI to continue
            SentryHelper.CaptureManualException(ex, "LED pattern selection failed", showPopup: true, defaultAction: "continue");
        }
    }

    /// <summary>
    /// Relies on the item template's layout: a Border whose content is a Grid, and whose second
    /// child is a Border holding an Image. Any other layout only changes the stroke.
    /// </summary>
    private void OnPatternItemPointerEntered(object? sender, PointerEventArgs e)
    {
        // Highlight border on hover
        if (sender is Border border)
        {
            border.Stroke = new SolidColorBrush((Color)Application.Current.Resources["PrimaryPurple700"]);
            // Reveal play icon on hover
            if (border.Content is Grid grid && grid.Children.Count > 1)
            {
                // Play icon border is second child
                if (grid.Children[1] is Border overlayBorder)
                {
                    if (overlayBorder.Content is Image playIcon)
                    {
                        playIcon.Opacity = 1.0;
                    }
                }
            }
        }
    }

    private void OnPatternItemPointerExited(object? sender, PointerEventArgs e)
    {
        // Reset border and icon opacity when pointer leaves
        if (sender is Border border)
        {
            // The stroke is reset to Gray600 in the dark theme and Gray200 otherwise, and the play
            // icon is returned to 0.7 opacity.
            border.Stroke = new SolidColorBrush(Application.Current?.RequestedTheme == AppTheme.Dark
                ? (Color)Application.Current.Resources["Gray600"]
                : (Color)Application.Current.Resources["Gray200"]);
            if (border.Content is Grid grid && grid.Children.Count > 1)
            {
                // Play icon border is second child
                if (grid.Children[1] is Border overlayBorder)
                {
                    if (overlayBorder.Content is Image playIcon)
                    {
                        playIcon.Opacity = 0.7;
                    }
                }
            }
        }
    }

    /// <summary>
    /// This is async void, so callers cannot await it, and the outer catch reports anything the
    /// inner paths miss. A cloud device with an empty DeviceId falls through to the
    /// IsDeviceConnected check. On the cloud path the page is marked as playing once
    /// SendPatternAsync returns, without waiting for command completion.
    /// </summary>
    private async void PlayPattern(DefaultPatternListItem patternItem)
    {
        try
        {
            if (_deviceModel == null)
            {
                ShowStatusWithAutoHide(AppResources.Error_DeviceNotConnected, 2000);
                return;
            }

            // Use cloud API for cloud devices
            if (_deviceModel.ConnectionType == ConnectionTypeEnum.Cloud && !string.IsNullOrEmpty(_deviceModel.DeviceId))
            {
                try
                {
                    await Services.DeviceStatusService.Instance.SendPatternAsync(_deviceModel.DeviceId, patternItem.PatternLines);
                    // Don't wait for confirmation
                    ShowStatusWithAutoHide(string.Format(AppResources.LED_PatternActivated, patternItem.Name), 1500);
                    IsPatternPlaying = true;
                }
                catch (Exception)
                {
                    ShowStatusWithAutoHide(AppResources.Error_PatternPlayFailed, 2000);
                }
            }
            // Use local connection for local devices
            else if (_deviceModel.IsDeviceConnected)
            {
                _deviceModel.SetNewCustomPattern(patternItem.PatternLines);
                ShowStatusWithAutoHide(string.Format(AppResources.LED_PatternActivated, patternItem.Name), 1500);
                IsPatternPlaying = true;
            }
            else
            {
                ShowStatusWithAutoHide(AppResources.Error_DeviceNotConnected, 2000);
            }
        }
        catch (Exception ex)
        {
            SentryHelper.CaptureManualException(ex, "LED pattern play failed", showPopup: true, defaultAction: "continue");
            ShowStatusWithAutoHide(AppResources.Error_PatternPlayFailed, 2000);
        }
    }

    /// <summary>
    /// Stopping a pattern means sending the current solid colour again. UpdateDeviceColor is not
    /// awaited, so IsPatternPlaying is cleared straight away whether or not the send succeeds.
    /// </summary>
    private void OnStopPatternClicked(object? sender, EventArgs e)
    {
        try
        {
            UpdateDeviceColor();
            ShowStatusWithAutoHide(AppResources.LED_PatternStopped, 1500);
            AnalyticsClient.Instance.FireAndForgetSendEvent("/LED", "pattern-stopped-clicked", null);
            IsPatternPlaying = false;
        }
        catch (Exception ex)
        {
            // Report unexpected errors for diagnostics but allow UI to continue
            SentryHelper.CaptureManualException(ex, "LED pattern stop failed", showPopup: true, defaultAction: "continue");
        }
    }

    /// <summary>
    /// Each call replaces the token source, so only the newest message's timer can hide the view.
    /// Example: A is shown for 2000 ms, then B for 1500 ms at t=500. A's delay is cancelled, and B
    /// hides the view at t=2000. The cancelled Task.Delay throws TaskCanceledException, which the
    /// task catches.
    /// </summary>
    private void ShowStatusWithAutoHide(string message, int delayMs = 1500)
    {
        // Cancel any pending hide operation
        try
        {
            if (!_statusHideCts.IsCancellationRequested)
            {
                _statusHideCts.Cancel();
            }
        }
        catch (ObjectDisposedException)
        {
            // Already disposed, continue
        }
        _statusHideCts.Dispose();
        _statusHideCts = new CancellationTokenSource();

        StatusView.SetProgressMessage(message, true);

        var token = _statusHideCts.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(delayMs, token);
                if (!token.IsCancellationRequested)
                {
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        StatusView.SetProgressVisibility(false);
                    });
                }
            }
            catch (TaskCanceledException)
            {
                // Cancelled, do nothing
            }
        }, token);
    }

    /// <summary>
    /// This is the single place that sends colour and brightness. It is async void, so overlapping
    /// calls, for example from a slider, can run at the same time.
    /// </summary>
    private async void UpdateDeviceColor()
    {
        try
        {
            if (_deviceModel == null)
                return;

            // Brightness is stored on the model before any connection check, so it is kept even
            // when the send then fails or the device is disconnected.
            _deviceModel.LedBrightness = _ledBrightness;

            // Use cloud API for cloud devices
            if (_deviceModel.ConnectionType == ConnectionTypeEnum.Cloud)
            {
                if (string.IsNullOrEmpty(_deviceModel.DeviceId))
                {
                    ShowStatusWithAutoHide(AppResources.Led_DeviceIdNotFound, 2000);
                    return;
                }

                // Convert to hex color string with brightness adjustment
                int r1 = (int)(_currentColor.Red * 255);
                int g1 = (int)(_currentColor.Green * 255);
                int b1 = (int)(_currentColor.Blue * 255);

                // Apply brightness
                double brightnessMultiplier = _ledBrightness / 100.0;
                r1 = (int)(r1 * brightnessMultiplier);
                g1 = (int)(g1 * brightnessMultiplier);
                b1 = (int)(b1 * brightnessMultiplier);

                string colorHex = $"{r1:X2}{g1:X2}{b1:X2}";

                // This "sending" message shows for up to 3000 ms; the result message below
                // replaces it and resets the hide timer.
                ShowStatusWithAutoHide(AppResources.Led_SendingColorToCloud, 3000);

                try
                {
                    // Send command to cloud and wait for confirmation
                    var commandId = await Services.DeviceStatusService.Instance.SetSolidColorAsync(
                        _deviceModel.DeviceId,
                        colorHex,
                        127); // Enable all channels

                    var result = await Services.DeviceStatusService.Instance.WaitForCommandAsync(
                        commandId,
                        TimeSpan.FromSeconds(15)); // Cloud commands take longer

                    // A null result is reported as "timeout". Any status other than "completed"
                    // uses result.response as the message. The model's colours change only on a
                    // "completed" result, so a failed send leaves the last confirmed colour in
                    // place.
                    if (result != null && result.Value.status == "completed")
                    {
                        // Solid color now only updates when successfully sent to cloud
                        // Store unadjusted color (before brightness adjustment) for display
                        _deviceModel.UnadjustedColor = _currentColor;
                        // The model's Color holds the brightness-scaled value, while
                        // UnadjustedColor keeps the picker colour, which InitDeviceModel later
                        // reloads into the picker.
                        _deviceModel.Color = Color.FromRgb(r1, g1, b1);
                        _deviceModel.LedBits = 127;
                        ShowStatusWithAutoHide(AppResources.Led_ColorUpdated, 1500);
                    }
                    else
                    {
                        ShowStatusWithAutoHide(string.Format(AppResources.Led_Failed, result?.response ?? "timeout"), 2000);
                    }
                }
                catch (Exception ex)
                {
                    ShowStatusWithAutoHide(string.Format(AppResources.Led_Failed, ex.Message), 2000);
                }
            }
            else
            {
                // Direct connection
                if (!_deviceModel.IsDeviceConnected)
                {
                    ShowStatusWithAutoHide(AppResources.Error_DeviceNotConnected, 2000);
                    return;
                }

                // Store unadjusted color (before brightness adjustment) for display
                _deviceModel.SetLedColor(_currentColor);
                _deviceModel.LedBits = 127;
            }
        }
        catch (Exception ex)
        {
            SentryHelper.CaptureManualException(ex, "LED device color update failed");
            ShowStatusWithAutoHide(string.Format(AppResources.Led_Error, ex.Message), 2000);
        }
    }

    /// <summary>
    /// Loads the saved colour and brightness into the page and its controls, then subscribes to
    /// device events. If UnadjustedColor is null, _currentColor keeps its previous value, which is
    /// red on first use.
    /// </summary>
    private void InitDeviceModel(DeviceModel deviceModel)
    {
        if (deviceModel.UnadjustedColor != null)
        {
            _currentColor = deviceModel.UnadjustedColor;
            if (_currentColor.Equals(Colors.White))
            {
                // if white, change it to off-white or the color picker will not draw it
                SetColorPickerSilently(Color.FromRgb(254, 254, 254));
            }
            else
            {
                SetColorPickerSilently(_currentColor);
            }
        }

        _ledBrightness = deviceModel.LedBrightness;
        // When the value differs from the current one, setting the slider raises ValueChanged.
        // OnLedBrightnessChanged then runs and, for non-cloud devices, sends the colour.
        LedBrightnessSlider.Value = _ledBrightness;
        LedBrightnessText = string.Format(AppResources.LED_BrightnessPercent, _ledBrightness);

        // Removing each handler before adding it keeps exactly one subscription each, even though
        // both Port's setter and OnAppearing call this for the same model.
        deviceModel.ConnectionStateChanged -= ConnectionStateChanged;
        deviceModel.SolidColorReceived -= OnSolidColorReceived;
        deviceModel.PlayPatternStatusChanged -= OnPlayPatternStatusChanged;

        deviceModel.ConnectionStateChanged += ConnectionStateChanged;
        deviceModel.SolidColorReceived += OnSolidColorReceived;
        deviceModel.PlayPatternStatusChanged += OnPlayPatternStatusChanged;

        // Update pattern playing status
        IsPatternPlaying = deviceModel.IsPlayingPattern;
    }

    /// <summary>
    /// Removes the same three handlers that InitDeviceModel adds, so a hidden page receives no
    /// device callbacks.
    /// </summary>
    private void DeInitDeviceModel(DeviceModel deviceModel)
    {
        deviceModel.ConnectionStateChanged -= ConnectionStateChanged;
        deviceModel.SolidColorReceived -= OnSolidColorReceived;
        deviceModel.PlayPatternStatusChanged -= OnPlayPatternStatusChanged;
    }

    /// <summary>
    /// The announcement is made on every change. Only a disconnect (false) shows a warning, posted
    /// to the main thread; a reconnect adds no message here.
    /// </summary>
    private void ConnectionStateChanged(object? sender, bool data)
    {
        // Accessibility: announce connection state change
        if (_deviceModel != null)
            AccessibilityHelper.SafeAnnounce(_deviceModel.ConnectionText);

        if (!data)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                StatusView.SetWarningMessage(AppResources.Status_DeviceDisconnected);
            });
        }
    }

    /// <summary>
    /// Pattern status can arrive off the main thread, and the IsPatternPlaying setter changes the
    /// stop button, so the update is posted to the main thread.
    /// </summary>
    private void OnPlayPatternStatusChanged(object? sender, bool isPlaying)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            IsPatternPlaying = isPlaying;
        });
    }

    private void OnSolidColorReceived(object? sender, LedArgs e)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            _ = _deviceModel;
        });
    }
}
