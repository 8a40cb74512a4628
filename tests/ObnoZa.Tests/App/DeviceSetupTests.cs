/*
 * Adds devices through each setup path: a setup link, a manually typed id, and share links. The
 * setup link configures a StandIn over its soft-AP HTTP port and moves it onto the router. One
 * share link is outdated, and one is opened in a second copy of the host. Each success is judged
 * both in UserSettings and in the cloud, where BridgeRegistrationClient lists the device's
 * controllers, signed with this app's controller key. Answers queued for alerts that may or may
 * not appear are cleared once the step ends.
 */
using System.Diagnostics;
using Microsoft.Maui.Controls;
using ObnoZa.Cloud.Bridge;
using ObnoZa.Model.DataModel;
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
        // The StandIn serves HTTP on the fixture's soft-AP port and reports to the test server, so
        // the setup page can configure it and the cloud can see it.
        using var device = new StandIn("--http-port", fixture.SoftApPort.ToString(), "--cloud-url", fixture.Server.Url);
        var id = device.State.GetProperty("Id").GetString()!;
        // The answer is queued before the link opens; it picks the router entry with its signal,
        // and the wait below expects RouterSsid to be that network.
        fixture.Host.Answers.Enqueue("ObnoZa-Lab (-47 dBm)");
        fixture.Host.OpenUrl($"https://iot.obnoza.example/s?v=1&id={id}&ssid=ObnoZa-Setup&pwd=setup&n=Desk&fw=3.2.0");

        // The property pattern waits until the page, the chosen router and the end of loading all
        // hold together.
        await fixture.WaitUntil(() => Shell.Current.CurrentPage is WifiSetupPage { RouterSsid: "ObnoZa-Lab", IsNotLoading: true });
        var page = await CurrentPage<WifiSetupPage>();
        fixture.Host.Type("RouterPasswordEntry", "obnoza-lab");
        fixture.Host.Answers.Enqueue("OK"); // for the alert of a last step that fails, if one does
        fixture.Host.Tap("Configure device");
        // 60 seconds covers the device joining the router and coming online.
        await fixture.WaitUntil(() => page.IsNotLoading, seconds: 60);
        // Clearing drops the OK if no alert used it, so it cannot answer a prompt later.
        fixture.Host.Answers.Clear();
        await fixture.WaitUntil(() => UserSettings.Instance.GetDeviceModel(id)?.Connected == true);
        Assert.Equal(1, device.State.GetProperty("WifiMode").GetInt32());
        Assert.Equal("ObnoZa-Lab", device.State.GetProperty("WifiSsid").GetString());
        // Paired: this controller may read the device's controller set.
        var (controllerId, signer) = await new SecureBridgeKeyStore().GetOrCreateControllerKeyAsync();
        // The list is signed with this app's own controller key and must include that controller.
        using var registration = new BridgeRegistrationClient(ApiConfig.CloudApiBaseUrl);
        Assert.Contains(await registration.ListControllersAsync(id, signer, false, controllerId), c => c.ControllerId == controllerId);
    }

    [Fact]
    public async Task ManualIdIsCheckedInTheCloudSavedAsCloudDeviceAndRefusedTwice()
    {
        // The id is upper case but typed in lower case, so finding the model under the upper-case
        // id shows the entry is matched without regard to case.
        var id = "DEV-" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
        Assert.True(await ControllerEnrollment.TryEnrollAsync(id, "Shelf", "3.1.0"));

        var host = fixture.Host;
        // Add drives the whole flow and returns the page; a second call repeats it for the
        // duplicate check.
        Task<ManualDeviceSetupPage> Add()
        {
            host.HandleLine("//MyDevices");
            host.HandleLine("ManualDeviceSetup");
            host.Type("ManualDeviceIdEntry", id.ToLowerInvariant());
            host.Tap("Add device");
            return CurrentPage<ManualDeviceSetupPage>();
        }

        host.Answers.Enqueue("OK"); // for the alert of a last step that fails, if one does
        var first = await Add();
        await fixture.WaitUntil(() => first.IsNotLoading);
        host.Answers.Clear();
        Assert.True(UserSettings.Instance.GetDeviceModel(id)?.Connected);
        var device = UserSettings.Instance.GetDeviceModel(id)!;
        // Name and firmware equal the enrolled values, so they were read back from the cloud.
        Assert.Equal(("Shelf", "3.1.0", ConnectionTypeEnum.Cloud), (device.Name, device.FirmwareVersion, device.ConnectionType));

        var again = await Add();
        await fixture.WaitUntil(() => again.ErrorMessage == "This device is already in your device list.");
        // The refusal must not add a second entry with the same id.
        Assert.Single(UserSettings.Instance.DeviceList, d => d.DeviceId == id);
    }

    [Fact]
    public async Task OutdatedShareLinkGetsItsMessage()
    {
        var host = fixture.Host;
        host.HandleLine("//MyDevices");
        host.HandleLine("SharedDeviceSetup");
        // This link's form is the one the page must reject as outdated, and no model may be saved
        // for its id.
        host.Type("ShareLinkEntry", "https://iot.devshare.example/sd?v=1&id=DEV-OLD&n=Desk");
        host.Tap("Add");
        var page = await CurrentPage<SharedDeviceSetupPage>();
        await fixture.WaitUntil(() => page.ErrorMessage.StartsWith("This share link was made with an older version of the app."));
        Assert.Null(UserSettings.Instance.GetDeviceModel("DEV-OLD"));
    }

    [Fact]
    public async Task SharedLinkAddsTheDeviceInASecondHomeAndThenSaysItExists()
    {
        var id = "DEV-" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
        Assert.True(await ControllerEnrollment.TryEnrollAsync(id, "Balcony", "3.2.0"));
        await fixture.Host.Invoke(() =>
        {
            UserSettings.Instance.DeviceList.Add(new DeviceModel(id, DeviceEnum.ObnoZaDevice, "Balcony", null, ConnectionTypeEnum.Cloud, "obnoza_device.png") { DeviceId = id });
            return Task.CompletedTask;
        });
        var host = fixture.Host;
        host.HandleLine("//Help");
        host.HandleLine("//MyDevices");
        host.Tap("Device: Balcony > Share device");
        while (!host.Read().Any(l => l.StartsWith("TAP Copy link")))
            await Task.Delay(200);
        // The OK answers the alert that follows Copy link.
        host.Answers.Enqueue("OK");
        host.Tap("Copy link");
        // The copied link is read back from the clipboard on the host's thread.
        var link = await host.Invoke(() => Clipboard.Default.GetTextAsync());
        host.Tap("Close the sharing dialog");

        // The second home: the program again, with a data folder (and so a controller key) of its own.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            ArgumentList = { Path.Combine(AppContext.BaseDirectory.Replace(Path.Combine("tests", "ObnoZa.Tests"), Path.Combine("stubs", "MauiHost")), "MauiHost.dll") },
            Environment = { ["OBNOZA_HOME"] = Directory.CreateTempSubdirectory("obnoza-home").FullName, ["OBNOZA_SERVER_URL"] = fixture.Server.Url },
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        // The host DLL path is this test's output folder with tests/ObnoZa.Tests swapped for
        // stubs/MauiHost. The temporary OBNOZA_HOME gives the second process its own key store and
        // device list, while OBNOZA_SERVER_URL points it at the same server.
        using var second = Process.Start(start)!;
        // WaitFor reads the second host's output on a worker task until a line contains the text,
        // and fails after 30 seconds.
        void WaitFor(string line)
        {
            var read = Task.Run(() => { while (second.StandardOutput.ReadLine() is { } l && !l.Contains(line)) { } });
            Assert.True(read.Wait(TimeSpan.FromSeconds(30)), $"no {line}");
        }
        // The same commands run twice: the first round must end in a toast for the added device,
        // the second in the already-listed message.
        foreach (var round in new[] { "TOAST", "TEXT This device is already in your device list." })
        {
            second.StandardInput.WriteLine("SharedDeviceSetup");
            second.StandardInput.WriteLine($"type ShareLinkEntry {link}");
            second.StandardInput.WriteLine("tap Add");
            second.StandardInput.WriteLine("?");
            WaitFor(round);
        }
        // Closing standard input ends the second host, which then has 20 seconds to exit.
        second.StandardInput.Close();
        Assert.True(second.WaitForExit(20_000));

        // The second home is now a controller of the device too.
        var (controllerId, signer) = await new SecureBridgeKeyStore().GetOrCreateControllerKeyAsync();
        using var registration = new BridgeRegistrationClient(ApiConfig.CloudApiBaseUrl);
        // A count of 2 leaves room only for this app and the second host.
        Assert.Equal(2, (await registration.ListControllersAsync(id, signer, false, controllerId)).Count);
    }

    /// <summary>
    /// Casting through object lets Page be cast to any T; a wrong page type throws
    /// InvalidCastException.
    /// </summary>
    private Task<T> CurrentPage<T>() => fixture.Host.Invoke(() => Task.FromResult((T)(object)Shell.Current.CurrentPage));
}
