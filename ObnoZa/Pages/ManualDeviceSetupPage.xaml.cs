using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using ObnoZa.Services;
using ObnoZa.Utils;
using ObnoZa.Model.DataModel;
using ObnoZa.Model.Enum;
using ObnoZa.Lib;

namespace ObnoZa.Pages;

public partial class ManualDeviceSetupPage : ContentPage, INotifyPropertyChanged
{
    private string _statusMessage = string.Empty;
    private string _errorMessage = string.Empty;
    private string _manualDeviceId = string.Empty;
    private bool _isLoading = false;

    public ManualDeviceSetupPage()
    {
        InitializeComponent();
        // The page is its own binding source, so the XAML bindings resolve to the properties
        // below.
        BindingContext = this;
        
        // CanExecute follows CanAddManualDevice. The IsLoading and ManualDeviceId setters call
        // ChangeCanExecute to refresh it.
        AddManualDeviceCommand = new Command(
            async () => await OnAddManualDeviceAsync(),
            () => CanAddManualDevice);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        set
        {
            _statusMessage = value;
            OnPropertyChanged();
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
            OnPropertyChanged(nameof(IsNotLoading));
            OnPropertyChanged(nameof(CanAddManualDevice));
            (AddManualDeviceCommand as Command)?.ChangeCanExecute();
        }
    }

    // Inverse of IsLoading used by XAML via Binding("IsNotLoading")
    public bool IsNotLoading => !_isLoading;

    public bool HasStatusMessage => !string.IsNullOrEmpty(StatusMessage);
    public bool HasErrorMessage => !string.IsNullOrEmpty(ErrorMessage);
    
    public string ManualDeviceId
    {
        get => _manualDeviceId;
        set
        {
            // Null becomes empty and input is upper-cased, so the duplicate lookup and the later
            // Trim never see null or mixed case.
            _manualDeviceId = value?.ToUpperInvariant() ?? string.Empty;
            OnPropertyChanged();
            OnPropertyChanged(nameof(CanAddManualDevice));
            (AddManualDeviceCommand as Command)?.ChangeCanExecute();
        }
    }

    public bool CanAddManualDevice => !string.IsNullOrEmpty(ManualDeviceId) && !IsLoading;

    public ICommand AddManualDeviceCommand { get; }

    private async void OnAddManualDeviceClicked(object sender, EventArgs e)
    {
        await OnAddManualDeviceAsync();
    }

