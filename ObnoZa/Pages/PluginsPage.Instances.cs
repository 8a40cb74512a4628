/*
 * Loads plugin state for the page and handles actions on individual plugin instances.
 * InitializePluginsAsync initializes the shared PluginManager for the current device model and
 * restores playback. It then raises change notifications on the main thread so the bindings reread
 * the lists and visibility flags. HandleMenuOption turns menu option strings into edits, and most
 * edits are saved through SavePluginInstances. OnPluginDeleteClicked asks for confirmation, then
 * removes the instance the same way the Delete menu option does.
 */
using ObnoZa.Plugins;
using ObnoZa.Resources.Strings;
using ObnoZa.Utils;
using ObnoZa.Utils.Analytics;
using Microsoft.Maui.ApplicationModel;

namespace ObnoZa.Pages;

public partial class PluginsPage : ContentPage
{
    #region Lifecycle

    /// <summary>
    /// Does nothing when _deviceModel is null, so no loading indicator appears and the manager is
    /// not initialized.
    /// </summary>
    private async Task InitializePluginsAsync()
    {
        if (_deviceModel != null)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                if (!IsLoadingIntegrations)
                {
                    IsLoadingIntegrations = true;
                }
            });

            try
            {
                await PluginManager.Instance.Initialize(_deviceModel);
                // Copies the paused state from the manager once initialization finishes and before
                // playback is restored.
                IsPlaylistPaused = PluginManager.Instance.IsPlaylistPaused;
                await TryRestorePlaybackAsync();

                // Notifications are raised only after initialization, so the bindings read the
                // populated collections.
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    IsLoadingIntegrations = false;
                    OnPropertyChanged(nameof(AvailablePlugins));
                    OnPropertyChanged(nameof(MyPlugins));
                    OnPropertyChanged(nameof(IsNoTemplatesVisible));
                    OnPropertyChanged(nameof(IsTemplatesVisible));
                    OnPropertyChanged(nameof(IsNoInstancesVisible));
                    OnPropertyChanged(nameof(IsInstancesVisible));
                });
            }
            catch (Exception ex)
            {
                // Failures are logged and shown as a warning rather than rethrown, and the loading
                // flag is cleared here too so the indicator does not stay on.
                SentryHelper.CaptureManualException(ex, "Plugin initialization failed", false, "continue");
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    IsLoadingIntegrations = false;
                    StatusView.SetWarningMessage(AppResources.Plugin_ErrorInitializing, true, false);
                });
            }
        }
    }

    #endregion

    #region Plugin Instance Handling

    /// <summary>
    /// Options with a prefix are checked first and return early, which means they never reach the
    /// analytics event at the end. Fixed labels go through the switch. An unknown label changes
    /// nothing but is still reported.
    /// </summary>
    private async void HandleMenuOption(PluginInstance instance, string option)
    {
        // Handle duration changes
        if (option.StartsWith("Duration_"))
        {
            // For example, "Duration_3" stores index 3. A non-numeric suffix is ignored, and the
            // method still returns.
            if (int.TryParse(option.Substring("Duration_".Length), out int durationIndex))
            {
                instance.DurationIndex = durationIndex;
                PluginManager.Instance.SavePluginInstances();
            }
            return;
        }

        // Handle color changes
        if (option.StartsWith("IconColor_"))
        {
            // Everything after the prefix is stored unchecked, so "IconColor_#FF0000" stores
            // "#FF0000". MyPlugins is renotified so the icon picks up the new color.
            var colorHex = option.Substring("IconColor_".Length);
            instance.IconBackgroundColor = colorHex;
            PluginManager.Instance.SavePluginInstances();
            OnPropertyChanged(nameof(MyPlugins));
            return;
        }

        switch (option)
        {
            case "Configure":
                await ConfigurePluginInstance(instance);
                break;

            case "Exclude from playlist":
            case "Include in playlist":
                // Both labels toggle the same flag, so the label shown only reflects the current
                // state.
                instance.IsEnabled = !instance.IsEnabled;
                PluginManager.Instance.SavePluginInstances();
                break;

            case "Move Up":
                {
                    var idxUp = MyPlugins.IndexOf(instance);
                    // The check idxUp > 0 leaves the first item in place and skips an instance
                    // that is not in the list (index -1).
                    if (idxUp > 0)
                    {
                        // Every Order is rewritten to match its position. For example, moving
                        // index 2 up in a list of four gives orders 0 to 3, with the two moved
                        // items swapped.
                        MyPlugins.Move(idxUp, idxUp - 1);
                        // Update Order for all items
                        for (int i = 0; i < MyPlugins.Count; i++)
                            MyPlugins[i].Order = i;
                        PluginManager.Instance.SavePluginInstances();
                    }
                }
                break;

            case "Move Down":
                {
                    var idxDown = MyPlugins.IndexOf(instance);
                    // The last item stays where it is.
                    if (idxDown < MyPlugins.Count - 1)
                    {
                        MyPlugins.Move(idxDown, idxDown + 1);
                        // Update Order for all items
                        for (int i = 0; i < MyPlugins.Count; i++)
                            MyPlugins[i].Order = i;
                        PluginManager.Instance.SavePluginInstances();
                    }
                }
                break;

            case "Delete":
                try
                {
                    StatusView.SetProgressMessage(AppResources.Plugin_RemovingInstance, true, true);
                    await PluginManager.Instance.RemovePluginInstance(instance);
                    OnPropertyChanged(nameof(MyPlugins));
                    OnPropertyChanged(nameof(IsNoInstancesVisible));
                    OnPropertyChanged(nameof(IsInstancesVisible));
                    StatusView.SetProgressVisibility(false);
                }
                catch (Exception ex)
                {
                    SentryHelper.CaptureManualException(ex, "Plugin instance deletion failed", true, "continue");
                    StatusView.SetWarningMessage(string.Format(AppResources.Plugin_ErrorDeleting, ex.Message), true, false);
                }
                break;
        }
        // The label is turned into a slug, so "Move Up" sends "menu-option-move-up-selected".
        AnalyticsClient.Instance.FireAndForgetSendEvent("/Integrations",
                       $"menu-option-{option.ToLower().Replace(" ", "-")}-selected");
    }

    private async void OnPluginDeleteClicked(object? sender, EventArgs e)
    {
        // Reacts only when the sender is an ImageButton whose CommandParameter is a
        // PluginInstance. Any other sender is ignored.
        if (sender is ImageButton button &&
            button.CommandParameter is PluginInstance instance)
        {
            var confirmed = await DisplayAlertAsync(
                AppResources.Plugin_DeleteTitle,
                string.Format(AppResources.Confirm_DeletePlugin, instance.Name),
                AppResources.Button_Delete,
                AppResources.Button_Cancel);

            // If the user cancels, the method returns without changing anything.
            if (!confirmed)
                return;

            try
            {
                StatusView.SetProgressMessage(AppResources.Plugin_RemovingInstance, true, true);
                await PluginManager.Instance.RemovePluginInstance(instance);
                OnPropertyChanged(nameof(MyPlugins));
                OnPropertyChanged(nameof(IsNoInstancesVisible));
                OnPropertyChanged(nameof(IsInstancesVisible));
                // The progress message is hidden only on success. On failure, the warning is shown
                // instead.
                StatusView.SetProgressVisibility(false);
            }
            catch (Exception ex)
            {
                SentryHelper.CaptureManualException(ex, "Plugin instance deletion failed", true, "continue");
                StatusView.SetWarningMessage(string.Format(AppResources.Plugin_ErrorDeleting, ex.Message), true, false);
            }
        }
    }

    #endregion
}
