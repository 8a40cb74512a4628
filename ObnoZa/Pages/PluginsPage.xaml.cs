/*
 * Presents the plugin lists and playlist state that PluginManager holds for one device, chosen by
 * the "port" query parameter. Setting Port looks up the device model in user settings. OnAppearing
 * then starts a one-second timer that mirrors the manager's paused state and countdown into
 * bindable properties, and loads the integrations. The handlers pause a running playlist before
 * navigating to the configuration or interaction pages, and they create, remove, install and
 * uninstall plugins through the manager, reporting progress and failures in StatusView. The
 * visibility flags are computed from collection counts and re-raised whenever those collections
 * change.
 */
using CommunityToolkit.Maui.Extensions;
using Microsoft.Maui.Controls;
using ObnoZa.Controls;
using ObnoZa.Model.DataModel;
using ObnoZa.Plugins;
using ObnoZa.Popups;
using ObnoZa.Resources.Strings;
using ObnoZa.Utils;

namespace ObnoZa.Pages;

[QueryProperty(nameof(Port), "port")]
public partial class PluginsPage : ContentPage
{
    /// <summary>
    /// Defaults to false. InitializePluginsAsync sets and clears it on the main thread around
    /// loading.
    /// </summary>
    public static readonly BindableProperty IsLoadingIntegrationsProperty =
        BindableProperty.Create(nameof(IsLoadingIntegrations), typeof(bool), typeof(PluginsPage), false);

    /// <summary>
    /// Defaults to true, so the page shows a paused playlist until the manager's state is read.
    /// Each change raises IsPlaylistRunning, which is computed from this value and has no change
    /// notice of its own.
    /// </summary>
    public static readonly BindableProperty IsPlaylistPausedProperty =
        BindableProperty.Create(nameof(IsPlaylistPaused), typeof(bool), typeof(PluginsPage), true,
            propertyChanged: (b, _, _) => ((PluginsPage)b).OnPropertyChanged(nameof(IsPlaylistRunning)));

    /// <summary>
    /// Starts empty. OnCountdownTick fills it each second and clears it while no advance is
    /// pending.
    /// </summary>
    public static readonly BindableProperty NextItemCountdownTextProperty =
        BindableProperty.Create(nameof(NextItemCountdownText), typeof(string), typeof(PluginsPage), string.Empty);

    private string? _port;
    /// <summary>
    /// Null when no port is set, and InitializePluginsAsync then does nothing.
    /// </summary>
    private DeviceModel? _deviceModel;
    /// <summary>
    /// Created once and reused on later appearances. Only its Tick handler is attached and
    /// detached.
    /// </summary>
    private IDispatcherTimer? _countdownTimer;

