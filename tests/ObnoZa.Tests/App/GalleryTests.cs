using System.Net.Http.Json;
using System.Reflection;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls;
using ObnoZa.Controls;
using ObnoZa.Lib;
using ObnoZa.Model.DataModel;
using ObnoZa.Pages;
using ObnoZa.Popups;
using ObnoZa.Tests.Device;
using ObnoZa.Utils;
using SkiaSharp;
using Xunit;

namespace ObnoZa.Tests.App;

[Collection("App")]
public class GalleryTests(HostFixture fixture)
{
    private static readonly MethodInfo SendTapped = typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic)!;

    [Fact]
    public async Task CategoriesAndTheirImagesComeFromTheGalleryAndFromTheCacheWhenItIsDown()
    {
        var page = await OpenAsync();
        await fixture.WaitUntil(() => Sections(page).Count == 1);
        Assert.Equal(["Red ball", "Green box", "Blue star"], Titles(Sections(page)["Shapes"]));

        // Scrolling to the end loads the next category.
        await fixture.Host.Invoke(() => Task.FromResult(Scroll(page)));
        await fixture.WaitUntil(() => Sections(page).ContainsKey("Sky"));

        await fixture.Server.DisposeAsync();
        try
        {
            await fixture.Host.Invoke(() =>
            {
                Reload(page);
                return Task.FromResult(true);
            });
            await fixture.WaitUntil(() => Sections(page).ContainsKey("Shapes"));
            await fixture.Host.Invoke(() => Task.FromResult(Scroll(page)));
            await fixture.WaitUntil(() => Sections(page).ContainsKey("Sky"));
            Assert.Equal("Yellow sun", Titles(Sections(page)["Sky"])[0]);
        }
        finally
        {
            await fixture.Server.RestartAsync();
        }
    }

    [Fact]
    public async Task SearchFindsMatchingImagesAndGifsAndTheNextPage()
    {
        var page = await OpenAsync();
        await fixture.Host.Invoke(() =>
        {
            var bar = page.FindByName<StyledSearchBar>("GallerySearchBar");
            bar.Text = "ball";
            ((ISearchBarController)bar).OnSearchButtonPressed();
            return Task.FromResult(true);
        });
        var gifs = page.FindByName<FlexLayout>("GifsResults");
        await fixture.WaitUntil(() => Titles(page.FindByName<FlexLayout>("IgSearchResults")).Count == 2 && Titles(gifs).Count == 30);
        Assert.Equal(["Red ball", "Sea ball"], Titles(page.FindByName<FlexLayout>("IgSearchResults")));
        Assert.Equal("Bouncing ball 1", Titles(gifs)[0]);

        await fixture.Host.Invoke(() => Task.FromResult(Click(page.FindByName<PaginationControl>("GifsPagerTop").FindByName<Button>("NextBtn"))));
        await fixture.WaitUntil(() => Titles(gifs).Count == 6);
        Assert.Equal("Bouncing ball 31", Titles(gifs)[0]);
    }

    [Fact]
    public async Task ImageSentToTheDeviceIsShownThereInItsColour()
    {
        using var standIn = new StandIn();
        Environment.SetEnvironmentVariable(ObnoZaManager.PortsVariable, standIn.Port);
        try
        {
            await fixture.WaitUntil(() => UserSettings.Instance.GetDeviceModel(standIn.Port)?.IsDeviceConnected == true);
            var page = await OpenAsync(standIn.Port);
            await fixture.WaitUntil(() => Sections(page).ContainsKey("Shapes"));
            await fixture.Host.Invoke(() => Task.FromResult(Tap(Card(Sections(page)["Shapes"], "Red ball"))));

            await fixture.WaitUntil(() => standIn.State.GetProperty("ShownPicture").GetString() != null, seconds: 60);
            var shown = standIn.State.GetProperty("ShownPicture").GetString()!;
            using (var picture = SKBitmap.Decode(Path.Combine(standIn.StateDir, "files", shown)))
                Assert.Equal(SKColors.Red, picture.GetPixel(2, 2));
            Assert.Equal("ff0000", standIn.State.GetProperty("LedColor").GetString());
            using var http = new HttpClient();
            var counted = await http.GetFromJsonAsync<Dictionary<string, int>>($"{fixture.Server.Url}/api/v1/gallery/images/1/downloads");
            Assert.True(counted!["downloads"] > 0);
        }
        finally
        {
            Environment.SetEnvironmentVariable(ObnoZaManager.PortsVariable, null);
            // The next stand-in may get the same pty: it must be found as a new device.
            standIn.Kill();
            await fixture.WaitUntil(() => UserSettings.Instance.GetDeviceModel(standIn.Port)?.Connected != true);
            await fixture.Host.Invoke(() => Task.FromResult(UserSettings.Instance.DeviceList.Remove(UserSettings.Instance.GetDeviceModel(standIn.Port)!)));
        }
    }

    [Fact]
    public async Task ImageSavedAsDesignIsInTheDesignsListWithTheChosenNameAndColour()
    {
        var page = await OpenAsync();
        await fixture.WaitUntil(() => Sections(page).ContainsKey("Shapes"));
        await fixture.Host.Invoke(() =>
        {
            var menu = (MenuFlyout)FlyoutBase.GetContextFlyout(Card(Sections(page)["Shapes"], "Blue star"));
            ((IMenuItemController)menu.OfType<MenuFlyoutItem>().Last()).Activate();
            return Task.FromResult(true);
        });
        await fixture.WaitUntil(() => Popup.OpenPopups.OfType<SaveAsNewDesignPopup>().Any(), seconds: 30);
        await fixture.Host.Invoke(() =>
        {
            var popup = Popup.OpenPopups.OfType<SaveAsNewDesignPopup>().Single();
            // The popup offers the image's ambient colour and its title.
            Assert.Equal(SKColors.Blue, popup.FindByName<HsvColorPicker>("ColorPicker").SelectedColor);
            popup.FindByName<Entry>("NameEntry").Text = "My star";
            popup.FindByName<HsvColorPicker>("ColorPicker").SelectedColor = SKColors.Lime;
            // Save is the last button, after Skip.
            return Task.FromResult(Click(((IVisualTreeElement)popup).GetVisualTreeDescendants().OfType<Button>().Last()));
        });
        await fixture.WaitUntil(() => Popup.OpenPopups.OfType<InfoPopup>().Any());
        await fixture.Host.Invoke(async () => await Popup.OpenPopups.OfType<InfoPopup>().Single().CloseAsync());

        var saved = (UserSettings)Activator.CreateInstance(typeof(UserSettings), nonPublic: true)!;
        var design = saved.DesignsImageList.Single(d => d.Name == "My star");
        Assert.Equal("00FF00", design.LedColor);
        Assert.True(File.Exists(design.ImagePath));
    }

    [Fact]
    public async Task TooManyRequestsBacksOffAndThenLoads()
    {
        if (Directory.Exists(Path.Combine(FileSystem.CacheDirectory, "gallery")))
            Directory.Delete(Path.Combine(FileSystem.CacheDirectory, "gallery"), recursive: true);
        // The first three categories are fetched together first, then the first one again.
        using var http = new HttpClient();
        (await http.PostAsync($"{fixture.Server.Url}/api/v1/gallery/rate-limit?requests=4", null)).EnsureSuccessStatusCode();
        var page = await OpenAsync();
        await Task.Delay(1500);
        Assert.Empty(Sections(page));

        await fixture.Host.Invoke(() => Task.FromResult(Scroll(page)));
        await fixture.WaitUntil(() => Sections(page).ContainsKey("Shapes"));
    }

    /// <summary>Opens the gallery with no search, loaded again.</summary>
    private Task<OnlineGalleryPage> OpenAsync(string? port = null) => fixture.Host.Invoke(async () =>
    {
        await Shell.Current.GoToAsync("//Help");
        await Shell.Current.GoToAsync(port == null ? "//OnlineGallery" : $"//OnlineGallery?port={Uri.EscapeDataString(port)}");
        var page = (OnlineGalleryPage)Shell.Current.CurrentPage;
        page.FindByName<StyledSearchBar>("GallerySearchBar").Text = "";
        Reload(page);
        return page;
    });

    /// <summary>The category sections shown, by name.</summary>
    private static Dictionary<string, FlexLayout> Sections(OnlineGalleryPage page) =>
        page.FindByName<VerticalStackLayout>("IgCategoriesContainer").Children.OfType<VerticalStackLayout>()
            .ToDictionary(s => ((Label)s.Children[0]).Text, s => (FlexLayout)s.Children[1]);

    private static List<string> Titles(FlexLayout results) =>
        results.Children.Select(c => ((BindableObject)c).BindingContext switch { IgImage i => i.Title, KlipyImage k => k.Title, _ => "" }).ToList();

    /// <summary>The card's border, which takes the taps and holds the context menu.</summary>
    private static Border Card(FlexLayout results, string title) =>
        results.Children.OfType<Layout>().Single(c => ((IgImage)c.BindingContext).Title == title).Children.OfType<Border>().Single();

    private static bool Tap(View view)
    {
        foreach (var tap in view.GestureRecognizers.OfType<TapGestureRecognizer>())
            SendTapped.Invoke(tap, [view, null]);
        return true;
    }

    private static bool Click(IView? button)
    {
        ((IButtonController)button!).SendClicked();
        return true;
    }

    private static bool Scroll(OnlineGalleryPage page)
    {
        var scroll = (IScrollViewController)page.FindByName<ScrollView>("GalleryScrollView");
        scroll.SetScrolledPosition(0, ((ScrollView)scroll).ScrollY + 1);
        return true;
    }

    private static void Reload(OnlineGalleryPage page) =>
        Click(Find<ImageButton>(page, b => b.Source is FileImageSource { File: "refresh_circle.png" }));

    private static T Find<T>(Element root, Func<T, bool> match) where T : Element =>
        ((IVisualTreeElement)root).GetVisualTreeDescendants().OfType<T>().First(match);
}
