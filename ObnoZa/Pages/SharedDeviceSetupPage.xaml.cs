/*
 * Lets the user add a device that someone else shared, either by pasting a share link or through a
 * scan button, which only shows a not-supported alert. A pasted link goes to
 * ProcessSharedDeviceQrCode, which parses it, imports it through SharedDeviceImporter and turns
 * each import result into an error message or, on success, a toast and navigation. The page is its
 * own binding source, and the loading flag and the two message texts drive bound controls through
 * the derived Is/Has properties.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using ObnoZa.Resources.Strings;
using ObnoZa.Services;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;

namespace ObnoZa.Pages;

public partial class SharedDeviceSetupPage : ContentPage, INotifyPropertyChanged
{
    private string _statusMessage = string.Empty;
    private string _errorMessage = string.Empty;
    private bool _isLoading = false;

    public SharedDeviceSetupPage()
    {
        InitializeComponent();
        // Bindings in the XAML resolve against the properties below.
        BindingContext = this;
    }

    public string StatusMessage
    {
        get => _statusMessage;
        set
        {
            _statusMessage = value;
            OnPropertyChanged();
            // HasStatusMessage is derived from this text, so it must be announced too, or bound
            // visibility would stay stale.
            OnPropertyChanged(nameof(HasStatusMessage));
        }
    }

    public string ErrorMessage
    {
        get => _errorMessage;
        set
        {
            _errorMessage = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasErrorMessage));
        }
    }

    public bool IsLoading
    {
        get => _isLoading;
        set
        {
            _isLoading = value;
            OnPropertyChanged();
            // Bound controls that use IsNotLoading only refresh because this second notification
            // is raised.
            OnPropertyChanged(nameof(IsNotLoading));
        }
    }

    public bool IsNotLoading => !_isLoading;
    public bool HasStatusMessage => !string.IsNullOrEmpty(StatusMessage);
    public bool HasErrorMessage => !string.IsNullOrEmpty(ErrorMessage);

    private async void OnScanSharedDeviceClicked(object sender, EventArgs e)
    {
        await ScanQrCodeAsync(ProcessSharedDeviceQrCode, AppResources.SharedSetup_ScanTitle, AppResources.SharedSetup_ScanInstruction);
    }

    private async void OnAddSharedLinkClicked(object? sender, EventArgs e)
    {
        string? raw = ShareLinkEntry.Text?.Trim();
        // Checking here reports the link-format message for a bad paste instead of the QR-format
        // one; the parsed value is thrown away and parsed again downstream.
        if (string.IsNullOrEmpty(raw) || !SharedDeviceImporter.TryParseShareQr(raw, out _))
        {
            ErrorMessage = AppResources.SharedSetup_InvalidLinkFormat;
            return;
        }

        await ProcessSharedDeviceQrCode(raw);
    }

    private async Task ScanQrCodeAsync(Func<string, Task> processQrCode, string title, string instructionText)
    {
        // The callback, title and instruction arguments are not used; the user only sees this
        // alert.
        await DisplayAlertAsync(AppResources.SharedSetup_NotSupportedTitle, AppResources.SharedSetup_NotSupportedMessage, AppResources.Button_OK);
    }

    private async Task ProcessSharedDeviceQrCode(string qrCode)
    {
        try
        {
            // A parse failure returns before IsLoading is set, and the finally block still runs.
            if (!SharedDeviceImporter.TryParseShareQr(qrCode, out SharedDeviceImporter.ParsedShare share))
            {
                ErrorMessage = AppResources.SharedSetup_InvalidQrFormat;
                return;
            }

            IsLoading = true;
            StatusMessage = AppResources.SharedSetup_StatusAdding;

            // A null or empty name falls back to the id, so a share with no name shows its
            // DeviceId in the toast.
            string displayName = string.IsNullOrEmpty(share.DeviceName) ? share.DeviceId : share.DeviceName;
            SharedDeviceImporter.ImportResult result = await SharedDeviceImporter.ImportAsync(share);

            switch (result)
            {
                case SharedDeviceImporter.ImportResult.Added:
                    ErrorMessage = string.Empty;
                    await Toast.Make(string.Format(AppResources.SharedSetup_DeviceAddedSuccess, displayName), ToastDuration.Short, 14).Show();
                    // An AppShell host gets its own post-add navigation; any other shell goes to
                    // the absolute Designs route.
                    if (Shell.Current is AppShell appShell)
                    {
                        await appShell.NavigateAfterDeviceAddedAsync(ownerCanManage: true);
                    }
                    else
                    {
                        await Shell.Current.GoToAsync("//Designs");
                    }

                    break;
                case SharedDeviceImporter.ImportResult.AlreadyExists:
                    ErrorMessage = AppResources.SharedSetup_DeviceAlreadyExists;
                    StatusMessage = string.Empty;
                    break;
                case SharedDeviceImporter.ImportResult.Invalid:
                    ErrorMessage = AppResources.SharedSetup_DeviceIdMissing;
                    StatusMessage = string.Empty;
                    break;
                case SharedDeviceImporter.ImportResult.OutdatedShareLink:
                    ErrorMessage = AppResources.SharedSetup_OutdatedShareLink;
                    StatusMessage = string.Empty;
                    break;
                case SharedDeviceImporter.ImportResult.Unauthorized:
                    ErrorMessage = AppResources.SharedSetup_ClaimFailed;
                    StatusMessage = string.Empty;
                    break;
                default:
                    // Unrecognised results fill the message's placeholder with an empty string,
                    // whereas the catch block supplies the exception text.
                    ErrorMessage = string.Format(AppResources.SharedSetup_ErrorAddingDevice, string.Empty);
                    StatusMessage = string.Empty;
                    break;
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = string.Format(AppResources.SharedSetup_ErrorAddingDevice, ex.Message);
        }
        finally
        {
            // Runs on every exit, including early returns and exceptions, so controls bound to
            // IsNotLoading are enabled again.
            IsLoading = false;
        }
    }

    /// <summary>
    /// Because the class lists INotifyPropertyChanged again, the interface maps to this event,
    /// which hides the inherited one, and OnPropertyChanged raises it.
    /// </summary>
    public new event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private async void BackImageButtonOnPressed(object? sender, EventArgs e)
    {
        if (sender is ImageButton button)
        {
            // The handler runs on press, so the button is released by hand before the page
            // navigates away.
            button.SendReleased();
        }

        // ".." goes back one level in the Shell navigation stack.
        await Shell.Current.GoToAsync("..");
    }
}