    public PluginsPage()
    {
        InitializeComponent();
        // The plugins' hidden web views live in this page, and the interaction page borrows them.
        PluginManager.Instance.SetWebViewContainer(HiddenWebViewContainer);
        // The visibility flags read the collection counts, so they are re-raised on every change
        // to either collection.
        MyPlugins.CollectionChanged += (_, _) => OnInstancesChanged();
        AvailablePlugins.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(IsTemplatesVisible));
            OnPropertyChanged(nameof(IsNoTemplatesVisible));
        };
    }

    public string? Port
    {
        get => _port;
        set
        {
            _port = value;
            // A null port clears the device model, so the next appearance loads no integrations.
            _deviceModel = value == null ? null : UserSettings.Instance.GetDeviceModel(value);
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Returns the manager's own collection, so reordering it in HandleMenuOption reorders the
    /// manager's list.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<PluginInstance> MyPlugins => PluginManager.Instance.MyPlugins;

    public System.Collections.ObjectModel.ObservableCollection<PluginTemplate> AvailablePlugins => PluginManager.Instance.AvailablePlugins;

    public bool IsLoadingIntegrations
    {
        get => (bool)GetValue(IsLoadingIntegrationsProperty);
        set => SetValue(IsLoadingIntegrationsProperty, value);
    }

    public bool IsPlaylistPaused
    {
        get => (bool)GetValue(IsPlaylistPausedProperty);
        set => SetValue(IsPlaylistPausedProperty, value);
    }

    public bool IsPlaylistRunning => !IsPlaylistPaused;

    public string NextItemCountdownText
    {
        get => (string)GetValue(NextItemCountdownTextProperty);
        set => SetValue(NextItemCountdownTextProperty, value);
    }

    /// <summary>
    /// Each pair is complementary, so exactly one flag of a pair is true: an empty list gives
    /// IsNoTemplatesVisible true and IsTemplatesVisible false.
    /// </summary>
    public bool IsTemplatesVisible => AvailablePlugins.Count > 0;

    public bool IsNoTemplatesVisible => !IsTemplatesVisible;

    public bool IsInstancesVisible => MyPlugins.Count > 0;

    public bool IsNoInstancesVisible => !IsInstancesVisible;

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Runs before the timer starts and before loading, so both see the manager already reset.
        PluginManager.Instance.AllPluginsDeactivated = false;
        PluginManager.Instance.ResumeAfterConfiguration();

        // The ??= keeps one timer per page. Tick is attached on each appearing and detached in
        // OnDisappearing, so a single handler is active per visible period.
        _countdownTimer ??= Dispatcher.CreateTimer();
        _countdownTimer.Interval = TimeSpan.FromSeconds(1);
        _countdownTimer.Tick += OnCountdownTick;
        _countdownTimer.Start();

        // Awaited last, so the countdown is already ticking while integrations load.
        await InitializePluginsAsync();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // The timer is null only if the page disappears before it ever appeared.
        if (_countdownTimer != null)
        {
            _countdownTimer.Stop();
            _countdownTimer.Tick -= OnCountdownTick;
        }
    }

    private void OnCountdownTick(object? sender, EventArgs e)
    {
        // Polls the manager, because the page has no change event from it. For example, 12 seconds
        // left gives the localized label, a colon and "12", and a null value clears the text.
        IsPlaylistPaused = PluginManager.Instance.IsPlaylistPaused;
        NextItemCountdownText = PluginManager.Instance.PlaylistSecondsUntilNextAdvance is int seconds
            ? $"{AppResources.Plugins_NextItemInSeconds}: {seconds}"
            : string.Empty;
    }

    private void OnInstancesChanged()
    {
        OnPropertyChanged(nameof(IsInstancesVisible));
        OnPropertyChanged(nameof(IsNoInstancesVisible));
    }

    /// <summary>Resumes what played on this device before, once it is connected again.</summary>
    private async Task TryRestorePlaybackAsync()
    {
        // Only a successful restore reads the flag back. Otherwise the value already set by the
        // caller stays.
        if (await PluginManager.Instance.TryRestorePlaybackAsync())
            IsPlaylistPaused = PluginManager.Instance.IsPlaylistPaused;
    }

    /// <summary>A running playlist waits while the instance is configured and goes on afterwards.</summary>
    private async Task ConfigurePluginInstance(PluginInstance instance)
    {
        try
        {
            // Only a running playlist is paused and marked as paused by configuration. A playlist
            // that was already paused is left unmarked.
            if (!PluginManager.Instance.IsPlaylistPaused)
            {
                PluginManager.Instance.PausePlaylist();
                PluginManager.Instance.ConfigurationPausedPlaylist = true;
                IsPlaylistPaused = true;
            }

            // The port goes along so the configuration page works on the same device.
            await Shell.Current.GoToAsync("PluginConfig", new ShellNavigationQueryParameters
            {
                { "pluginId", instance.Id },
                { "port", _port }
            });
        }
        catch (Exception ex)
        {
            SentryHelper.CaptureManualException(ex, "Plugin configuration open failed", false, "continue");
            StatusView.SetWarningMessage(AppResources.Plugin_ErrorOpeningConfiguration, true, false);
        }
    }

    private async void OnPluginInstanceTapped(object? sender, TappedEventArgs e)
    {
        if ((sender as BindableObject)?.BindingContext is not PluginInstance instance)
            return;

        // The playlist stops while one plugin is shown, and the page resumes it on the way back.
        var wasPlaylistRunning = !PluginManager.Instance.IsPlaylistPaused;
        if (wasPlaylistRunning)
        {
            PluginManager.Instance.PausePlaylist();
            IsPlaylistPaused = true;
        }

        // Unlike configuration, the earlier running state travels as a query parameter rather than
        // as a flag on the manager.
        await Shell.Current.GoToAsync("PluginInteraction", new ShellNavigationQueryParameters
        {
            { "pluginId", instance.Id },
            { "wasPlaylistRunning", wasPlaylistRunning }
        });
    }

    private async void OnPluginMoreOptionsClicked(object? sender, EventArgs e)
    {
        // The popup calls back with (option, item), and the lambda swaps them into
        // HandleMenuOption's (instance, option) order.
        if (sender is ImageButton { CommandParameter: PluginInstance instance })
            await this.ShowPopupAsync(new PluginsContextMenuPopup(instance, (option, item) => HandleMenuOption(item, option), this));
    }

    private async void OnPluginTemplateItemInstallClicked(object? sender, EventArgs e)
    {
        if ((sender as BindableObject)?.BindingContext is not PluginTemplate template)
            return;

        var name = await DisplayPromptAsync(AppResources.Popup_AddPlugin, AppResources.Popup_EnterPluginName,
            placeholder: AppResources.Popup_PluginName, initialValue: template.Name);
        // Cancel gives null and returns silently, while blank text shows a warning. The accepted
        // name is trimmed before the instance is created.
        if (name == null)
            return;
        if (string.IsNullOrWhiteSpace(name))
        {
            StatusView.SetWarningMessage(AppResources.Plugin_PleaseEnterName, true, false);
            return;
        }

        try
        {
            StatusView.SetProgressMessage(AppResources.Plugin_CreatingInstance, true, true);
            await PluginManager.Instance.CreatePluginInstance(template, name.Trim());
            StatusView.SetProgressVisibility(false);
            // Selects the first tab once the instance exists.
            pluginTabView.SelectedTab = pluginTabView.Tabs[0];
        }
        catch (Exception ex)
        {
            SentryHelper.CaptureManualException(ex, "Plugin instance creation failed", false, "continue");
            StatusView.SetWarningMessage(AppResources.Plugin_ErrorAdding, true, false);
        }
    }

    private async void OnPluginTemplateSecondaryTapped(object? sender, TappedEventArgs e)
    {
        // Only custom templates open this menu. Any other template returns before a popup is
        // built.
        if ((sender as BindableObject)?.BindingContext is not PluginTemplate { IsCustom: true } template)
            return;

        var popup = new PluginTemplateContextMenuPopup(template);
        // The handler is attached before the popup is shown, so a choice made in it reaches
        // UninstallPluginAsync.
        popup.UninstallSelected += async (_, selected) => await UninstallPluginAsync(selected);
        await this.ShowPopupAsync(popup);
    }

    /// <summary>Removes the plugin's instances, then the plugin itself.</summary>
    private async Task UninstallPluginAsync(PluginTemplate template)
    {
        // ToList takes a snapshot, because each removal below changes MyPlugins, which a lazy
        // query would still be reading.
        var instances = MyPlugins.Where(i => i.TemplateId == template.Id).ToList();
        // The confirmation text depends on whether any instances will be removed along with the
        // plugin.
        var confirmed = await DisplayAlertAsync(AppResources.Plugins_UninstallTitle,
            instances.Count > 0 ? AppResources.Plugins_UninstallConfirm : AppResources.Plugins_UninstallConfirmNoInstances,
            AppResources.Plugins_UninstallButton, AppResources.Button_Cancel);
        if (!confirmed)
            return;

        // Instances are removed first, then the package. Templates are reloaded only when the
        // uninstall reports success.
        StatusView.SetProgressMessage(AppResources.Plugins_UninstallProgress, true, true);
        foreach (var instance in instances)
            await PluginManager.Instance.RemovePluginInstance(instance);

        var result = await PluginManager.Instance.InstallationService.UninstallAsync(template.Id);
        if (result.Success)
        {
            await PluginManager.Instance.ReloadTemplatesAsync();
            StatusView.SetSuccessMessage(AppResources.Plugins_UninstallSuccess, true);
        }
        else
        {
            StatusView.SetWarningMessage($"{AppResources.Plugins_UninstallFailed} {result.ErrorMessage}", true, false);
        }
    }

    private async void OnInstallZipClicked(object? sender, EventArgs e)
    {
        var file = await FilePicker.Default.PickAsync(new PickOptions { PickerTitle = AppResources.Plugins_InstallZipPickerTitle });
        if (file == null)
            return;

        var extension = Path.GetExtension(file.FullPath);
        // Only the file name's extension is checked, and case is ignored, so "pack.ZIP" passes, as
        // does the bundle extension.
        if (!extension.Equals(".zip", StringComparison.OrdinalIgnoreCase)
            && !extension.Equals(PluginInstallationService.BundleExtension, StringComparison.OrdinalIgnoreCase))
        {
            StatusView.SetWarningMessage(AppResources.Plugins_InstallZipNotZip, true, false);
            return;
        }

        var installation = PluginManager.Instance.InstallationService;
        var preview = await installation.InspectAsync(file.FullPath);
        // Stays false unless the popup raises InstallDecision with true, so closing the popup any
        // other way cancels the install.
        var install = false;
        var popup = new InstallPluginPopup(preview);
        popup.InstallDecision += (_, decision) => install = decision;
        await this.ShowPopupAsync(popup);
        if (!install)
            return;

        StatusView.SetProgressMessage(AppResources.Plugins_InstallProgress, true, true);
        var result = await installation.InstallAsync(preview);
        if (result.Success)
        {
            await PluginManager.Instance.ReloadTemplatesAsync();
            StatusView.SetSuccessMessage(AppResources.Plugins_InstallSuccess, true);
        }
        else
        {
            StatusView.SetWarningMessage($"{AppResources.Plugins_InstallFailed} {result.ErrorMessage}", true, false);
        }
    }

    private async void OnPlaylistButtonClicked(object? sender, EventArgs e)
    {
        try
        {
            await PluginManager.Instance.StartPlaylist();
            // The flag is read back from the manager rather than assumed, since StartPlaylist may
            // leave the playlist paused.
            IsPlaylistPaused = PluginManager.Instance.IsPlaylistPaused;
        }
        catch (Exception ex)
        {
            SentryHelper.CaptureManualException(ex, "Playlist start failed", false, "continue");
            StatusView.SetWarningMessage(AppResources.Plugin_ErrorStartingPlaylist, true, false);
        }
    }

    private void OnStopPlaylistButtonClicked(object? sender, EventArgs e)
    {
        try
        {
            PluginManager.Instance.PausePlaylist();
            // The countdown is cleared at once instead of waiting for the next tick.
            IsPlaylistPaused = true;
            NextItemCountdownText = string.Empty;
        }
        catch (Exception ex)
        {
            SentryHelper.CaptureManualException(ex, "Playlist pause failed", false, "continue");
            StatusView.SetWarningMessage(AppResources.Plugin_ErrorPausingPlaylist, true, false);
        }
    }

    private void OnGoToAddIntegrationsTabClicked(object? sender, EventArgs e)
    {
        // Tabs[^1] selects the last tab, the opposite end from the first tab chosen after an add.
        pluginTabView.SelectedTab = pluginTabView.Tabs[^1];
    }

    private void OnSelectedTabChanged(object? sender, TabItemView e)
    {
        // Re-raises the instance visibility flags on every tab switch.
        OnInstancesChanged();
    }

    private void CloseBrowserPanel(object? sender, EventArgs e)
    {
        // The panel is hidden before the manager is told it closed.
        BrowserPanel.IsVisible = false;
        PluginManager.Instance.HandleBrowserPanelClosed();
    }
}
