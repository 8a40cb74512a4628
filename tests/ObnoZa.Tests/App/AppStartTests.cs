using System.Runtime.CompilerServices;
using CommunityToolkit.Maui.Views;
using MauiHost;
using Microsoft.Maui.Controls;
using ObnoZa.Lib;
using ObnoZa.Model.DataModel;
using ObnoZa.Model.Enum;
using ObnoZa.Pages;
using ObnoZa.Popups;
using ObnoZa.Services;
using ObnoZa.Tests.Device;
using ObnoZa.Utils;
using Xunit;

// The app's USB scan runs while the app tests do: the device tests' stand-ins must not be
// running at the same time, or the app would take their ports.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObnoZa.Tests.App;

/// <summary>
/// The MAUI host can run only once in a process; the app tests share it, with stubs/Servers as
/// its cloud.
/// </summary>
public sealed class HostFixture : IDisposable
{
    public HostFixture()
    {
        Server = ServerStandIn.StartAsync().GetAwaiter().GetResult();
        Environment.SetEnvironmentVariable("OBNOZA_SERVER_URL", Server.Url);
        Environment.SetEnvironmentVariable("OBNOZA_KLIPY_KEY", "test");
        Environment.SetEnvironmentVariable("OBNOZA_HOME", Directory.CreateTempSubdirectory("obnoza-home").FullName);
        Environment.SetEnvironmentVariable("OBNOZA_DEVICE_AP", $"127.0.0.1:{SoftApPort}");
        Host = HostRunner.Start();
    }

    public HostRunner Host { get; }

    internal ServerStandIn Server { get; }

    /// <summary>The port of the device's soft-AP (OBNOZA_DEVICE_AP), for a stubs/Device started with --http-port.</summary>
    public int SoftApPort { get; } = Http.SoftApTests.FreePort();

    /// <summary>Waits for a condition read on the main thread.</summary>
    public async Task WaitUntil(Func<bool> condition, int seconds = 20)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!await Host.Invoke(() => Task.FromResult(condition())))
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            await Task.Delay(200);
        }
    }

    /// <summary>Enrolls a new cloud device, lists and saves it, and subscribes to it over the bridge.</summary>
    public async Task<DeviceModel> AddCloudDeviceAsync(string name)
    {
        var id = "dev-" + Guid.NewGuid().ToString("N")[..8];
        Assert.True(await ControllerEnrollment.TryEnrollAsync(id, name, "3.2.0"));
        return await Host.Invoke(async () =>
        {
            var model = new DeviceModel(id, DeviceEnum.ObnoZaDevice, name, null, ConnectionTypeEnum.Cloud, "obnoza_device.png") { DeviceId = id };
            UserSettings.Instance.DeviceList.Add(model);
            UserSettings.Instance.SaveDeviceList();
            await ((AppShell)Shell.Current).EnsureCloudSyncSubscriptionAsync(id);
            return model;
        });
    }

    public void Dispose()
    {
        ((AppShell)Host.Window.Page!).ObnoZaManager.Stop();
        DeviceStatusService.Instance.Stop();
        Host.Stop();
        Server.DisposeAsync().AsTask().GetAwaiter().GetResult();
    }
}

[CollectionDefinition("App")]
public sealed class AppCollection : ICollectionFixture<HostFixture>;

[Collection("App")]
public class AppStartTests(HostFixture fixture)
{
    [Fact]
    public async Task StartsWithShellAndNavigatesToTopLevelPage()
    {
        var host = fixture.Host;
        Assert.IsType<AppShell>(host.Window.Page);
        // OnStart recorded the day of use for the review prompt.
        Assert.NotEqual(0, await host.Invoke(() => Task.FromResult(Preferences.Get("AppReview_ActiveDayCount", 0))));

        var page = await host.Invoke(async () =>
        {
            await Shell.Current.GoToAsync("//Help");
            return Shell.Current.CurrentPage;
        });
        Assert.IsType<HelpPage>(page);
    }

    [Fact]
    public async Task UnobservedTaskFaultLeavesTheFinalizerThreadFreeToEndTheProcess()
    {
        // The runtime raises it on the finalizer thread, which it needs again to end the process.
        LeaveUnobservedFault();
        GC.Collect();
        var finalized = Task.Run(GC.WaitForPendingFinalizers);
        var free = await Task.WhenAny(finalized, Task.Delay(TimeSpan.FromSeconds(10))) == finalized;
        // A crash dialog would hold that thread until it is answered: close it, so the run goes on.
        await fixture.Host.Invoke(() =>
        {
            Popup.OpenPopups.OfType<CrashReportPopup>().ToList().ForEach(p => p.Close());
            return Task.CompletedTask;
        });
        Assert.True(free);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void LeaveUnobservedFault() =>
        Task.Run(() => throw new InvalidOperationException("unobserved")).ContinueWith(_ => { }).Wait();

    [Fact]
    public async Task MenuPageActsOnTheDeviceChosenInTheHeader()
    {
        using var first = new StandIn();
        using var second = new StandIn();
        Environment.SetEnvironmentVariable(ObnoZaManager.PortsVariable, $"{first.Port}:{second.Port}");
        var host = fixture.Host;
        try
        {
            await fixture.WaitUntil(() => new[] { first, second }.All(d => UserSettings.Instance.GetDeviceModel(d.Port)?.IsDeviceConnected == true));
            await fixture.ClosePopups();
            host.HandleLine("//Help");
            host.HandleLine("//MyDevices");
            host.Tap(UserSettings.Instance.GetDeviceModel(first.Port)!.Name);
            await fixture.WaitUntil(() => Shell.Current.CurrentPage is DesignsOverviewPage);

            // The page appears once, on the header's device: one colour picker takes the typed colour.
            host.Tap("LED");
            await fixture.WaitUntil(() => Shell.Current.CurrentPage is LedPage led && led.Port == first.Port && host.Read().Any(l => l.StartsWith("ENTRY #FF0000")));
            // The page drops a change within 300 ms of setting the picker itself.
            await Task.Delay(1000);
            host.Type("Hex color code", "#00FFFF");
            host.Tap("Apply color");
            await fixture.WaitUntil(() => first.State.GetProperty("LedColor").GetString() == "00ffff");
            Assert.Single(host.Read(), l => l.StartsWith("ENTRY #FF0000"));

            host.Tap("Selected device panel");
            host.Tap(UserSettings.Instance.GetDeviceModel(second.Port)!.Name);
            host.Tap("Set LEDs to blue");
            await fixture.WaitUntil(() => second.State.GetProperty("LedColor").GetString() == "0000ff");
            Assert.Equal("00ffff", first.State.GetProperty("LedColor").GetString());
        }
        finally
        {
            Environment.SetEnvironmentVariable(ObnoZaManager.PortsVariable, null);
            first.Kill();
            second.Kill();
            await fixture.WaitUntil(() => new[] { first, second }.All(d => !UserSettings.Instance.GetDeviceModel(d.Port)!.Connected));
            await host.Invoke(() =>
            {
                UserSettings.Instance.RemoveDeviceModel(first.Port);
                UserSettings.Instance.RemoveDeviceModel(second.Port);
                ((AppShell)Shell.Current).RefreshDeviceList();
                return Task.CompletedTask;
            });
        }
    }
}
