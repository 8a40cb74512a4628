/*
 * Drives the device settings and Wi-Fi settings pages against a StandIn found by the USB port
 * scan, plus one cloud device served by fixture.Server. OpenAsync points
 * ObnoZaManager.PortsVariable at the StandIn's tty, waits for the scan to connect the device and
 * navigates to the page. CloseAsync undoes each of those steps and runs in every test's finally,
 * so the next test starts with no port, no open popups and no leftover model. Results are checked
 * where they land: in the StandIn's state.json through WaitForDevice, in persisted UserSettings,
 * or in the cloud server's device record.
 */
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls;
using ObnoZa.Controls;
using ObnoZa.Lib;
using ObnoZa.Model.DataModel;
using ObnoZa.Model.Enum;
using ObnoZa.Pages;
using ObnoZa.Services;
using ObnoZa.Tests.Device;
using ObnoZa.Utils;
using Xunit;

namespace ObnoZa.Tests.App;

/// <summary>DeviceSettings and WiFiSettings, used through the host as a person uses them, with stubs/Device on USB.</summary>
[Collection("App")]
public class DeviceSettingsTests(HostFixture fixture)
{
    /// <summary>Plugs the device in, waits for the scan to connect it and opens its settings once they have been read.</summary>
    private async Task<(DeviceModel Model, DeviceSettings Page)> OpenAsync(StandIn device, string route = "DeviceSettings")
    {
        // The port is the tty file inside the StandIn's state folder; the same path is the model's
        // key in UserSettings, which CloseAsync removes again.
        var port = Path.Combine(device.StateDir, "tty");
        Environment.SetEnvironmentVariable(ObnoZaManager.PortsVariable, port);
        await fixture.WaitUntil(() => UserSettings.Instance.GetDeviceModel(port)?.IsDeviceConnected == true);
        var model = UserSettings.Instance.GetDeviceModel(port)!;
        // The route carries the port as a query, so the page opens for this device.
        fixture.Host.HandleLine($"{route}?port={port}");
        // Other routes return no page (null!), so callers that pass a route must discard the
        // second item.
        if (route != "DeviceSettings")
            return (model, null!);
        // The cast throws if navigation landed on another page, which fails the test early.
        var page = await fixture.Host.Invoke(() => Task.FromResult((DeviceSettings)Shell.Current.CurrentPage));
        // The newest firmware is read last, after the storage and the Wi-Fi state.
        await fixture.WaitUntil(() => page.FindByName<Label>("NewestFirmwareVersionLabel").Text?.Length > 0);
        return (model, page);
    }

    private async Task CloseAsync(StandIn device)
    {
        Environment.SetEnvironmentVariable(ObnoZaManager.PortsVariable, null);
        await fixture.Host.Invoke(async () =>
        {
            // ToList copies the open popups first, because closing one may change Popup.OpenPopups
            // while the loop runs.
            foreach (var popup in Popup.OpenPopups.ToList())
                await popup.CloseAsync();
            // Removing the model keeps this test's device out of the shared list for the tests
            // that follow.
            UserSettings.Instance.RemoveDeviceModel(Path.Combine(device.StateDir, "tty"));
            await Shell.Current.GoToAsync("//MyDevices");
        });
        device.Dispose();
    }