    private async Task OnAddManualDeviceAsync()
    {
        try
        {
            IsLoading = true;
            ErrorMessage = string.Empty;
            StatusMessage = ObnoZa.Resources.Strings.AppResources.ManualSetup_StatusAdding;

            var deviceId = ManualDeviceId.Trim();
            
            // Queried from cloud, but use entered ID as fallback
            string deviceName = deviceId;

            // Check if device already exists
            var userSettings = UserSettings.Instance;
            // An existing ID ends the add here. The finally block still clears IsLoading.
            if (userSettings.GetDeviceModel(deviceId) != null)
            {
                ErrorMessage = ObnoZa.Resources.Strings.AppResources.ManualSetup_DeviceAlreadyExists;
                return;
            }

            // Query cloud for device information
            StatusMessage = ObnoZa.Resources.Strings.AppResources.ManualSetup_StatusCheckingCloud;
            
            // "unknown" doubles as a marker: the firmware query below runs only while it is still
            // this value, meaning the cloud status gave no version.
            string firmwareVersion = "unknown";
            string hardwareVersion = "unknown";
            string manufacturer = "Example Devices Ltd";
            bool deviceFound = false;
            bool isOnline = false;

            // No cloud failure stops the add. The device is still saved, using the entered ID as
            // its name and the defaults above.
            try
            {
                using var cloudClient = new ObnoZaCloudClient(ApiConfig.CloudApiBaseUrl, deviceId);
                var status = await cloudClient.GetDeviceStatusAsync();
                
                if (status != null)
                {
                    deviceFound = true;
                    // Use cloud data if available
                    if (!string.IsNullOrEmpty(status.DeviceName))
                    {
                        deviceName = status.DeviceName;
                    }
                    
                    if (!string.IsNullOrEmpty(status.FirmwareVersion))
                    {
                        firmwareVersion = status.FirmwareVersion;
                    }
                    
                    StatusMessage = string.Format(ObnoZa.Resources.Strings.AppResources.ManualSetup_DeviceFound, deviceName);
                }

                // Check if device is online (for LAN access). Some cloud responses may include an Online flag;
                // if not, perform a short polling check to detect recently reconnected devices.
                isOnline = status?.Online ?? false;
                // A null or offline status still gets a bounded wait, so a device the cloud did
                // not report can still end up marked online.
                if (!isOnline)
                {
                    // Poll for a short period to detect devices that just came online (non-blocking beyond timeout)
                    isOnline = await cloudClient.WaitForDeviceOnlineAsync(TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(2));
                }

                // If device is online and we don't have firmware version, query it
                if (isOnline && firmwareVersion == "unknown")
                {
                    // A failed firmware query is ignored so the device is still added, keeping
                    // "unknown".
                    try
                    {
                        // Send AT+GFV command via cloud
                        var fvResponse = await cloudClient.SendCustomCommandAsync("AT+GFV", 10, 5);
                        // A successful reply carries its text in ErrorMessage. Only text starting
                        // with "+FV:" is used, so "+FV: 1.2.3" becomes "1.2.3" and anything else
                        // leaves "unknown".
                        if (fvResponse.Success && !string.IsNullOrEmpty(fvResponse.ErrorMessage))
                        {
                            var raw = fvResponse.ErrorMessage.Trim();
                            if (raw.StartsWith("+FV:"))
                            {
                                firmwareVersion = raw.Substring(4).Trim(); // Remove "+FV:" prefix
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Firmware version query failed, continue with "unknown"
                    }
                }
                else if (!isOnline && !deviceFound)
                {
                    // Device is offline and not found in cloud
                    StatusMessage = ObnoZa.Resources.Strings.AppResources.ManualSetup_StatusNotFoundCloud;
                }
            }
            catch (Exception)
            {
                // Cloud query failed, continue with defaults
                StatusMessage = ObnoZa.Resources.Strings.AppResources.ManualSetup_StatusCouldNotCheckCloud;
            }

            // Create device model with cloud data (or defaults if cloud query failed)
            StatusMessage = ObnoZa.Resources.Strings.AppResources.ManualSetup_StatusSaving;
            
            var deviceModel = new ObnoZa.Model.DataModel.DeviceModel(
                deviceId,
                DeviceEnum.ObnoZaDevice,
                deviceName,
                null,
                ConnectionTypeEnum.Cloud, // Cloud type - will verify online status when subscribing
                "obnoza_device.png")
            {
                DeviceId = deviceId,
                Manufacturer = manufacturer,
                FirmwareVersion = firmwareVersion,
                HardwareVersion = hardwareVersion,
                Connected = isOnline // Set connected status based on cloud query
            };

            // Add to device list
            userSettings.DeviceList.Add(deviceModel);
            userSettings.SaveDeviceList();

            // Subscribe to device notifications and check status immediately
            // This will update connection type if device is actually online
            DeviceStatusService.Instance.SubscribeToDeviceAsync(deviceId);
            DeviceStatusService.Instance.CheckNow();

            // Remove default device if it exists (since we now have a manually added one)
            var defaultDevice = userSettings.DeviceList.FirstOrDefault(d => d.Type == DeviceEnum.Default);
            // The new device is added before this removal, so the saved list is never left without
            // a device. Only the first Default entry is removed.
            if (defaultDevice != null)
            {
                userSettings.DeviceList.Remove(defaultDevice);
                userSettings.SaveDeviceList();
            }

            StatusMessage = string.Format(ObnoZa.Resources.Strings.AppResources.ManualSetup_DeviceAddedSuccess, deviceName);
            if (deviceFound)
            {
                StatusMessage += ObnoZa.Resources.Strings.AppResources.ManualSetup_InfoFromCloud;
            }
            else
            {
                StatusMessage += ObnoZa.Resources.Strings.AppResources.ManualSetup_DefaultSettings;
            }

            // Navigate back to Settings page and select the newly added device
            var appShell = Shell.Current as AppShell;
            if (appShell != null)
            {
                // Selection is set before navigating so the device is already chosen when Settings
                // appears.
                appShell.SelectedDevice = deviceModel;
            }
            
            // The success message stays visible for two seconds. IsLoading stays true until then,
            // so the entry and button remain disabled.
            await Task.Delay(2000);
            await Shell.Current.GoToAsync("//Settings");
        }
        catch (Exception ex)
        {
            // Every failure, including save and navigation, is shown both inline and in an alert.
            // The progress text is cleared so only the error shows.
            ErrorMessage = string.Format(ObnoZa.Resources.Strings.AppResources.ManualSetup_FailedToAdd, ex.Message);
            StatusMessage = string.Empty;
            
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                await DisplayAlert(
                    ObnoZa.Resources.Strings.AppResources.Common_Error, 
                    string.Format(ObnoZa.Resources.Strings.AppResources.ManualSetup_ErrorAdding, ex.Message),
                    ObnoZa.Resources.Strings.AppResources.Button_OK);
            });
        }
        finally
        {
            // Runs on every path, including the duplicate early return, re-enabling input.
            IsLoading = false;
        }
    }

    public new event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Because the class lists INotifyPropertyChanged again, the interface maps to this event
    /// rather than the inherited one, so the notifications raised by these setters reach bindings
    /// that subscribe through the interface.
    /// </summary>
    protected new void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
