using System.Net.Http.Json;
using System.Text.Json;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls;
using ObnoZa.Controls;
using ObnoZa.Lib;
using ObnoZa.Model.DataModel;
using ObnoZa.Model.Enum;
using ObnoZa.Pages;
using ObnoZa.Popups;
using ObnoZa.Services;
using ObnoZa.Tests.Device;
using ObnoZa.Utils;
using SkiaSharp;
using Xunit;

namespace ObnoZa.Tests.App;

/// <summary>
/// The gallery's jobs on stubs/Servers. "Play", "Download" and "Save as new design" are the context
/// menu of the first card shown: Red ball, the first image of Shapes.
/// </summary>
[Collection("App")]
public class GalleryTests(HostFixture fixture)
{
    [Fact]
    public async Task CategoriesAndTheirImagesComeFromTheGalleryAndFromTheCacheWhenItIsDown()
    {
        var page = await OpenAsync();
        // A fresh load shows exactly one category section; further categories come only by
        // scrolling.
        await fixture.WaitUntil(() => Sections(page).Count == 1);
        Assert.Equal(["Red ball", "Green box", "Blue star"], Titles(Sections(page)["Shapes"]));
        // Scrolling to the end loads the next category.
        await ScrollAsync(page);
        await fixture.WaitUntil(() => Sections(page).ContainsKey("Sky"));

        // With the server stopped, Reload can only show what the first load fetched, so Sky is
        // checked only after it was loaded once while the server was up.
        await fixture.Server.DisposeAsync();
        try
        {
            fixture.Host.Tap("Reload");
            await fixture.WaitUntil(() => Sections(page).ContainsKey("Shapes"));
            await ScrollAsync(page);
            await fixture.WaitUntil(() => Sections(page).ContainsKey("Sky"));
            Assert.Equal("Yellow sun", Titles(Sections(page)["Sky"])[0]);
        }
        finally
        {
            // The fixture's server is shared, so it is restarted even when an assertion above
            // fails.
            await fixture.Server.RestartAsync();
        }
    }

    [Fact]
    public async Task SearchFindsMatchingImagesAndGifsAndTheNextPage()
    {
        var page = await OpenAsync();
        fixture.Host.Type("GallerySearchBar", "ball");
        fixture.Host.Enter("GallerySearchBar");
        var gifs = page.FindByName<FlexLayout>("GifsResults");
        await fixture.WaitUntil(() => Titles(page.FindByName<FlexLayout>("IgSearchResults")).Count == 2 && Titles(gifs).Count == 30);
        Assert.Equal(["Red ball", "Sea ball"], Titles(page.FindByName<FlexLayout>("IgSearchResults")));
        Assert.Equal("Bouncing ball 1", Titles(gifs)[0]);

        // The page swaps its contents for the next page instead of appending it, so the count
        // drops from 30 to 6 and the first title moves from 1 to 31.
        fixture.Host.Tap("Next page");
        await fixture.WaitUntil(() => Titles(gifs).Count == 6);
        Assert.Equal("Bouncing ball 31", Titles(gifs)[0]);
    }

    [Fact]
    public async Task ImageSentToTheDeviceIsShownThereInItsColourAndCountedAndAGifAtTheScreensSize()
    {
        using var standIn = new StandIn();
        Environment.SetEnvironmentVariable(ObnoZaManager.PortsVariable, standIn.Port);
        try
        {
            await fixture.WaitUntil(() => UserSettings.Instance.GetDeviceModel(standIn.Port)?.IsDeviceConnected == true);
            var page = await OpenAsync(standIn.Port);
            await fixture.WaitUntil(() => Sections(page).ContainsKey("Shapes"));
            fixture.Host.Tap("Play");

            // The upload and display over the serial link can be slow, hence the longer wait.
            await fixture.WaitUntil(() => standIn.State.GetProperty("ShownPicture").GetString() != null, seconds: 60);
            var shown = standIn.State.GetProperty("ShownPicture").GetString()!;
            using (var picture = SKBitmap.Decode(Path.Combine(standIn.StateDir, "files", shown)))
                Assert.Equal(SKColors.Red, picture.GetPixel(2, 2));
            // The colour comes from the image address's ?color=.
            Assert.Equal("ff0000", standIn.State.GetProperty("LedColor").GetString());
            using var http = new HttpClient();
            // Play also reports a download of image 1, Red ball, to the gallery's counter.
            var counted = await http.GetFromJsonAsync<JsonElement>($"{fixture.Server.Url}/api/v1/gallery/images/1/downloads");
            Assert.True(counted.GetProperty("downloads").GetInt32() > 0);

            // The gallery's GIFs are 60×70.
            fixture.Host.Type("GallerySearchBar", "ball");
            fixture.Host.Enter("GallerySearchBar");
            await fixture.WaitUntil(() => Titles(page.FindByName<FlexLayout>("GifsResults")).Count > 0);
            fixture.Host.Tap("GifsResults > Play");
            await fixture.WaitUntil(() => standIn.State.GetProperty("ShownPicture").GetString()!.EndsWith(".gif"), seconds: 60);
            using (var gif = SKBitmap.Decode(Path.Combine(standIn.StateDir, "files", standIn.State.GetProperty("ShownPicture").GetString()!)))
                Assert.Equal((240, 280), (gif.Width, gif.Height));
        }
        finally
        {
            Environment.SetEnvironmentVariable(ObnoZaManager.PortsVariable, null);
            // The next stand-in may get the same pty: it must be found as a new device.
            standIn.Kill();
            // The model is removed only after the app sees the disconnect, so that the app cannot
            // add it back.
            await fixture.WaitUntil(() => UserSettings.Instance.GetDeviceModel(standIn.Port)?.Connected != true);
            await fixture.Host.Invoke(() => Task.FromResult(UserSettings.Instance.DeviceList.Remove(UserSettings.Instance.GetDeviceModel(standIn.Port)!)));
        }
    }

