using Microsoft.Maui.Controls;
using ObnoZa.Cloud.Bridge;
using ObnoZa.Model.Enum;
using ObnoZa.Pages;
using ObnoZa.Services;
using ObnoZa.Tests.Device;
using ObnoZa.Utils;
using Xunit;

namespace ObnoZa.Tests.App;

[Collection("App")]
public class DeviceSetupTests(HostFixture fixture)
{
    [Fact]
    public async Task SetupLinkAddsCloudDeviceThatComesOnlineAndIsPaired()
    {
        using var device = new StandIn("--http-port", fixture.SoftApPort.ToString(), "--cloud-url", fixture.Server.Url);
        var id = device.State.GetProperty("Id").GetString()!;
        fixture.Host.Answers.Enqueue("ObnoZa-Lab (-47 dBm)");
        fixture.Host.OpenUrl($"https://iot.obnoza.example/s?v=1&id={id}&ssid=ObnoZa-Setup&pwd=setup&n=Desk&fw=3.2.0");

        await fixture.WaitUntil(() => Shell.Current.CurrentPage is WifiSetupPage { RouterSsid: "ObnoZa-Lab", IsNotLoading: true });
        var page = await fixture.Host.Invoke(() =>
        {
            var page = (WifiSetupPage)Shell.Current.CurrentPage;
            page.FindByName<Entry>("RouterPasswordEntry").Text = "obnoza-lab";
            Click(page, "Configure device");
            return Task.FromResult(page);
        });

        // Set-up ends by leaving the page, or with an error shown on it.
        await fixture.WaitUntil(() => page.HasErrorMessage || Shell.Current.CurrentPage != page, seconds: 60);
        await fixture.WaitUntil(() => UserSettings.Instance.GetDeviceModel(id)?.Connected == true);
        Assert.Equal(1, device.State.GetProperty("WifiMode").GetInt32());
        Assert.Equal("ObnoZa-Lab", device.State.GetProperty("WifiSsid").GetString());
        // Paired: this controller may read the device's controller set.
        var (controllerId, signer) = await new SecureBridgeKeyStore().GetOrCreateControllerKeyAsync();
        using var registration = new BridgeRegistrationClient(ApiConfig.CloudApiBaseUrl);
        Assert.Contains(await registration.ListControllersAsync(id, signer, false, controllerId), c => c.ControllerId == controllerId);
    }

    [Fact]
    public async Task ManualIdIsCheckedInTheCloudSavedAsCloudDeviceAndRefusedTwice()
    {
        var id = "DEV-" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
        Assert.True(await ControllerEnrollment.TryEnrollAsync(id, "Shelf", "3.1.0"));

        async Task<ManualDeviceSetupPage> AddAsync() => await fixture.Host.Invoke(async () =>
        {
            await Shell.Current.GoToAsync("//MyDevices");
            await Shell.Current.GoToAsync("ManualDeviceSetup");
            var page = (ManualDeviceSetupPage)Shell.Current.CurrentPage;
            page.FindByName<Entry>("ManualDeviceIdEntry").Text = id.ToLowerInvariant();
            Click(page, "Add device");
            return page;
        });

        await AddAsync();
        await fixture.WaitUntil(() => UserSettings.Instance.GetDeviceModel(id)?.Connected == true, seconds: 30);
        var device = UserSettings.Instance.GetDeviceModel(id)!;
        Assert.Equal(("Shelf", "3.1.0", ConnectionTypeEnum.Cloud), (device.Name, device.FirmwareVersion, device.ConnectionType));

        var again = await AddAsync();
        await fixture.WaitUntil(() => again.ErrorMessage == "This device is already in your device list.");
        Assert.Single(UserSettings.Instance.DeviceList, d => d.DeviceId == id);
    }

    [Fact]
    public async Task OutdatedShareLinkGetsItsMessage()
    {
        var page = await fixture.Host.Invoke(async () =>
        {
            await Shell.Current.GoToAsync("//MyDevices");
            await Shell.Current.GoToAsync("SharedDeviceSetup");
            var page = (SharedDeviceSetupPage)Shell.Current.CurrentPage;
            page.FindByName<Entry>("ShareLinkEntry").Text = "https://iot.devshare.example/sd?v=1&id=DEV-OLD&n=Desk";
            Click(page, "Add");
            return page;
        });
        await fixture.WaitUntil(() => page.ErrorMessage.StartsWith("This share link was made with an older version of the app."));
        Assert.Null(UserSettings.Instance.GetDeviceModel("DEV-OLD"));
    }

    private static void Click(Element root, string text) =>
        ((IButtonController)root.GetVisualTreeDescendants().OfType<Button>().First(b => b.Text == text)).SendClicked();
}
