/*
 * Settings page for the stored entry AppSettingsStorage.ColorCode, tied to a port number that
 * arrives as a Shell query parameter. The page binds to that entry only when its Port equals the
 * page's Port, checked on appearing and whenever storage reports that ColorCode changed. Handlers
 * edit the entry in place, and saving or deleting persists through
 * AppSettingsStorage.Instance.Save before routing back to ConfigurationPage.
 */
using ObnoZa.Storage;
using ObnoZa.ViewModels;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;

namespace ObnoZa.Pages;

[QueryProperty(nameof(Port), "port")]
[QueryProperty(nameof(AutoEnableCloudSync), "autoEnableCloudSync")]
public partial class DeviceSettings : ContentPage
{
    /// <summary>
    /// Filled from the "port" query parameter, compared with ColorCode.Port to decide binding, and
    /// written into the entry on save.
    /// </summary>
    public int Port { get; set; }
    public bool AutoEnableCloudSync { get; set; }

    public DeviceSettings()
	{
		InitializeComponent();

        AppSettingsStorage.Instance.PropertyChanged += (sender, args) =>
        {
            if (args.PropertyName == nameof(AppSettingsStorage.ColorCode))
            {
                if (Port == AppSettingsStorage.ColorCode.Port)
                {
                    this.BindingContext = AppSettingsStorage.ColorCode;
                }
            }
        };
    }

    protected override void OnAppearing()
    {
        if (Port == AppSettingsStorage.ColorCode.Port)
        {
            this.BindingContext = AppSettingsStorage.ColorCode;
        }

        // One-shot flag: it is cleared before the switch is toggled, so a later reappearance of
        // the page does not switch cloud sync on again.
        if (AutoEnableCloudSync)
        {
            AutoEnableCloudSync = false;
            CloudSyncSwitch.IsToggled = true;
        }
    }

    async void OnDeleteButtonClicked(object? sender, EventArgs e)
    {
        var answer = await DisplayAlert(AppResources.ConfirmDeletionTitle, AppResources.ConfirmDeletionOf + AppSettingsStorage.ColorCode.Name + "?", AppResources.Yes, AppResources.No);
        if (answer)
        {
            AppSettingsStorage.Instance.ColorCodes.Remove(AppSettingsStorage.ColorCode);
            AppSettingsStorage.Instance.Save();
            // The "///" prefix makes this an absolute Shell route, which replaces the navigation
            // stack rather than pushing onto it.
            await Shell.Current.GoToAsync("///" + nameof(ConfigurationPage));
        }
    }

    protected override bool OnBackButtonPressed()
    {
        // When leaving through the system back button, an entry that still has no Name is removed
        // and the removal is saved.
        if (AppSettingsStorage.ColorCode.Name == null)
        {
            AppSettingsStorage.Instance.ColorCodes.Remove(AppSettingsStorage.ColorCode);
            AppSettingsStorage.Instance.Save();
        }
        return base.OnBackButtonPressed();
    }

    async void OnBackClick(object? sender, EventArgs e)
	{
		await Shell.Current.GoToAsync("///" + nameof(ConfigurationPage));
	}

	void OnReconnectClick(object? sender, EventArgs e)
	{
		AppSettingsStorage.ColorCode.Reconnect();
	}

    void OnCloudSyncToggled(object? sender, ToggledEventArgs e)
    {
        AppSettingsStorage.ColorCode.EnableCloudSync = e.Value;
    }

    void OnShuffleClick(object? sender, EventArgs e)
    {
        int r = Random.Shared.Next(byte.MinValue, byte.MaxValue);
        int g = Random.Shared.Next(byte.MinValue, byte.MaxValue);
        int b = Random.Shared.Next(byte.MinValue, byte.MaxValue);

        AppSettingsStorage.ColorCode.Color = Color.FromRgb(r, g, b).ToHex();
    }

    void OnTriggerClick(object? sender, EventArgs e)
    {
        // The returned task is discarded, so the click handler does not wait for the test trigger
        // to finish.
        _ = AppSettingsStorage.ColorCode.TestTrigger();
    }

    void OnSaveClick(object? sender, EventArgs e)
    {
        ArgumentNullException.ThrowIfNull(Port);
        AppSettingsStorage.ColorCode.Port = Port;
        AppSettingsStorage.Instance.Save();
        OnBackClick(sender, e);
    }
}
