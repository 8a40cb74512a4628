namespace ObnoZa.Pages;

[QueryProperty(nameof(AutoDownload), "autoDownload")]
public partial class SettingsPage : ContentPage
{

}
