using CommunityToolkit.Maui.Views;
using ObnoZa.Plugins;
using System.Runtime.CompilerServices;
using MResources = global::ObnoZa.Resources;

namespace ObnoZa.Popups;

public sealed partial class PluginsContextMenuPopup : Popup
{
    #region Private Fields

    private readonly PluginInstance _pluginInstance;
    private readonly Action<string, PluginInstance> _optionSelectedCallback;
    private readonly Page _parentPage;
    private readonly Border _container;
    private bool _isAnimatingClose;

    #endregion

    #region Methods

    /// <summary>
    /// Gets the localized duration options based on the current culture.
    /// </summary>
    private string[] GetLocalizedDurationOptions()
    {
        return new[]
        {
            MResources.Strings.AppResources.Duration_15Sec,
            MResources.Strings.AppResources.Duration_30Sec,
            MResources.Strings.AppResources.Duration_1Min,
            MResources.Strings.AppResources.Duration_2Min,
            MResources.Strings.AppResources.Duration_5Min
        };
    }

    /// <summary>
    /// Initializes a new instance of the PluginsContextMenuPopup class.
    /// Sets up UI components and binds gesture recognizers for each menu item.
    /// </summary>
    /// <param name="pluginInstance">The plugin instance to configure</param>
    /// <param name="optionSelectedCallback">Callback invoked when user selects a menu option</param>
    /// <param name="parentPage">Parent page used for displaying the duration and icon color action sheets</param>
    public PluginsContextMenuPopup(PluginInstance pluginInstance, Action<string, PluginInstance> optionSelectedCallback, Page parentPage)
    {
        // Required to initialize variables and UI elements
        InitializeComponent();

        _pluginInstance = pluginInstance;
        _parentPage = parentPage;
        _optionSelectedCallback = optionSelectedCallback;

        // Initialize Duration Picker UI
        InitializeDurationPicker();

        // Get the container for animation
        _container = Content as Border;

        // Add animation on popup opened
        Opened += OnPopupOpened;

        // Initialize the toggle label based on current state
        ToggleMenuItemLabel.Text = _pluginInstance.IsEnabled ?
            MResources.Strings.AppResources.Plugins_ContextMenu_ExcludeFromPlaylist :
            MResources.Strings.AppResources.Plugins_ContextMenu_IncludeInPlaylist;

        // Populate duration picker with localized options
        foreach (string locItem in GetLocalizedDurationOptions())
        {
            DurationPicker.Items.Add(locItem);
        }
        // The index is passed through unchecked, so DurationIndex must lie in 0..4 to match the
        // five options; -1 leaves the picker with no selection.
        DurationPicker.SelectedIndex = _pluginInstance.DurationIndex;

        // Configure Menu
        ConfigureMenuItem.GestureRecognizers.Add(CreateTapGesture("Configure"));
        IconColorMenuItem.GestureRecognizers.Add(CreateIconColorTapGesture());
        // The action name is fixed here from the state at construction, so it pairs with the
        // toggle label chosen above; these action names stay English while the label is localized.
        ToggleMenuItem.GestureRecognizers.Add(CreateTapGesture(_pluginInstance.IsEnabled ? "Exclude from playlist" : "Include in playlist"));
        MoveUpMenuItem.GestureRecognizers.Add(CreateTapGesture("Move Up"));
        MoveDownMenuItem.GestureRecognizers.Add(CreateTapGesture("Move Down"));
        DeleteMenuItem.GestureRecognizers.Add(CreateTapGesture("Delete"));

        // Setting SelectedIndex above raises SelectedIndexChanged before this handler is
        // attached, so the initial selection never reports a change or closes the popup.
        DurationPicker.SelectedIndexChanged += async (_, _) =>
        {
            if (DurationPicker.SelectedIndex >= 0)
            {
                await AnimateCloseAsync();
                await CloseAsync();
                // The caller gets "Duration_" followed by the zero-based option index, e.g.
                // "Duration_2" for the third entry; it runs only after the popup has closed.
                _optionSelectedCallback.Invoke($"Duration_{DurationPicker.SelectedIndex}", _pluginInstance);
            }
        };
    }

    /// <summary>
    /// Animates the popup opening with slide and fade effects.
    /// </summary>
    private async void OnPopupOpened(object sender, EventArgs e)
    {
        try
        {
            if (_container != null)
            {
                // The border starts 250 units to the right, its own width, and fully transparent,
                // then slides in over 250 ms while fading in over 200 ms.
                _container.TranslationX = 250;
                _container.Opacity = 0;
                await Task.WhenAll(
                    _container.TranslateToAsync(0, 0, 250, Easing.CubicOut),
                    _container.FadeToAsync(1.0, 200)
                );
            }
        }
        catch (Exception)
        {
            // Animation failed, popup will appear normally
        }
    }

