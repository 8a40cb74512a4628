/*
 * Each test first puts a fresh cloud device into UserSettings.Instance.DeviceList on the host's
 * thread. It then taps through the UI and checks Popup.OpenPopups after every open and close: one
 * popup of the expected type must appear, and none may remain afterwards.
 */
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls;
using ObnoZa.Model.DataModel;
using ObnoZa.Model.Enum;
using ObnoZa.Popups;
using ObnoZa.Utils;
using Xunit;

namespace ObnoZa.Tests.App;

/// <summary>The device popups, opened with the host's taps as a person opens them.</summary>
[Collection("App")]
public class DevicePopupTests(HostFixture fixture)
{
    /// <summary>
    /// The random eight-hex-digit id gives each run its own device, so the share text can match
    /// only this model.
    /// </summary>
    private Task<DeviceModel> AddCloudDevice(string name) => fixture.Host.Invoke(() =>
    {
        var id = "dev-" + Guid.NewGuid().ToString("N")[..8];
        var model = new DeviceModel(id, DeviceEnum.ObnoZaDevice, name, null, ConnectionTypeEnum.Cloud, "obnoza_device.png") { DeviceId = id };
        UserSettings.Instance.DeviceList.Add(model);
        return Task.FromResult(model);
    });

    [Fact]
    public async Task ShareButtonOfACloudDeviceOnMyDevicesOpensItsSharePopup()
    {
        var device = await AddCloudDevice("Porch");
        var host = fixture.Host;
        // Going to Help first makes MyDevices a real navigation, so the page is entered anew with
        // the device just added.
        host.HandleLine("//Help");
        host.HandleLine("//MyDevices");

        host.Tap("Device: Porch > Share device");
        Assert.Single(Popup.OpenPopups.OfType<ShareDevicePopup>());
        // host.Read yields prefixed lines; the share popup must show a TEXT line holding the
        // device id.
        Assert.Contains(host.Read(), line => line.StartsWith("TEXT ") && line.Contains(device.DeviceId!));

        host.Tap("Close the sharing dialog");
        Assert.Empty(Popup.OpenPopups);
    }

    [Fact]
    public async Task FlyoutHeaderSelectsADeviceAndPreviewsIt()
    {
        var device = await AddCloudDevice("Attic");
        var host = fixture.Host;
        host.HandleLine("//Help");

        host.Tap("Selected device panel");
        Assert.Single(Popup.OpenPopups.OfType<DeviceNavPopup>());
        host.Tap("Device: Attic");
        Assert.Empty(Popup.OpenPopups);
        // The selection is checked on the AppShell itself, by reference to the added model.
        Assert.Same(device, ((AppShell)host.Window.Page!).SelectedDevice);

        host.Tap("eye.png");
        Assert.Single(Popup.OpenPopups.OfType<DevicePreviewPopup>());
        host.Tap("Close popup");
        Assert.Empty(Popup.OpenPopups);
    }
}