    [Fact]
    public async Task ImageSentToACloudDeviceIsUploadedAndShownOverTheBridgeInItsColour()
    {
        // The fixture enrolls the device with the server and subscribes to it over the bridge, so
        // Play goes to the cloud instead of to a port.
        var device = await fixture.AddCloudDeviceAsync("Wall");
        var id = device.DeviceId;
        await fixture.WaitUntil(() => device.Connected);
        var page = await OpenAsync(id);
        await fixture.WaitUntil(() => Sections(page).ContainsKey("Shapes"));
        fixture.Host.Tap("Play");

        using var http = new HttpClient { BaseAddress = new Uri($"{fixture.Server.Url}/api/v1/device/{id}/") };
        JsonElement status;
        string shown;
        var deadline = DateTime.UtcNow.AddSeconds(30);
        // Polls the device's status and its AT+SP? answer every 300 ms until both show the image.
        // If the 30 seconds run out first, the assertions below fail on the last values read.
        do
        {
            await Task.Delay(300);
            status = await http.GetFromJsonAsync<JsonElement>("status");
            var reply = await http.PostAsJsonAsync("commands", new { command = "AT+SP?" });
            shown = (await reply.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("response").GetString()!;
        } while ((!shown.StartsWith("+SP: SkiaSharpExample") || status.GetProperty("led_color_r").ValueKind == JsonValueKind.Null)
                 && DateTime.UtcNow < deadline);
        var latest = await http.GetFromJsonAsync<JsonElement>("image/latest");
        // The shown picture must be the file the server last received, not any earlier upload.
        Assert.StartsWith($"+SP: {latest.GetProperty("filename").GetString()}", shown);
        Assert.True(status.GetProperty("led_color_r").GetInt32() > 0);
        // Red ball sends red: a nonzero red channel and no green.
        Assert.Equal(0, status.GetProperty("led_color_g").GetInt32());
    }

    [Fact]
    public async Task ImageSavedAsDesignIsInTheDesignsListWithTheChosenNameAndColour()
    {
        var page = await OpenAsync();
        await fixture.WaitUntil(() => Sections(page).ContainsKey("Shapes"));
        fixture.Host.Tap("Save as new design");
        // Preparing the design downloads the image first, hence the longer wait.
        await fixture.WaitUntil(() => Popup.OpenPopups.OfType<SaveAsNewDesignPopup>().Any(), seconds: 30);
        // The popup offers the image's title and ambient colour.
        Assert.Contains("ENTRY Enter a name | Design name | NameEntry: Red ball", fixture.Host.Read());
        Assert.Contains("ENTRY #FF0000 | Hex color code: #FF0000", fixture.Host.Read());
        fixture.Host.Type("NameEntry", "My ball");
        fixture.Host.Type("Hex color code", "#00FF00");
        fixture.Host.Tap("Apply");
        fixture.Host.Tap("Save");
        await fixture.WaitUntil(() => Popup.OpenPopups.OfType<InfoPopup>().Any());
        await fixture.Host.Invoke(async () => await Popup.OpenPopups.OfType<InfoPopup>().Single().CloseAsync());

        // Uses a new instance, not the shared Instance, so the check rests on what the constructor
        // reads back and not on the in-memory list.
        var saved = (UserSettings)Activator.CreateInstance(typeof(UserSettings), nonPublic: true)!;
        var design = saved.DesignsImageList.Last();
        Assert.Equal(("My ball", "00FF00"), (design.Name, design.LedColor));
        Assert.True(File.Exists(design.ImagePath));

        // A GIF that cannot be downloaded is not saved, and says why.
        fixture.Host.Type("GallerySearchBar", "ball");
        fixture.Host.Enter("GallerySearchBar");
        await fixture.WaitUntil(() => Titles(page.FindByName<FlexLayout>("GifsResults")).Count > 0);
        // The server stops after the GIF results are listed, so only the GIF's download fails.
        await fixture.Server.DisposeAsync();
        var console = Console.Out;
        var output = new StringWriter();
        // The host writes from other threads, so the capture writer is synchronized.
        Console.SetOut(TextWriter.Synchronized(output));
        try
        {
            // The queued answer closes the error alert, so the tap does not wait on it.
            fixture.Host.Answers.Enqueue("OK");
            fixture.Host.Tap("GifsResults > Save as new design");
            await fixture.WaitUntil(() => output.ToString().Contains("ALERT Error: Connection refused"));
        }
        finally
        {
            Console.SetOut(console);
            await fixture.Server.RestartAsync();
        }
    }

    [Fact]
    public async Task DownloadedImageIsWrittenWhereTheSaveDialogSays()
    {
        var page = await OpenAsync();
        await fixture.WaitUntil(() => Sections(page).ContainsKey("Shapes"));
        var path = Path.Combine(Directory.CreateTempSubdirectory("obnoza-download").FullName, "ball.png");
        // The queued path answers the save dialog that Download opens.
        fixture.Host.Answers.Enqueue(path);
        fixture.Host.Tap("Download");
        await fixture.WaitUntil(() => File.Exists(path) && new FileInfo(path).Length > 0);
        using var http = new HttpClient();
        // The file must match the gallery's copy byte for byte.
        Assert.Equal(await http.GetByteArrayAsync($"{fixture.Server.Url}/api/v1/gallery/files/red-ball.png"), File.ReadAllBytes(path));
    }

    [Fact]
    public async Task TooManyRequestsBacksOffAndThenLoads()
    {
        // Without cached categories, the first load has to reach the rate-limited server.
        var cache = Path.Combine(FileSystem.CacheDirectory, "gallery");
        if (Directory.Exists(cache))
            Directory.Delete(cache, recursive: true);
        // The first three categories are fetched together first, then the first one again.
        using var http = new HttpClient();
        (await http.PostAsync($"{fixture.Server.Url}/api/v1/gallery/rate-limit?requests=4", null)).EnsureSuccessStatusCode();
        var page = await OpenAsync();
        await Task.Delay(1500);
        // After 1.5 seconds nothing is shown, so the load is still waiting after the 429 answers.
        Assert.Empty(Sections(page));

        // Scrolling asks for more once the pause is over, and Shapes then loads.
        await ScrollAsync(page);
        await fixture.WaitUntil(() => Sections(page).ContainsKey("Shapes"));

        // With the categories cached and their images not, a reload during the pause after a 429 ends the first load quietly.
        foreach (var file in Directory.GetFiles(cache, "category_*.json"))
            File.Delete(file);
        (await http.PostAsync($"{fixture.Server.Url}/api/v1/gallery/rate-limit?requests=4", null)).EnsureSuccessStatusCode();
        var console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(TextWriter.Synchronized(output));
        try
        {
            // The second Reload, 250 ms later, falls inside the pause that follows the 429, and it
            // ends the first load.
            fixture.Host.Tap("Reload");
            await Task.Delay(250);
            fixture.Host.Tap("Reload");
            await Task.Delay(1000);
            // A cancelled load must end without printing its exception.
            Assert.DoesNotContain("TaskCanceledException", output.ToString());
        }
        finally
        {
            Console.SetOut(console);
            (await http.PostAsync($"{fixture.Server.Url}/api/v1/gallery/rate-limit?requests=0", null)).EnsureSuccessStatusCode();
        }
    }

    /// <summary>Opens the gallery with no search, loaded again.</summary>
    private async Task<OnlineGalleryPage> OpenAsync(string? port = null)
    {
        var page = await fixture.Host.Invoke(async () =>
        {
            // Going to Help first makes the gallery route a new navigation, so the port query is
            // applied each time.
            await Shell.Current.GoToAsync("//Help");
            await Shell.Current.GoToAsync(port == null ? "//OnlineGallery" : $"//OnlineGallery?port={Uri.EscapeDataString(port)}");
            return (OnlineGalleryPage)Shell.Current.CurrentPage;
        });
        // Clearing the search and reloading drops any results left by an earlier test.
        fixture.Host.Type("GallerySearchBar", "");
        fixture.Host.Tap("Reload");
        return page;
    }

    /// <summary>The category sections shown, by name.</summary>
    private static Dictionary<string, FlexLayout> Sections(OnlineGalleryPage page) =>
        page.FindByName<VerticalStackLayout>("IgCategoriesContainer").Children.OfType<VerticalStackLayout>()
            .ToDictionary(s => ((Label)s.Children[0]).Text, s => (FlexLayout)s.Children[1]);

    /// <summary>
    /// Gallery images and GIF results bind different item types; any other child yields an empty
    /// title, so it is still counted.
    /// </summary>
    private static List<string> Titles(FlexLayout results) =>
        results.Children.Select(c => ((BindableObject)c).BindingContext switch { IgImage i => i.Title, KlipyImage k => k.Title, _ => "" }).ToList();

    /// <summary>Scrolls the gallery, as the platform reports it.</summary>
    private Task ScrollAsync(OnlineGalleryPage page) => fixture.Host.Invoke(() =>
    {
        // Setting the position through the controller runs the page's scroll handling as a
        // platform report would; the one-unit step past ScrollY is enough to trigger loading the
        // next category.
        var scroll = page.FindByName<ScrollView>("GalleryScrollView");
        ((IScrollViewController)scroll).SetScrolledPosition(0, scroll.ScrollY + 1);
        return Task.CompletedTask;
    });
}
