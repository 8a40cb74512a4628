using System.Collections.ObjectModel;
using CommunityToolkit.Maui.Views;
using ObnoZa.Model.DataModel;
using ObnoZa.Utils;

namespace ObnoZa.Popups;

/// <summary>
/// Popup displaying the list of available ObnoZa devices for selection.
/// </summary>
public partial class DeviceNavPopup : Popup
{
    /// <summary>
    /// Height of each device item in pixels.
    /// </summary>
    private const double ItemHeight = 56;
    
    /// <summary>
    /// Raised when a device is selected. Provides the selected device model.
    /// </summary>
    public event EventHandler<DeviceModel>? SelectedDeviceModel;

    /// <summary>
    /// Constructor - initializes the popup with a list of devices.
    /// </summary>
    public DeviceNavPopup(ObservableCollection<DeviceModel> devices)
    {
        InitializeComponent();

        // OrderByDescending is a stable sort, so connected devices (true) come first and each
        // group keeps its original order. ToList takes a snapshot, so later changes to the
        // collection do not reach the list.
        var sortedDevices = devices.OrderByDescending(d => d.Connected).ToList();
        DeviceListView.ItemsSource = sortedDevices;
        
        CalculatePopupHeight(devices.Count);
    }

    /// <summary>
    /// Calculates and sets the popup height based on the number of devices.
    /// </summary>
    private void CalculatePopupHeight(int deviceCount)
    {
        // ItemHeight 56 matches the row template: 55 for the content plus 1 for the divider.
        // Example: 5 devices give 280.
        double requiredHeight = deviceCount * ItemHeight;
        double maxHeight = GetMaxHeight();
        
        // An empty list gives a height of 0. A long list is capped here and scrolls inside the
        // CollectionView.
        double finalHeight = Math.Min(requiredHeight, maxHeight);
        PopupBorder.HeightRequest = finalHeight;
    }

    /// <summary>
    /// Gets the maximum allowed height for the popup.
    /// </summary>
    private double GetMaxHeight()
    {
        var window = Application.Current?.Windows.FirstOrDefault();

        if (window != null)
        {
            // Leaves 60 units of window height free around the popup.
            return window.Height - 60;
        }

        // Used when no window exists yet.
        return DeviceInfo.Idiom == DeviceIdiom.Phone ? 400 : 600;
    }

    /// <summary>
    /// Called when a device item is tapped.
    /// </summary>
    private async void OnDeviceItemTapped(object? sender, TappedEventArgs e)
    {
        if (sender is BindableObject bindable &&
            bindable.BindingContext is DeviceModel device)
        {
            // The event is raised before the popup closes, so handlers run even if closing fails.
            SelectedDeviceModel?.Invoke(this, device);

            try
            {
                await CloseAsync();
            }
            catch (Exception ex)
            {
                StartupCrashLogger.Log("DeviceNavPopup-Close", ex);
            }
        }
    }
}
