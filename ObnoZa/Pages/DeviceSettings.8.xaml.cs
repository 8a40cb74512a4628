/*
 * Keeps the device settings page in step with discovered devices. SetDevices merges a batch of
 * scanned devices into the view model by MAC address on the main thread. It fires the local-device
 * and cloud handlers at most once while the Scanned bit flags stay set, then rebuilds the list of
 * saved devices that are absent from the batch. The file also builds the row template for the file
 * list and shows or hides the status banner. The autoEnableCloudSync and port navigation query
 * parameters fill the matching properties.
 */
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;
using ObnoZa.Cloud.Serializables;
using ObnoZa.Controls;
using ObnoZa.Lib;
using ObnoZa.Lib.Api;
using ObnoZa.Lib.Helpers;
using ObnoZa.Model.DataModel;
using ObnoZa.Services;
using ObnoZa.Services.LabelImages;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Converters;
using CommunityToolkit.Maui.Views;
using Microsoft.Windows.AppLifecycle;
using Sentry;
using SkiaSharp;
using AppLauncher = ObnoZa.Lib.Helpers.AppLauncher;
using DataPackage = Windows.ApplicationModel.DataTransfer.DataPackage;

namespace ObnoZa.Pages;

[QueryProperty(nameof(AutoEnableCloudSync), "autoEnableCloudSync")]
[QueryProperty(nameof(Port), "port")]
public partial class DeviceSettings
{
    /// <summary>
    /// Each platform's partial class supplies the body, so the same menu item can toggle a frame,
    /// open a button flyout or do nothing.
    /// </summary>
    private partial void RecentlySeenBleDevicesContainerContextActionsItem(object sender, EventArgs e);

