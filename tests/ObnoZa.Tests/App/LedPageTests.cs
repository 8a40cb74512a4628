/*
 * Works the LED page for a USB StandIn and for a cloud device, and checks each change where it
 * lands: the StandIn's reported LedColor and pattern state, or the cloud's device status and the
 * page's status text. Both tests close popups and pass through Help before the LED route. The
 * cloud test stops fixture.Server and restarts it in finally.
 */
using Microsoft.Maui.Controls;
using ObnoZa.Lib;
using ObnoZa.Model.DataModel;
using ObnoZa.Model.Enum;
using ObnoZa.Services;
using ObnoZa.Tests.Device;
using ObnoZa.Utils;
using Xunit;

namespace ObnoZa.Tests.App;

/// <summary>The LED page, worked with the host's taps as a person works it.</summary>
[Collection("App")]
public class LedPageTests(HostFixture fixture)
{
    /// <summary>
    /// Shows matches a whole TEXT line exactly, not a prefix.
    /// </summary>
    private bool Shows(string text) => fixture.Host.Read().Contains("TEXT " + text);

    [Fact]
    public async Task PresetBrightnessAndPatternReachTheUsbDeviceAndStopBringsBackTheColour()
    {
        using var standIn = new StandIn();
        Environment.SetEnvironmentVariable(ObnoZaManager.PortsVariable, standIn.Port);
        try
        {
            await fixture.WaitUntil(() => UserSettings.Instance.GetDeviceModel(standIn.Port)?.IsDeviceConnected == true);
            var host = fixture.Host;
            await fixture.ClosePopups();
            host.HandleLine("//Help");
            host.HandleLine($"//LED?port={Uri.EscapeDataString(standIn.Port)}");

            host.Tap("Set LEDs to green");
            // Green is 008000; at brightness 50 the green channel halves, from 0x80 to 0x40,
            // giving 004000.
            await fixture.WaitUntil(() => standIn.State.GetProperty("LedColor").GetString() == "008000");
            host.Set("Adjust LED brightness", "50");
            await fixture.WaitUntil(() => standIn.State.GetProperty("LedColor").GetString() == "004000");

            // The pattern tiles come a moment after the page shows; the first is Default.
            await fixture.WaitUntil(() => host.Read().Contains("ITEM Default"));
            host.Tap("player_play.png");
            await fixture.WaitUntil(() => standIn.State.GetProperty("PatternPlaying").GetBoolean());
            // The Default pattern reaches the device with three entries.
            Assert.Equal(3, standIn.State.GetProperty("Pattern").GetArrayLength());

            host.Tap("Stop pattern");
            await fixture.WaitUntil(() => !standIn.State.GetProperty("PatternPlaying").GetBoolean());
            // After stopping, the device is back at the brightness-scaled green, not the full
            // 008000.
            Assert.Equal("004000", standIn.State.GetProperty("LedColor").GetString());
        }
        finally
        {
            Environment.SetEnvironmentVariable(ObnoZaManager.PortsVariable, null);
            standIn.Kill();
            // The port may come back with another device: this one leaves the list.
            await fixture.WaitUntil(() => !UserSettings.Instance.GetDeviceModel(standIn.Port)!.Connected);
            await fixture.Host.Invoke(() =>
            {
                UserSettings.Instance.RemoveDeviceModel(standIn.Port);
                return Task.CompletedTask;
            });
        }
    }

    [Fact]
    public async Task CloudColourIsShownAsUpdatedAndACloudThatIsDownGivesTheFailedStatus()
    {
        var device = await fixture.AddCloudDeviceAsync("Shelf");
        var id = device.DeviceId;
        await fixture.WaitUntil(() => device.Connected && DeviceStatusService.Instance.IsBridgeReady);
        var host = fixture.Host;
        await fixture.ClosePopups();
        host.HandleLine("//Help");
        host.HandleLine($"//LED?port={id}");

        host.Tap("Set LEDs to blue");
        await fixture.WaitUntil(() => Shows("Color updated"));
        using (var cloud = new ObnoZaCloudClient(ApiConfig.CloudApiBaseUrl, id))
            Assert.Equal(255, (await cloud.GetDeviceStatusAsync())!.LedColorB);
        // The model keeps blue once the cloud has confirmed it.
        Assert.Equal(Microsoft.Maui.Graphics.Colors.Blue, device.UnadjustedColor);

        await fixture.Server.DisposeAsync();
        try
        {
            host.Tap("Set LEDs to red");
            await fixture.WaitUntil(() => host.Read().Any(l => l.StartsWith("TEXT The color could not be set")), seconds: 30);
            // With the server down, the red request fails and the model still holds blue.
            Assert.Equal(Microsoft.Maui.Graphics.Colors.Blue, device.UnadjustedColor);
        }
        finally
        {
            await fixture.Server.RestartAsync();
        }
    }
}