    /// <summary>Waits for the device's state.json to meet the condition (it may be read while being written).</summary>
    private async Task WaitForDevice(StandIn device, Func<System.Text.Json.JsonElement, bool> condition)
    {
        // Met treats a JsonException as not yet met, because state.json may be read half written;
        // any other exception, such as KeyNotFoundException for a missing property, still fails
        // the test.
        bool Met()
        {
            try
            {
                return condition(device.State);
            }
            catch (System.Text.Json.JsonException)
            {
                return false;
            }
        }

        // With a 20-second deadline polled every 200 ms, there are about 100 reads before the
        // assertion fails.
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!Met())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            await Task.Delay(200);
        }
    }

    [Fact]
    public async Task RenameBrightnessAndOverlaySwitchesReachTheDevice()
    {
        var device = new StandIn();
        try
        {
            var (model, _) = await OpenAsync(device);
            var host = fixture.Host;
            // Set gives each control its value as text: 42, false and 30 are expected on the
            // device as Brightness 42, StatusMessages 0 and BarOpacity 30.
            host.Type("DeviceNameEntry", "Kitchen");
            host.Tap("SaveDeviceNameButton");
            host.Set("ScreenBrightnessSlider", "42");
            host.Set("ShowMessagesSwitch", "false");
            host.Set("BarOpacitySlider", "30");

            // All three values are awaited in one condition, so they may arrive in any order.
            await WaitForDevice(device, s => s.GetProperty("Brightness").GetInt32() == 42 &&
                                            s.GetProperty("StatusMessages").GetInt32() == 0 &&
                                            s.GetProperty("BarOpacity").GetInt32() == 30);
            // A USB device's name is the app's own: it is kept in the saved device list.
            var restarted = (UserSettings)Activator.CreateInstance(typeof(UserSettings), nonPublic: true)!;
            // The match is by Key, not by reference, because the restarted settings hold new model
            // objects.
            Assert.Contains(restarted.DeviceList, d => d.Key == model.Key && d.Name == "Kitchen");
        }
        finally
        {
            await CloseAsync(device);
        }
    }

    [Fact]
    public async Task FileDeletedFromTheListIsGoneFromTheDevice()
    {
        var device = new StandIn();
        // Two files are written straight into the StandIn's files folder before it is opened; the
        // single Delete file tap must remove cat.png and leave dog.gif.
        File.WriteAllBytes(Path.Combine(device.StateDir, "files", "cat.png"), [1, 2, 3]);
        File.WriteAllBytes(Path.Combine(device.StateDir, "files", "dog.gif"), [4, 5, 6]);
        // IsDeveloperMode is static, so it is reset in finally to keep it from leaking into other
        // tests.
        UserSettings.IsDeveloperMode = true;
        try
        {
            await OpenAsync(device);
            fixture.Host.Tap("Delete file");

            // Polls the visible text up to 50 times at 200 ms, about 10 seconds, until cat.png is
            // gone; the file checks then confirm that the device, not only the list, lost it.
            for (var tries = 0; fixture.Host.Read().Contains("TEXT cat.png"); tries++)
            {
                Assert.True(tries < 50, "cat.png still listed");
                await Task.Delay(200);
            }
            Assert.False(File.Exists(Path.Combine(device.StateDir, "files", "cat.png")));
            Assert.True(File.Exists(Path.Combine(device.StateDir, "files", "dog.gif")));
        }
        finally
        {
            UserSettings.IsDeveloperMode = false;
            await CloseAsync(device);
        }
    }

    [Fact]
    public async Task RestartReconnects()
    {
        var device = new StandIn();
        try
        {
            var (model, _) = await OpenAsync(device);
            var disconnected = false;
            // disconnected latches: once any event reports false it stays true, so a reconnect
            // that comes before the next check still counts.
            model.ConnectionStateChanged += (_, connected) => disconnected |= !connected;
            fixture.Host.Tap("Restart device");

            // Both a drop and a fresh connection are required, so a restart that never
            // disconnected does not pass.
            await fixture.WaitUntil(() => disconnected && model.IsDeviceConnected);
        }
        finally
        {
            await CloseAsync(device);
        }
    }

    [Fact]
    public async Task RemoveFactoryResetsTheDeviceAndDropsItFromTheList()
    {
        var device = new StandIn();
        try
        {
            var (model, _) = await OpenAsync(device);
            // Brightness is first moved to 42, so the factory reset can be seen bringing it back
            // to 80.
            fixture.Host.Set("ScreenBrightnessSlider", "42");
            await WaitForDevice(device, s => s.GetProperty("Brightness").GetInt32() == 42);

            // The answer to the confirmation that the Disconnect tap raises must be queued before
            // the tap.
            fixture.Host.Answers.Enqueue("Disconnect");
            fixture.Host.Tap("Disconnect device");

            await WaitForDevice(device, s => s.GetProperty("Brightness").GetInt32() == 80);
            // The scan may find the still plugged-in device again, as a new entry.
            Assert.DoesNotContain(model, UserSettings.Instance.DeviceList);
        }
        finally
        {
            await CloseAsync(device);
        }
    }

    [Fact]
    public async Task FirmwareUpdateFromTheFeedEndsWithTheNewVersion()
    {
        var device = new StandIn();
        try
        {
            var (model, _) = await OpenAsync(device);
            // The StandIn starts at 3.2.0, and the update from the feed must bring 3.3.0.
            Assert.Equal("3.2.0", model.FirmwareVersion);
            // "A new firmware version is available": Update.
            fixture.Host.Tap("ActionButton");

            // 60 seconds allows for flashing and reconnecting; the model is checked first, then
            // the firmware the StandIn itself reports.
            await fixture.WaitUntil(() => model.FirmwareVersion == "3.3.0" && model.IsDeviceConnected, seconds: 60);
            await WaitForDevice(device, s => s.GetProperty("Firmware").GetString() == "3.3.0");
        }
        finally
        {
            await CloseAsync(device);
        }
    }

    [Fact]
    public async Task FlashRefusesATextFile()
    {
        var device = new StandIn();
        var text = Path.Combine(device.StateDir, "notes.txt");
        File.WriteAllText(text, "not firmware");
        try
        {
            var (_, page) = await OpenAsync(device);
            // The queued path is the answer to the file prompt that tapping the drop area raises.
            fixture.Host.Answers.Enqueue(text);
            fixture.Host.Tap("Drag and drop a firmware file here");

            // The refusal shows as the drop area's invalid mode, and the empty files folder shows
            // that nothing was sent.
            await fixture.WaitUntil(() => page.FindByName<FirmwareDropArea>("FirmwareDropArea").IsInvalidMode);
            Assert.Empty(Directory.GetFiles(Path.Combine(device.StateDir, "files")));
        }
        finally
        {
            await CloseAsync(device);
        }
    }

    [Fact]
    public async Task WiFiSettingsConnectsToAScannedNetworkAndKeepsThePasswordAndTheReopenedSettingsKeepItOn()
    {
        var device = new StandIn();
        try
        {
            await OpenAsync(device, "WiFiSettings");
            var host = fixture.Host;
            // After the scan, ITEM lines are polled up to 50 times at 200 ms until the lab network
            // is listed.
            host.Tap("ScanButton");
            for (var tries = 0; !host.Read().Contains("ITEM ObnoZa-Lab"); tries++)
            {
                Assert.True(tries < 50, "no scan results");
                await Task.Delay(200);
            }
            host.Tap("ObnoZa-Lab");
            // OK is queued before ConnectButton, so the alert that follows the connect is
            // answered.
            host.Type("PasswordEntry", "obnoza-lab");
            host.Answers.Enqueue("OK");
            host.Tap("ConnectButton");

            // WifiMode 1 goes with the "Mode: Station" label checked below; the password must
            // reach the device unchanged.
            await WaitForDevice(device, s => s.GetProperty("WifiSsid").GetString() == "ObnoZa-Lab" && s.GetProperty("WifiMode").GetInt32() == 1 &&
                                            s.GetProperty("WifiPassword").GetString() == "obnoza-lab");
            // The password is also kept in the app's credential store under the SSID.
            Assert.Equal("obnoza-lab", await WifiCredentialStore.GetPasswordAsync("ObnoZa-Lab"));

            // A station turns cloud sync on; the settings' two Wi-Fi updates must not turn it off.
            var (model, page) = await OpenAsync(device);
            // Reopening DeviceSettings with OpenAsync sets the same tty, which the scan already
            // has connected.
            await fixture.WaitUntil(() => page.FindByName<Switch>("CloudSyncSwitch").IsToggled && page.FindByName<Label>("WifiModeLabel").Text == "Mode: Station");
            Assert.True(model.CloudSyncEnabled);
            // WifiMode must still be 1 after the settings page has loaded and sent its Wi-Fi
            // updates.
            Assert.Equal(1, device.State.GetProperty("WifiMode").GetInt32());
        }
        finally
        {
            await CloseAsync(device);
        }
    }

    [Fact]
    public async Task CloudDeviceRenameRestartAndFileDeleteReachTheCloud()
    {
        var id = "dev-" + Guid.NewGuid().ToString("N")[..8];
        // TryEnrollAsync registers the fresh id with the cloud; fixture.Server.Devices then holds
        // the record checked below.
        Assert.True(await ControllerEnrollment.TryEnrollAsync(id, "Desk", "3.3.0"));
        var record = fixture.Server.Devices[id];
        // An image is put on the server record directly, so the file list that reaches the app
        // must include sky.png.
        record.Images["sky.png"] = [1, 2, 3];
        var model = await fixture.Host.Invoke(async () =>
        {
            var device = new DeviceModel(id, DeviceEnum.ObnoZaDevice, "Desk", null, ConnectionTypeEnum.Cloud, "obnoza_device.png") { DeviceId = id };
            UserSettings.Instance.DeviceList.Add(device);
            // The shell's cloud sync subscription for this id is set up before the test waits on
            // Connected.
            await ((AppShell)Shell.Current).EnsureCloudSyncSubscriptionAsync(id);
            return device;
        });
        UserSettings.IsDeveloperMode = true;
        try
        {
            await fixture.WaitUntil(() => model.Connected);
            var host = fixture.Host;
            host.HandleLine($"DeviceSettings?port={id}");
            host.Type("DeviceNameEntry", "Hall");
            host.Tap("SaveDeviceNameButton");
            host.Tap("Restart device");
            // Both the new name and exactly one restart must land on the server record.
            await fixture.WaitUntil(() => record.Name == "Hall" && record.Restarts == 1);

            // The file list comes from the device over the bridge.
            for (var tries = 0; !host.Read().Contains("TEXT sky.png"); tries++)
            {
                Assert.True(tries < 50, "sky.png not listed");
                await Task.Delay(200);
            }
            host.Tap("Delete file");
            for (var tries = 0; host.Read().Contains("TEXT sky.png"); tries++)
            {
                Assert.True(tries < 50, "sky.png still listed");
                await Task.Delay(200);
            }
            // The delete must empty the server record's images, not just the list shown.
            Assert.Empty(record.Images);
        }
        finally
        {
            UserSettings.IsDeveloperMode = false;
            // Cleanup removes the cloud model by its id, the key it was stored under, and leaves
            // the settings page.
            await fixture.Host.Invoke(async () =>
            {
                UserSettings.Instance.RemoveDeviceModel(id);
                await Shell.Current.GoToAsync("//MyDevices");
            });
        }
    }
}