    /// <summary>
    /// Animates the popup closing with slide and fade effects.
    /// </summary>
    private async Task AnimateCloseAsync()
    {
        // The flag keeps a second tap during the slide-out from starting another close animation;
        // a second tap still goes on to close and invoke the callback again.
        if (_container != null && !_isAnimatingClose)
        {
            _isAnimatingClose = true;
            // Slide out to the right and fade simultaneously
            await Task.WhenAll(
                _container.TranslateToAsync(250, 0, 200, Easing.CubicIn),
                _container.FadeToAsync(0.0, 150)
            );
            // The flag is reset only after both animations complete; if one throws, it stays set
            // and later calls skip the animation.
            _isAnimatingClose = false;
        }
    }

    /// <summary>
    /// Creates a tap gesture recognizer that triggers a callback after closing the popup.
    /// </summary>
    /// <param name="actionName">The name of the action to invoke</param>
    /// <returns>Configured TapGestureRecognizer</returns>
    private TapGestureRecognizer CreateTapGesture(string actionName)
    {
        TapGestureRecognizer tapGestureRecognizer = new TapGestureRecognizer();
        tapGestureRecognizer.Tapped += async (_, _) =>
        {
            await AnimateCloseAsync();
            await CloseAsync();
            _optionSelectedCallback.Invoke(actionName, _pluginInstance);
        };
        return tapGestureRecognizer;
    }

    private async void OnDurationButtonClicked(object sender, TappedEventArgs e)
    {
        // Show an action sheet for selecting duration
        await ShowDurationPickerAsync();
        // Closing follows the action sheet, so a duration chosen there reaches the caller before
        // the popup closes, the reverse of the other menu items.
        await CloseAsync();
    }

    private async Task ShowDurationPickerAsync()
    {
        string[] localizedOptions = GetLocalizedDurationOptions();

        // Create action sheet with localized options
        string action = await _parentPage.DisplayActionSheetAsync(
            MResources.Strings.AppResources.Plugins_SelectDuration,
            MResources.Strings.AppResources.Button_Cancel,
            null,
            localizedOptions);

        // A null result from a dismissed sheet differs from Cancel but yields index -1 below, so
        // no callback is made.
        if (action != MResources.Strings.AppResources.Button_Cancel)
        {
            // Matching is by the localized text, so two options with equal translations would both
            // map to the first index.
            int selectedIndex = Array.IndexOf(localizedOptions, action);
            if (selectedIndex >= 0)
            {
                _optionSelectedCallback.Invoke($"Duration_{selectedIndex}", _pluginInstance);
            }
        }
    }

    /// <summary>
    /// The inline picker is always shown and the action-sheet button hidden, so
    /// OnDurationButtonClicked is reachable only if this visibility changes.
    /// </summary>
    private void InitializeDurationPicker()
    {
        DurationPicker.IsVisible = true;
        DurationButton.IsVisible = false;
    }

    private TapGestureRecognizer CreateIconColorTapGesture()
    {
        TapGestureRecognizer tapGestureRecognizer = new TapGestureRecognizer();
        tapGestureRecognizer.Tapped += async (_, _) =>
        {
            await ShowIconColorPickerAsync();
        };
        return tapGestureRecognizer;
    }

    /// <summary>
    /// A new dictionary is built on every access, so each lookup in ShowIconColorPickerAsync reads a new
    /// instance; duplicate translated colour names would throw when it is built.
    /// </summary>
    private static Dictionary<string, string> IconColorOptions => new Dictionary<string, string>
    {
        { MResources.Strings.AppResources.Color_Purple, "#7D2BC4" },
        { MResources.Strings.AppResources.Color_Blue, "#3A6CF6" },
        { MResources.Strings.AppResources.Color_Red, "#E02D2D" },
        { MResources.Strings.AppResources.Color_Orange, "#E0742D" },
        { MResources.Strings.AppResources.Color_Green, "#45E02D" },
        { MResources.Strings.AppResources.Color_DarkBlue, "#2D5DE0" },
        { MResources.Strings.AppResources.Color_Gray, "#4D4852" },
        { MResources.Strings.AppResources.Color_Black, "#131114" },
        { MResources.Strings.AppResources.Color_White, "#FFFFFF" }
    };

    private async Task ShowIconColorPickerAsync()
    {
        var options = IconColorOptions.Keys.ToArray();
        string action = await _parentPage.DisplayActionSheetAsync(
            MResources.Strings.AppResources.Plugins_SelectIconColor,
            MResources.Strings.AppResources.Button_Cancel,
            null,
            options);

        // Every path closes the popup; only a listed colour name invokes the callback, with
        // "IconColor_" plus its hex value, e.g. "IconColor_#E02D2D".
        if (action != null && action != MResources.Strings.AppResources.Button_Cancel && IconColorOptions.TryGetValue(action, out var hexColor))
        {
            await AnimateCloseAsync();
            await CloseAsync();
            _optionSelectedCallback.Invoke($"IconColor_{hexColor}", _pluginInstance);
        }
        else
        {
            await AnimateCloseAsync();
            await CloseAsync();
        }
    }

    #endregion
}
