using System.IO.Compression;
using System.Net.Http.Json;
using System.Text.Json;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls;
using SkiaSharp;
using ObnoZa.Lib;
using ObnoZa.Model.DataModel;
using ObnoZa.Model.Enum;
using ObnoZa.Pages;
using ObnoZa.Plugins;
using ObnoZa.Popups;
using ObnoZa.Services;
using ObnoZa.Tests.Device;
using ObnoZa.Utils;
using Xunit;

namespace ObnoZa.Tests.App;

[Collection("App")]
public class PluginTests(HostFixture fixture)
{
    /// <summary>
    /// Installed plugins live here, one folder per plugin id; the uninstall check expects that
    /// folder gone.
    /// </summary>
    private static string PluginsDir => Path.Combine(FileSystem.AppDataDirectory, "Plugins");

    [Fact]
    public async Task PluginInstalledFromZipIsListedReadsOnlyItsAllowedFilesAndUninstalls()
    {
        await OpenIntegrationsAsync(AddDevice());
        var zip = MakeZip("notes-test", ("data/today.json", "{\"note\":1}"));
        // The queued zip path answers the file prompt raised by Install from ZIP file.
        fixture.Host.Answers.Enqueue(zip);
        fixture.Host.Tap("Add integrations");
        fixture.Host.Tap("Install from ZIP file");
        await fixture.WaitUntil(() => Popup.OpenPopups.OfType<InstallPluginPopup>().Any());
        fixture.Host.Tap("InstallButton");
        await fixture.WaitUntil(() => PluginManager.Instance.AvailablePlugins.Any(t => t.Id == "notes-test"));

        // The instance reads inside its folder what the manifest allows, and nothing else.
        var template = PluginManager.Instance.AvailablePlugins.Single(t => t.Id == "notes-test");
        var instance = await fixture.Host.Invoke(() => PluginManager.Instance.CreatePluginInstance(template, "Notes"));
        // Reading is allowed only for paths matching fileAccess: main.html is in the folder but
        // not listed, and ../clock leaves the folder, so both must throw.
        Assert.Equal("{\"note\":1}", await PluginManager.Instance.ReadPluginFileTextAsync(instance.Id, "data/today.json"));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => PluginManager.Instance.ReadPluginFileTextAsync(instance.Id, "main.html"));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => PluginManager.Instance.ReadPluginFileTextAsync(instance.Id, "../clock/manifest.json"));

        // Uninstall through the template's context menu removes the plugin and its instance.
        fixture.Host.Answers.Enqueue("y");
        // The queued y confirms the uninstall; right-clicking the template name opens its context
        // menu.
        fixture.Host.RightClick("notes-test");
        await fixture.WaitUntil(() => Popup.OpenPopups.OfType<PluginTemplateContextMenuPopup>().Any());
        fixture.Host.Tap("Uninstall");
        await fixture.WaitUntil(() => PluginManager.Instance.AvailablePlugins.All(t => t.Id != "notes-test"));
        Assert.False(Directory.Exists(Path.Combine(PluginsDir, "notes-test")));
        Assert.DoesNotContain(PluginManager.Instance.MyPlugins, i => i.Id == instance.Id);
    }

    [Fact]
    public async Task ZipWithUnsafePathOrBuiltInIdIsRefused()
    {
        await OpenIntegrationsAsync(AddDevice());
        var installation = PluginManager.Instance.InstallationService;

        // InspectAsync only inspects: CanInstall false and FatalError give the reason, and nothing
        // is installed.
        var unsafeZip = await installation.InspectAsync(MakeZip("escape-test", ("../outside.txt", "x")));
        Assert.False(unsafeZip.CanInstall);
        Assert.Contains("unsafe path", unsafeZip.FatalError);

        // clock is a built-in plugin's id, so an uploaded ZIP may not take it.
        var builtIn = await installation.InspectAsync(MakeZip("clock"));
        Assert.False(builtIn.CanInstall);
        Assert.Contains("reserved", builtIn.FatalError);
    }

    [Fact]
    public async Task InstanceAddedAndConfiguredIsSavedAndComesBackAfterRestart()
    {
        var device = AddDevice();
        await OpenIntegrationsAsync(device);
        // A random suffix makes the name unique, since saved instances from earlier runs may still
        // be listed.
        var name = "Kitchen " + Guid.NewGuid().ToString("N")[..6];
        // The name answers the name prompt that Install raises.
        fixture.Host.Answers.Enqueue(name);
        fixture.Host.Tap("Add integrations");
        fixture.Host.Tap("Install");
        await fixture.WaitUntil(() => PluginManager.Instance.MyPlugins.Any(i => i.Name == name));
        var instance = PluginManager.Instance.MyPlugins.Single(i => i.Name == name);

        // The settings page sends its settings back when Save asks for them.
        fixture.Host.Tap("My integrations");
        fixture.Host.Tap($"{name} > More options");
        fixture.Host.Tap("Configure integration");
        // The match-all predicate only checks that some WebView exists in the config page's tree.
        await fixture.WaitUntil(() => Shell.Current.CurrentPage is PluginConfigPage config && Find<WebView>(config, _ => true) != null);
        // Gone to another page from the menu and come back to, the settings page loads them again.
        fixture.Host.Tap("Settings");
        await fixture.WaitUntil(() => Shell.Current.CurrentPage is SettingsPage);
        // Coming back through Integrations must again show the config page with its WebView.
        fixture.Host.Tap("Integrations");
        await fixture.WaitUntil(() => Shell.Current.CurrentPage is PluginConfigPage config && Find<WebView>(config, _ => true) != null);
        // The saveconfig URL carries the settings as escaped JSON; the app saves them and returns
        // to the plugins list.
        await OnMain(() => fixture.Host.NavigateWebView("obnoza://saveconfig?data=" + Uri.EscapeDataString("{\"color\":\"#FF0000\"}")));
        await fixture.WaitUntil(() => Shell.Current.CurrentPage is PluginsPage);
        Assert.Equal("{\"color\":\"#FF0000\"}", instance.ConfigurationJson);

        // A second PluginManager, built with its non-public constructor and initialised for the
        // same device, reads what was saved, as a restart would.
        var restarted = (PluginManager)Activator.CreateInstance(typeof(PluginManager), nonPublic: true)!;
        await restarted.Initialize(device);
        var loaded = Assert.Single(restarted.MyPlugins, i => i.Id == instance.Id);
        Assert.Equal(name, loaded.Name);
        Assert.Equal("{\"color\":\"#FF0000\"}", loaded.ConfigurationJson);
    }

    [Fact]
    public async Task ActivePluginImageReachesTheDeviceAndPlaylistMovesOn()
    {
        using var standIn = new StandIn();
        Environment.SetEnvironmentVariable(ObnoZaManager.PortsVariable, standIn.Port);
        try
        {
            // SerialInitComplete is awaited, not just a listed model, before images are sent.
            await fixture.WaitUntil(() => UserSettings.Instance.GetDeviceModel(standIn.Port)?.SerialInitComplete == true);
            var device = UserSettings.Instance.GetDeviceModel(standIn.Port)!;
            await OpenIntegrationsAsync(device);
            var clock = PluginManager.Instance.AvailablePlugins.Single(t => t.Id == "clock");
            // Two clock instances let the playlist later move from the first to the second.
            var first = await fixture.Host.Invoke(() => PluginManager.Instance.CreatePluginInstance(clock, "First"));
            var second = await fixture.Host.Invoke(() => PluginManager.Instance.CreatePluginInstance(clock, "Second"));

            // Opening the instance activates it; its image request goes to the device.
            fixture.Host.Tap("First");
            await fixture.WaitUntil(() => PluginManager.Instance.IsPluginActive(first.Id));
            // setimage carries a base64 PNG; the upload's name starts with pl_first after the
            // instance name First, as pl_shelf follows Shelf below.
            await OnMain(() => fixture.Host.NavigateWebView("obnoza://setimage?data=" + Uri.EscapeDataString(RedPng())));
            // The app has its confirmation too, so the next upload is not queued behind it.
            await fixture.WaitUntil(() => Shown(standIn)?.StartsWith("pl_first") == true
                && device.SerialDevice?.CurrentImageName?.StartsWith("pl_first") == true, seconds: 30);
            // The shown picture must exist as a file in the StandIn's files folder.
            Assert.True(File.Exists(Path.Combine(standIn.StateDir, "files", Shown(standIn)!)));

            // The frames of an animation (which setanimation reads from the page) become one GIF on the device.
            await OnMain(() =>
            {
                // Start, add frames, then finalize, in that order; two 200 ms red frames make the
                // GIF.
                PluginManager.Instance.StartAnimationSequence("First");
                PluginManager.Instance.AddAnimationFrames([new() { ImageData = RedPng(), Delay = 200 }, new() { ImageData = RedPng(), Delay = 200 }]);
                return PluginManager.Instance.FinalizeAnimation(true, 0);
            });
            await fixture.WaitUntil(() => Shown(standIn)?.EndsWith(".gif") == true, seconds: 30);

            // A file request outside the plugin's folder is answered with a refusal.
            var output = new StringWriter();
            var console = Console.Out;
            // The writer is synchronized so concurrent writes are serialized; the original
            // Console.Out comes back in finally.
            Console.SetOut(TextWriter.Synchronized(output));
            try
            {
                // The path climbs out of the plugin folder; callbackId 7 tags the reply, which
                // must be PermissionDenied.
                await OnMain(() => fixture.Host.NavigateWebView("obnoza://filebridge?action=readtext&path=../../MyPluginInstances.json&callbackId=7"));
                await fixture.WaitUntil(() => output.ToString().Contains("PermissionDenied"));
            }
            finally
            {
                Console.SetOut(console);
            }

            // Back on the list, the playlist shows each enabled instance for its duration.
            await OnMain(() => Shell.Current.GoToAsync(".."));
            await fixture.WaitUntil(() => Shell.Current.CurrentPage is PluginsPage);
            // Only the two test instances are enabled, and first gets 1 second, so the playlist
            // soon reaches second.
            foreach (var instance in PluginManager.Instance.MyPlugins)
                instance.IsEnabled = instance == first || instance == second;
            first.DisplayDurationSeconds = 1;
            fixture.Host.Tap("Start playlist");
            await fixture.WaitUntil(() => PluginManager.Instance.ActivePluginId == second.Id);
            fixture.Host.Tap("Pause playlist");
            // Pause is checked at once, without waiting.
            Assert.True(PluginManager.Instance.IsPlaylistPaused);
        }
        finally
        {
            Environment.SetEnvironmentVariable(ObnoZaManager.PortsVariable, null);
            standIn.Kill();
            // The next stand-in may get the same pseudo-terminal: it must be found as a new device.
            await fixture.WaitUntil(() => UserSettings.Instance.GetDeviceModel(standIn.Port)?.Connected != true);
            await OnMain(() => UserSettings.Instance.RemoveDeviceModel(standIn.Port));
        }
    }

    [Fact]
    public async Task ActivePluginImageForCloudDeviceIsUploadedAndShownThroughTheCloudAndItsPatternStops()
    {
        var device = await fixture.AddCloudDeviceAsync("Shelf");
        var id = device.DeviceId;
        await fixture.WaitUntil(() => device.Connected);
        await OpenIntegrationsAsync(device);
        var clock = PluginManager.Instance.AvailablePlugins.Single(t => t.Id == "clock");
        var instance = await fixture.Host.Invoke(() => PluginManager.Instance.CreatePluginInstance(clock, "Shelf"));
        fixture.Host.Tap("Shelf");
        await fixture.WaitUntil(() => PluginManager.Instance.IsPluginActive(instance.Id));

        // The same setimage as for USB, this time for a cloud device.
        await OnMain(() => fixture.Host.NavigateWebView("obnoza://setimage?data=" + Uri.EscapeDataString(RedPng())));
        using var http = new HttpClient { BaseAddress = new Uri(fixture.Server.Url) };
        // The device's answer to an AT query, asked until it starts as expected.
        async Task<string> Ask(string command, string expected)
        {
            var answer = "";
            // Asks every 200 ms, at most 100 times (about 20 seconds), and returns the last answer
            // even if it never matched, so the caller's assertion reports it.
            for (var i = 0; i < 100 && !answer.StartsWith(expected); i++)
            {
                await Task.Delay(200);
                var reply = await (await http.PostAsJsonAsync($"/api/v1/device/{id}/commands", new { command })).Content.ReadFromJsonAsync<JsonElement>();
                answer = reply.GetProperty("response").GetString()!;
            }
            return answer;
        }
        // The cloud keeps the upload and the bridge's show command sets the device's picture.
        var shown = await Ask("AT+SP?", "+SP: pl_shelf");
        // The device must show the latest upload the cloud holds, named after the instance.
        var latest = await http.GetFromJsonAsync<JsonElement>($"/api/v1/device/{id}/image/latest");
        Assert.StartsWith($"+SP: {latest.GetProperty("filename").GetString()}", shown);

        // The plugin's colour at LED brightness 50; its pattern plays through the cloud, and stopping
        // it re-sends that colour at that brightness, which ends it.
        await OnMain(() => { device.LedBrightness = 50; fixture.Host.NavigateWebView("obnoza://setledcolor?color=%230000FF&ledBits=7"); });
        // At brightness 50 the blue 0xFF becomes 0x7f, and ledBits 7 comes back as the first field
        // of +SC.
        Assert.StartsWith("+SC: 7,00007f", await Ask("AT+SC?", "+SC: 7,00007f"));
        await OnMain(() => fixture.Host.NavigateWebView("obnoza://playpattern?name=Default"));
        Assert.StartsWith("+PP: 1", await Ask("AT+PP?", "+PP: 1"));
        await OnMain(() => fixture.Host.NavigateWebView("obnoza://stoppattern"));
        Assert.StartsWith("+PP: 0", await Ask("AT+PP?", "+PP: 0"));
        // Waiting only for +SC: then asserting the full value shows that the colour sent on stop
        // is the one set before.
        Assert.StartsWith("+SC: 7,00007f", await Ask("AT+SC?", "+SC:"));
        await OnMain(() => Shell.Current.GoToAsync(".."));
    }

    /// <summary>The picture the device shows; null also while the stand-in rewrites its state.</summary>
    private static string? Shown(StandIn standIn)
    {
        try
        {
            return standIn.State.GetProperty("ShownPicture").GetString();
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// A 48×48 red PNG, base64-encoded as setimage and the animation frames carry it.
    /// </summary>
    private static string RedPng()
    {
        using var bitmap = new SKBitmap(48, 48);
        bitmap.Erase(SKColors.Red);
        return Convert.ToBase64String(bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray());
    }

    /// <summary>
    /// The model has only its key, with no DeviceId set, unlike the cloud devices from
    /// AddCloudDeviceAsync.
    /// </summary>
    private DeviceModel AddDevice()
    {
        var model = new DeviceModel("test-" + Guid.NewGuid().ToString("N")[..8], DeviceEnum.ObnoZaDevice, "Test", null, ConnectionTypeEnum.Cloud, "obnoza_device.png");
        fixture.Host.Invoke(() => { UserSettings.Instance.DeviceList.Add(model); return Task.CompletedTask; }).GetAwaiter().GetResult();
        return model;
    }

    /// <summary>
    /// Help first, then Integrations with the device's key escaped into port, so the page opens for
    /// that device.
    /// </summary>
    private async Task<PluginsPage> OpenIntegrationsAsync(DeviceModel device)
    {
        await OnMain(() => Shell.Current.GoToAsync("//Help"));
        await OnMain(() => Shell.Current.GoToAsync($"//Integrations?port={Uri.EscapeDataString(device.Key)}"));
        await fixture.WaitUntil(() => PluginManager.Instance.AvailablePlugins.Any(t => t.Id == "clock") && Shell.Current.CurrentPage is PluginsPage);
        return await fixture.Host.Invoke(() => Task.FromResult((PluginsPage)Shell.Current.CurrentPage));
    }

    private Task OnMain(Func<Task> action) => fixture.Host.Invoke(action);

    /// <summary>
    /// The Action overload wraps the work in a task that is already complete.
    /// </summary>
    private Task OnMain(Action action) => fixture.Host.Invoke(() => { action(); return Task.CompletedTask; });

    private static string MakeZip(string id, params (string Name, string Text)[] extra)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("plugin-zip").FullName, id + ".zip");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        var files = new List<(string, string)>
        {
            ("manifest.json", $"{{\"id\":\"{id}\",\"name\":\"{id}\",\"version\":\"1.0\",\"fileAccess\":[{{\"pattern\":\"data/*.json\"}}]}}"),
            ("main.html", "<html></html>"),
            ("config.html", "<html></html>"),
        };
        // Extra entries follow the standard ones, and a name such as ../outside.txt is stored as
        // given.
        foreach (var (name, text) in files.Concat(extra))
        {
            using var writer = new StreamWriter(zip.CreateEntry(name).Open());
            writer.Write(text);
        }
        return path;
    }

    /// <summary>
    /// Searches the whole visual tree under root and returns the first matching T, or null.
    /// </summary>
    private static T? Find<T>(Element root, Func<T, bool> match) where T : Element =>
        root.GetVisualTreeDescendants().OfType<T>().FirstOrDefault(match);
}
