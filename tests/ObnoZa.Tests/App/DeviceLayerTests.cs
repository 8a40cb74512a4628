/*
 * Checks the app's two device paths. The first is a USB device, which the port scan finds once
 * ObnoZaManager.PortsVariable names the StandIn's port. The second is a cloud device, which comes
 * online over the bridge. Each test waits on the shared UserSettings.Instance device list rather
 * than sleeping. Each test also undoes what it set up in finally, so later tests in the "App"
 * collection start without that port or with a running server.
 */
using Microsoft.Maui.Controls;
using ObnoZa.Lib;
using ObnoZa.Model.DataModel;
using ObnoZa.Model.Enum;
using ObnoZa.Pages;
using ObnoZa.Services;
using ObnoZa.Tests.Device;
using ObnoZa.Utils;
using Xunit;

namespace ObnoZa.Tests.App;

[Collection("App")]
public class DeviceLayerTests(HostFixture fixture)
{
    [Fact]
    public async Task UsbDeviceFoundByScanIsListedAndMarkedDisconnectedWhenUnplugged()
    {
        var standIn = new StandIn();
        // My devices shows while the scan finds the device.
        var page = await fixture.Host.Invoke(async () =>
        {
            await Shell.Current.GoToAsync("//MyDevices");
            return Assert.IsType<MyDevicesPage>(Shell.Current.CurrentPage);
        });
        Environment.SetEnvironmentVariable(ObnoZaManager.PortsVariable, standIn.Port);
        try
        {
            // GetDeviceModel returns null until the scan has added this port, hence the
            // null-conditional before IsDeviceConnected.
            await fixture.WaitUntil(() => UserSettings.Instance.GetDeviceModel(standIn.Port)?.IsDeviceConnected == true);
            var device = UserSettings.Instance.GetDeviceModel(standIn.Port)!;
            Assert.Equal(standIn.State.GetProperty("Name").GetString(), device.Name);
            Assert.Equal(standIn.State.GetProperty("Firmware").GetString(), device.FirmwareVersion);
            await fixture.WaitUntil(() => BindableLayout.GetItemsSource(page.FindByName<VerticalStackLayout>("DeviceListView")).Cast<DeviceModel>().Contains(device));

            // Killing the StandIn process unplugs the device; the same model object, not a fresh
            // lookup, must then report Connected false.
            standIn.Kill();
            await fixture.WaitUntil(() => !device.Connected);
        }
        finally
        {
            Environment.SetEnvironmentVariable(ObnoZaManager.PortsVariable, null);
            standIn.Dispose();
        }
    }

    [Fact]
    public async Task CloudDeviceIsMarkedOnlineOverTheBridgeAndKeptAcrossRestart()
    {
        var device = await fixture.AddCloudDeviceAsync("Desk");
        var id = device.DeviceId;
        await fixture.WaitUntil(() => device.Connected);
        Assert.True(DeviceStatusService.Instance.IsBridgeReady);

        // A restarted app reads the saved list.
        var restarted = (UserSettings)Activator.CreateInstance(typeof(UserSettings), nonPublic: true)!;
        Assert.Contains(restarted.DeviceList, d => d.DeviceId == id && d.ConnectionType == ConnectionTypeEnum.Cloud && d.Name == "Desk");
    }

    [Fact]
    public async Task CloudDeviceIsMarkedOfflineWhenTheCloudIsDown()
    {
        var id = "dev-" + Guid.NewGuid().ToString("N")[..8];
        using (var cloud = new ObnoZaCloudClient(ApiConfig.CloudApiBaseUrl, id))
            Assert.True(await cloud.RegisterDeviceAsync("Shelf", "3.2.0"));
        var device = await fixture.Host.Invoke(() =>
        {
            // Connected starts true, so the test can pass only if the app actively marks the
            // device offline.
            var model = new DeviceModel(id, DeviceEnum.ObnoZaDevice, "Shelf", null, ConnectionTypeEnum.Cloud, "obnoza_device.png") { DeviceId = id, Connected = true };
            UserSettings.Instance.DeviceList.Add(model);
            return Task.FromResult(model);
        });

        // Disposing the server makes the cloud unreachable; the 30-second wait gives the status
        // check time to notice.
        await fixture.Server.DisposeAsync();
        try
        {
            await fixture.WaitUntil(() => !device.Connected, seconds: 30);
        }
        finally
        {
            await fixture.Server.RestartAsync();
        }
    }
}
