/*
 * Page whose buttons use Shell routes to open QR-code or shared-device setup, or to go back one
 * level.
 */
namespace ObnoZa.Pages;

public partial class DeviceSetupPage : ContentPage
{
    public DeviceSetupPage()
    {
        InitializeComponent();
        BindingContext = this;
    }

    private async void OnQrCodeSetupClicked(object sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("QrCodeSetup");
    }

    private async void OnSharedDeviceSetupClicked(object sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("SharedDeviceSetup");
    }

    private async void BackImageButtonOnPressed(object? sender, EventArgs e)
    {
        // This runs on Pressed, so the release is raised by hand before the page is left.
        if (sender is ImageButton button) button.SendReleased();
        // ".." pops one level off the Shell navigation stack.
        await Shell.Current.GoToAsync("..");
    }
}
