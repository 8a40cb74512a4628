/*
 * Shows the user's stored devices with connected ones first, and routes taps to design browsing,
 * device setup or a share popup. OnAppearing draws the list and subscribes to the shared device
 * collection so any change redraws it. OnDisappearing unsubscribes, so the page reacts to changes
 * only while it is visible.
 */
using ObnoZa.Model.DataModel;
using ObnoZa.Popups;
using ObnoZa.Utils;
using ObnoZa.Utils.Analytics;
using CommunityToolkit.Maui.Extensions;

namespace ObnoZa.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MyDevicesPage : ContentPage
    {
        public MyDevicesPage()
        {
            InitializeComponent();
            // Binding the page to itself lets the XAML bind directly to page members.
            BindingContext = this;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            ShowDevices();
            // Detaching first means the handler is never attached twice.
            UserSettings.Instance.DeviceList.CollectionChanged -= OnDeviceListChanged;
            UserSettings.Instance.DeviceList.CollectionChanged += OnDeviceListChanged;

            Shell.SetFlyoutBehavior(this, FlyoutBehavior.Disabled);
            Shell.SetNavBarIsVisible(this, true);
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            UserSettings.Instance.DeviceList.CollectionChanged -= OnDeviceListChanged;
        }

        // A device the USB scan adds while the page shows is listed at once.
        private void OnDeviceListChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) => ShowDevices();

        private void ShowDevices()
        {
            // Null entries and Default-type devices are dropped. Sorting descending on the
            // Connected flag puts connected devices first and keeps the stored order within each
            // group, so [A off, B on, C on] becomes [B, C, A].
            var devices = UserSettings.Instance.DeviceList
                .Where(d => d != null && d.Type != Model.Enum.DeviceEnum.Default)
                .OrderByDescending(d => d.Connected)
                .ToList();

            BindableLayout.SetItemsSource(DeviceListView, devices);
            bool hasDevices = devices.Count > 0;
            // The add-device subtitle appears only when the filtered list is empty.
            AddDeviceSubtitle.IsVisible = !hasDevices;
        }

        private async void OnDeviceItemTapped(object? sender, TappedEventArgs e)
        {
            if (sender is not View view)
                return;

            // Devices without a Key are ignored, so tapping them does nothing.
            if (view.BindingContext is not DeviceModel device || string.IsNullOrEmpty(device.Key))
                return;

            // Navigation happens only when the current shell is an AppShell; otherwise the tap is
            // dropped.
            if (Shell.Current is AppShell appShell)
                await appShell.OpenDesignsForDeviceAsync(device);
        }

        private async void OnAddDeviceTapped(object? sender, TappedEventArgs e)
        {
            await Shell.Current.GoToAsync("DeviceSetup");
        }

        private void OnShareDeviceButtonClicked(object? sender, EventArgs e)
        {
            try
            {
                if (sender is not ImageButton button)
                    return;

                if (button.BindingContext is not DeviceModel device)
                    return;

                // A device without a DeviceId opens no popup and sends no analytics event.
                if (string.IsNullOrEmpty(device.DeviceId))
                    return;

                var popup = new ShareDevicePopup(device);
                this.ShowPopup(popup);
                AnalyticsClient.Instance.FireAndForgetSendEvent("/MyDevices", "share-device-button-clicked");
            }
            catch (Exception ex)
            {
                // Failures while building or showing the popup are reported here instead of
                // leaving the event handler.
                SentryHelper.CaptureManualException(ex, "Device share failed");
            }
        }
    }
}
