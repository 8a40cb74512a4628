using System.IO.Compression;
using System.Reflection;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls;
using SkiaSharp;
using ObnoZa.Controls;
using ObnoZa.Lib;
using ObnoZa.Model.DataModel;
using ObnoZa.Model.Enum;
using ObnoZa.Pages;
using ObnoZa.Plugins;
using ObnoZa.Popups;
using ObnoZa.Tests.Device;
using ObnoZa.Utils;
using Xunit;

namespace ObnoZa.Tests.App;

[Collection("App")]
public class PluginTests(HostFixture fixture)
{
    private static string PluginsDir => Path.Combine(FileSystem.AppDataDirectory, "Plugins");

    [Fact]
    public async Task PluginInstalledFromZipIsListedReadsOnlyItsAllowedFilesAndUninstalls()
    {
        var page = await OpenIntegrationsAsync(AddDevice());
        var zip = MakeZip("notes-test", ("data/today.json", "{\"note\":1}"));
        fixture.Host.Answers.Enqueue(zip);
        await OnMain(() =>
        {
            var tabs = page.FindByName<CustomTabView>("pluginTabView");
            tabs.SelectedTab = tabs.Tabs[1];
        });
        await fixture.WaitUntil(() => Find<Button>(page, IsInstallZip) != null);
        await OnMain(() => Click(Find<Button>(page, IsInstallZip)!));
        await fixture.WaitUntil(() => Popup.OpenPopups.OfType<InstallPluginPopup>().Any());
        await OnMain(() => Click(Popup.OpenPopups.OfType<InstallPluginPopup>().Single().FindByName<Button>("InstallButton")));
        await fixture.WaitUntil(() => PluginManager.Instance.AvailablePlugins.Any(t => t.Id == "notes-test"));

        // The instance reads inside its folder what the manifest allows, and nothing else.
        var template = PluginManager.Instance.AvailablePlugins.Single(t => t.Id == "notes-test");
        var instance = await fixture.Host.Invoke(() => PluginManager.Instance.CreatePluginInstance(template, "Notes"));
        Assert.Equal("{\"note\":1}", await PluginManager.Instance.ReadPluginFileTextAsync(instance.Id, "data/today.json"));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => PluginManager.Instance.ReadPluginFileTextAsync(instance.Id, "main.html"));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => PluginManager.Instance.ReadPluginFileTextAsync(instance.Id, "../clock/manifest.json"));

        // Uninstall through the template's context menu removes the plugin and its instance.
        fixture.Host.Answers.Enqueue("y");
        await OnMain(() =>
        {
            var card = Find<Border>(page, b => b.BindingContext == template && b.GestureRecognizers.Count > 0)!;
            Tap(card, card.GestureRecognizers.OfType<TapGestureRecognizer>().Single());
        });
        await fixture.WaitUntil(() => Popup.OpenPopups.OfType<PluginTemplateContextMenuPopup>().Any());
        await OnMain(() =>
        {
            var item = Popup.OpenPopups.OfType<PluginTemplateContextMenuPopup>().Single().FindByName<Grid>("UninstallMenuItem");
            Tap(item, (TapGestureRecognizer)item.GestureRecognizers[0]);
        });
        await fixture.WaitUntil(() => PluginManager.Instance.AvailablePlugins.All(t => t.Id != "notes-test"));
        Assert.False(Directory.Exists(Path.Combine(PluginsDir, "notes-test")));
        Assert.DoesNotContain(PluginManager.Instance.MyPlugins, i => i.Id == instance.Id);
    }

    [Fact]
    public async Task ZipWithUnsafePathOrBuiltInIdIsRefused()
    {
        await OpenIntegrationsAsync(AddDevice());
        var installation = PluginManager.Instance.InstallationService;

        var unsafeZip = await installation.InspectAsync(MakeZip("escape-test", ("../outside.txt", "x")));
        Assert.False(unsafeZip.CanInstall);
        Assert.Contains("unsafe path", unsafeZip.FatalError);

        var builtIn = await installation.InspectAsync(MakeZip("clock"));
        Assert.False(builtIn.CanInstall);
        Assert.Contains("reserved", builtIn.FatalError);
    }

    [Fact]
    public async Task InstanceAddedAndConfiguredIsSavedAndComesBackAfterRestart()
    {
        var device = AddDevice();
        var page = await OpenIntegrationsAsync(device);
        var name = "Kitchen " + Guid.NewGuid().ToString("N")[..6];
        fixture.Host.Answers.Enqueue(name);
        await OnMain(() =>
        {
            var tabs = page.FindByName<CustomTabView>("pluginTabView");
            tabs.SelectedTab = tabs.Tabs[1];
        });
        await fixture.WaitUntil(() => Find<Button>(page, b => b.BindingContext is PluginTemplate { Id: "clock" } && IsImage(b, "plus.png")) != null);
        await OnMain(() => Click(Find<Button>(page, b => b.BindingContext is PluginTemplate { Id: "clock" } && IsImage(b, "plus.png"))!));
        await fixture.WaitUntil(() => PluginManager.Instance.MyPlugins.Any(i => i.Name == name));
        var instance = PluginManager.Instance.MyPlugins.Single(i => i.Name == name);

        // The settings page sends its settings back when Save asks for them.
        await OnMain(() => Shell.Current.GoToAsync("PluginConfig", new ShellNavigationQueryParameters { { "pluginId", instance.Id }, { "port", device.Key } }));
        await fixture.WaitUntil(() => Shell.Current.CurrentPage is PluginConfigPage config && Find<WebView>(config, _ => true) != null);
        await OnMain(() => fixture.Host.NavigateWebView("obnoza://saveconfig?data=" + Uri.EscapeDataString("{\"color\":\"#FF0000\"}")));
        await fixture.WaitUntil(() => Shell.Current.CurrentPage is PluginsPage);
        Assert.Equal("{\"color\":\"#FF0000\"}", instance.ConfigurationJson);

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
            await fixture.WaitUntil(() => UserSettings.Instance.GetDeviceModel(standIn.Port)?.SerialInitComplete == true);
            var device = UserSettings.Instance.GetDeviceModel(standIn.Port)!;
            var page = await OpenIntegrationsAsync(device);
            var clock = PluginManager.Instance.AvailablePlugins.Single(t => t.Id == "clock");
            var first = await fixture.Host.Invoke(() => PluginManager.Instance.CreatePluginInstance(clock, "First"));
            var second = await fixture.Host.Invoke(() => PluginManager.Instance.CreatePluginInstance(clock, "Second"));

            // Opening the instance activates it; its image request goes to the device.
            await OnMain(() =>
            {
                var card = Find<Border>(page, b => b.BindingContext == first && b.GestureRecognizers.Count > 0)!;
                Tap(card, (TapGestureRecognizer)card.GestureRecognizers[0]);
            });
            await fixture.WaitUntil(() => PluginManager.Instance.IsPluginActive(first.Id));
            using var bitmap = new SKBitmap(48, 48);
            bitmap.Erase(SKColors.Red);
            var png = Convert.ToBase64String(bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray());
            await OnMain(() => fixture.Host.NavigateWebView("obnoza://setimage?data=" + Uri.EscapeDataString(png)));
            await fixture.WaitUntil(() => standIn.State.GetProperty("ShownPicture").GetString()?.StartsWith("pl_first") == true, seconds: 30);
            Assert.True(File.Exists(Path.Combine(standIn.StateDir, "files", standIn.State.GetProperty("ShownPicture").GetString()!)));

            // A file request outside the plugin's folder is answered with a refusal.
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(TextWriter.Synchronized(output));
            try
            {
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
            foreach (var instance in PluginManager.Instance.MyPlugins)
                instance.IsEnabled = instance == first || instance == second;
            first.DisplayDurationSeconds = 1;
            await OnMain(() => Click(page.FindByName<Button>("PlaylistButton")));
            await fixture.WaitUntil(() => PluginManager.Instance.ActivePluginId == second.Id);
            await OnMain(() => Click(page.FindByName<Button>("StopPlaylistButton")));
            Assert.True(PluginManager.Instance.IsPlaylistPaused);
        }
        finally
        {
            Environment.SetEnvironmentVariable(ObnoZaManager.PortsVariable, null);
            standIn.Kill();
            // The next stand-in may get the same pseudo-terminal: it must be found as a new device.
            await OnMain(() => UserSettings.Instance.RemoveDeviceModel(standIn.Port));
        }
    }

    private DeviceModel AddDevice()
    {
        var model = new DeviceModel("test-" + Guid.NewGuid().ToString("N")[..8], DeviceEnum.ObnoZaDevice, "Test", null, ConnectionTypeEnum.Cloud, "obnoza_device.png");
        fixture.Host.Invoke(() => { UserSettings.Instance.DeviceList.Add(model); return Task.CompletedTask; }).GetAwaiter().GetResult();
        return model;
    }

    private async Task<PluginsPage> OpenIntegrationsAsync(DeviceModel device)
    {
        await OnMain(() => Shell.Current.GoToAsync("//Help"));
        await OnMain(() => Shell.Current.GoToAsync($"//Integrations?port={Uri.EscapeDataString(device.Key)}"));
        await fixture.WaitUntil(() => PluginManager.Instance.AvailablePlugins.Any(t => t.Id == "clock") && Shell.Current.CurrentPage is PluginsPage);
        return await fixture.Host.Invoke(() => Task.FromResult((PluginsPage)Shell.Current.CurrentPage));
    }

    private Task OnMain(Func<Task> action) => fixture.Host.Invoke(action);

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
        foreach (var (name, text) in files.Concat(extra))
        {
            using var writer = new StreamWriter(zip.CreateEntry(name).Open());
            writer.Write(text);
        }
        return path;
    }

    private static T? Find<T>(Element root, Func<T, bool> match) where T : Element =>
        root.GetVisualTreeDescendants().OfType<T>().FirstOrDefault(match);

    private static bool IsImage(Button button, string file) => button.ImageSource is FileImageSource f && f.File == file;

    private static bool IsInstallZip(Button button) => IsImage(button, "upload_white.png");

    private static void Click(Button button) => ((IButtonController)button).SendClicked();

    private static void Click(ImageButton button) => ((IButtonController)button).SendClicked();

    /// <summary>A tap on the view, as the platform's gesture handler reports it.</summary>
    private static void Tap(View view, TapGestureRecognizer tap) =>
        typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(tap, [view, null]);
}