    /// <summary>
    /// Returns as soon as the work is queued, so the view model changes after the caller has moved
    /// on.
    /// </summary>
    void SetDevices(List<(string? IpAddress, string Hostname, string ModelName, string MacAddress, string? ApiKey, int? CloudDeviceId)> devices)
    {
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            // After the loop, the inactive list is rebuilt from every entry in DevicesState whose
            // MAC does not appear in the view model's Devices. It keeps one entry per MAC, ordered
            // by hostname. A BusyBarMaxDevice is labelled v2 when IsMini and v1 otherwise, and any
            // other device gets an empty label.
            try
            {
                foreach (var device in devices)
                {
                    // Devices are matched by MAC only. For example, if Devices already holds MAC A
                    // and the batch has A and B, A's fields are updated in place and a new entry
                    // is added for B.
                    if (((DeviceSettingsViewModel)BindingContext).Devices.FirstOrDefault(d => d.MacAddress == device.MacAddress) is { } existingDevice)
                        existingDevice.Update(device.IpAddress, device.Hostname, device.ModelName, device.ApiKey, device.CloudDeviceId);
                    else
                        ((DeviceSettingsViewModel)BindingContext).Devices.Add(new(ObnoZa.DevicesState, device.IpAddress, device.Hostname, device.ModelName, device.MacAddress, device.ApiKey, device.CloudDeviceId, ((DeviceSettingsViewModel)BindingContext).AllFiles));

                    // Bit 1 of Scanned makes this run at most once, for the first device, and it
                    // stays set for later calls; the state is Saved only when the MAC is
                    // already a key in DevicesState.
                    if ((Scanned & 1) == 0)
                    {
                        // The handler is fed as if a UDP check had just reported this device.
                        NetworkService_UdpLocalDeviceChecked(null!,
                            (ObnoZa.DevicesState.Devices.ContainsKey(device.MacAddress))
                            ? new UdpLocalDeviceCheckedEventArgs(device.IpAddress!, device.Hostname, UdpLocalDeviceCheckedArgs.DeviceFoundStates.Saved, device.MacAddress)
                            : new UdpLocalDeviceCheckedEventArgs(device.IpAddress!, device.Hostname, UdpLocalDeviceCheckedArgs.DeviceFoundStates.Detected, device.MacAddress)
                        );
                        Scanned |= 1;
                    }

                    // Bit 2 is set independently of bit 1, so it fires for the first device that
                    // carries a cloud id even when earlier devices had none. For cloud ids null, 7
                    // and 9, it runs only for 7.
                    if ((Scanned & 2) == 0 && device.CloudDeviceId != null)
                    {
                        CloudService_ClearLedsComplete(device.CloudDeviceId, ObnoZa.DevicesState[device.CloudDeviceId], MoreInfo.Disabled);
                        Scanned |= 2;
                    }
                }

                ((DeviceSettingsViewModel)BindingContext).InactiveDevices = ObnoZa.DevicesState.Devices
                        .Where(d => ((DeviceSettingsViewModel)BindingContext).Devices
                            .All(dv => dv.MacAddress != d.Key))
                        .Select(d => new DeviceSettingsViewModel.InactiveDeviceData(
                            d.Key,
                            d.Value.ModelName,
                            d.Value is BusyBarMaxDevice max ? $"v{(max.IsMini ? "2" : "1")}" : "")
                        ).DistinctBy(d => d.MacAddress)
                        .OrderBy(d => d.Hostname)
                        .ToList();
            }
            catch (Exception ex)
            {
                // Any failure during the merge or the rebuild is reported with each device's IP,
                // hostname, model, MAC and cloud id, but not its API key. The exception is not
                // rethrown, so updates made before the failure stay in place.
                SentrySdk.CaptureException(new Exception($"DeviceSettings - SetDevices foreach Error. devices: {string.Join(", ", devices.Select(d => $"[{d.IpAddress}, {d.Hostname}, {d.ModelName}, {d.MacAddress}, {d.CloudDeviceId}]"))}", ex));
            }
        });
    }

    /// <summary>
    /// The factory runs once for each realized row, and every control in it binds to the row's
    /// FileListItem.
    /// </summary>
    private static DataTemplate CreateFileListItemTemplate() => new(() =>
    {
        // Shown only when ShowThumbnail is true, and its image comes from the file's path.
        var thumbnail = new Image { WidthRequest = 48, HeightRequest = 48, Aspect = Aspect.AspectFit };
        thumbnail.SetBinding(VisualElement.IsVisibleProperty, static (FileListItem item) => item.ShowThumbnail);
        thumbnail.SetBinding(Image.SourceProperty, static (FileListItem item) => item.Path);

        var name = new Label { VerticalOptions = LayoutOptions.Center };
        name.SetBinding(Label.TextProperty, static (FileListItem item) => item.Name);

        var size = new Label { VerticalOptions = LayoutOptions.Center };
        size.SetBinding(Label.TextProperty, static (FileListItem item) => item.Size);

        // Spins and is visible only while IsDeleting is true.
        var deleting = new ActivityIndicator { WidthRequest = 24, HeightRequest = 24 };
        deleting.SetBinding(ActivityIndicator.IsRunningProperty, static (FileListItem item) => item.IsDeleting);
        deleting.SetBinding(VisualElement.IsVisibleProperty, static (FileListItem item) => item.IsDeleting);

        var content = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto)),
            ColumnSpacing = 8,
            Padding = new Thickness(4)
        };
        // While the file is being deleted, the whole row is disabled.
        content.SetBinding(VisualElement.IsEnabledProperty, static (FileListItem item) => item.IsDeleting, converter: new InvertedBoolConverter());

        // The columns are thumbnail, then name, which takes the remaining width, then size, then
        // the deletion spinner.
        content.Add(thumbnail, 0);
        content.Add(name, 1);
        content.Add(size, 2);
        content.Add(deleting, 3);
        return content;
    });

    private record AudioDeviceInfo(string Id, string Name, bool IsDefault);

    public class DeviceListItem
    {
        public string? IpAddress { get; set; }
        public string? Hostname { get; set; }
        public string? ModelName { get; set; }
        public string? MacAddress { get; set; }
        public bool AdvancedMenu { get; set; }
    }


    /// <summary>
    /// An empty string hides the banner. Any other value, null included, is put in the label and
    /// shows the banner.
    /// </summary>
    private void ShowStatus(string message)
    {
        if (message == "")
        {
            Status_Frame.IsVisible = false;
        }
        else
        {
            Status_Label.Text = message;
            Status_Frame.IsVisible = true;
        }
    }
}
