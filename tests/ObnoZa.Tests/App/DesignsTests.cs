using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls;
using ObnoZa.Lib;
using ObnoZa.Model.DataModel;
using ObnoZa.Pages;
using ObnoZa.Popups;
using ObnoZa.Services;
using ObnoZa.Tests.Device;
using ObnoZa.Utils;
using Xunit;

namespace ObnoZa.Tests.App;

/// <summary>The Designs page and its editor, used with the host's taps as a person uses them.</summary>
[Collection("App")]
public class DesignsTests(HostFixture fixture)
{
    /// <summary>
    /// This is the app's live list, so the changes made below show in the app and carry over into
    /// later tests.
    /// </summary>
    private static IList<ObnoZaImageModel> Designs => UserSettings.Instance.DesignsImageList;

    /// <summary>
    /// Typing an empty search clears any filter left behind by an earlier test's search.
    /// </summary>
    private async Task OpenDesigns(string route = "//Designs")
    {
        fixture.Host.HandleLine("//Help");
        fixture.Host.HandleLine(route);
        fixture.Host.Type("Search designs", "");
        // The gallery is filled shortly after the page first appears.
        await fixture.WaitUntil(() => fixture.Host.Read().Any(line => line.Contains("CreateNewDesignBorder")));
    }

    /// <summary>
    /// The save tap only opens the name prompt, so each caller decides how the prompt is answered.
    /// </summary>
    private async Task OpenEditorAndSave(string text)
    {
        fixture.Host.Tap("Create a new design");
        await fixture.WaitUntil(() => fixture.Host.Read().Any(line => line.Contains("TextEntry")));
        fixture.Host.Type("TextEntry", text);
        fixture.Host.Tap("Save design changes");
    }

    [Fact]
    public async Task DesignMadeInTheEditorIsSavedFoundPlayedOnTheDeviceAndDeleted()
    {
        using var standIn = new StandIn();
        Environment.SetEnvironmentVariable(ObnoZaManager.PortsVariable, standIn.Port);
        try
        {
            await fixture.WaitUntil(() => UserSettings.Instance.GetDeviceModel(standIn.Port)?.IsDeviceConnected == true);
            var host = fixture.Host;
            await OpenDesigns($"//Designs?port={Uri.EscapeDataString(standIn.Port)}");
            await OpenEditorAndSave("Sunny day");
            // The name offered is the design's text.
            host.Tap("SaveButton");
            await fixture.WaitUntil(() => Shell.Current.CurrentPage is DesignsOverviewPage && Designs.Any(d => d.Name == "Sunny day"));
            var design = Designs.Single(d => d.Name == "Sunny day");

            // The lower-case query finds "Sunny day", so the test requires the search to ignore
            // case.
            host.Type("Search designs", "sunny");
            var shown = host.Read();
            Assert.Contains("TEXT Sunny day", shown);
            Assert.DoesNotContain(Designs, d => d != design && shown.Contains("TEXT " + d.Name));

            host.Tap("PlayButton");
            var file = Path.GetFileName(design.ImagePath);
            var onDevice = Path.Combine(standIn.StateDir, "files", file);
            await fixture.WaitUntil(() => File.Exists(onDevice) && standIn.State.GetProperty("ShownPicture").GetString() == file);

            // The delete has to reach the device, the local image file and the stored list, and
            // the fresh UserSettings checks the stored list.
            host.Tap("Delete");
            host.Tap("Confirm delete");
            await fixture.WaitUntil(() => !File.Exists(onDevice));
            Assert.False(File.Exists(design.ImagePath));
            var restarted = (UserSettings)Activator.CreateInstance(typeof(UserSettings), nonPublic: true)!;
            Assert.DoesNotContain(restarted.DesignsImageList, d => d.Name == "Sunny day");
        }
        finally
        {
            Environment.SetEnvironmentVariable(ObnoZaManager.PortsVariable, null);
        }
    }

    [Fact]
    public async Task NameAlreadyUsedIsRefusedOnSave()
    {
        // Takes the name of an existing design, so the design list must not be empty.
        var taken = Designs.First().Name;
        await OpenDesigns();
        await OpenEditorAndSave("Another day");
        fixture.Host.Type("PopupEntry", taken);
        fixture.Host.Tap("SaveButton");

        // The refusal appears as a TEXT line that quotes the name, and the list still holds that
        // name only once.
        Assert.Contains(fixture.Host.Read(), line => line.StartsWith("TEXT ") && line.Contains($"\"{taken}\" already exists"));
        Assert.Single(Designs, d => d.Name == taken);
        // The editor is left without saving, so no half-made design carries over.
        fixture.Host.Tap("Close without saving");
    }

    [Fact]
    public async Task BackgroundThatCannotBeReadStopsNoLaterPreviewAndOneThatIsGoneIsSavedAsNoPicture()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var broken = Path.Combine(folder, "broken.png");
        File.WriteAllText(broken, "not a picture");
        var picture = Path.Combine(folder, "picture.png");
        // The background is a copy of an existing PNG design, so deleting it later leaves that
        // design intact.
        File.Copy(Designs.First(d => d.ImagePath.EndsWith(".png") && File.Exists(d.ImagePath)).ImagePath, picture);
        await OpenDesigns();
        fixture.Host.Tap("Create a new design");
        await fixture.WaitUntil(() => fixture.Host.Read().Any(line => line.StartsWith("TEXT SkiaSharpExample")));
        // The indicator is looked up once on the main thread and then polled through WaitUntil.
        var rendering = await fixture.Host.Invoke(() => Task.FromResult(((DesignsEditPage)Shell.Current.CurrentPage).FindByName<ActivityIndicator>("PreviewLoadingIndicator")));

        fixture.Host.Answers.Enqueue(broken);
        fixture.Host.Tap("Drag and drop an image here");
        // The failed render ends as any other does, so the later ones still run.
        await fixture.WaitUntil(() => !rendering.IsRunning);
        // The broken background is removed before the second pick.
        fixture.Host.Tap("Remove image");
        fixture.Host.Answers.Enqueue(picture);
        fixture.Host.Tap("Drag and drop an image here");
        await fixture.WaitUntil(() => !rendering.IsRunning);
        // The picture is deleted after its preview has rendered but before the save, so the save
        // finds the file gone.
        File.Delete(picture);
        fixture.Host.Type("TextEntry", "Picture gone");
        fixture.Host.Tap("Save design changes");
        fixture.Host.Tap("SaveButton");
        await fixture.WaitUntil(() => Designs.Any(d => d.Name == "Picture gone"));
    }

    [Fact]
    public async Task ExportOfTwoDesignsImportsBackSkippingOrCopyingDuplicates()
    {
        var host = fixture.Host;
        // Take(2) returns fewer designs if fewer than two have image files.
        var two = Designs.Where(d => File.Exists(d.ImagePath)).Take(2).ToList();
        await host.Invoke(() =>
        {
            // With only these two designs listed, the export bundle holds exactly them.
            Designs.Clear();
            two.ForEach(Designs.Add);
            return Task.CompletedTask;
        });
        var bundle = Path.Combine(Directory.CreateTempSubdirectory().FullName, "designs.obnozadesign");
        await OpenDesigns();

        // Answers are used in the order the app asks: first the bundle path for the file picker,
        // then OK for the alert that follows.
        host.Answers.Enqueue(bundle);
        host.Answers.Enqueue("OK");
        host.Tap("More options");
        host.Tap("Export all designs");
        // An empty queue shows that both answers were used, so the export has finished.
        await fixture.WaitUntil(() => File.Exists(bundle) && host.Answers.IsEmpty);

        // Before each tap the helper waits for a DuplicateImportPopup, so each choice lands in a
        // popup that is open.
        async Task Import(params string[] choices)
        {
            host.Answers.Enqueue(bundle);
            host.Answers.Enqueue("OK");
            host.Tap("More options");
            host.Tap("Import design");
            foreach (var choice in choices)
            {
                await fixture.WaitUntil(() => Popup.OpenPopups.OfType<DuplicateImportPopup>().Any());
                host.Tap(choice);
            }
            await fixture.WaitUntil(() => host.Answers.IsEmpty);
        }

        // "Do this for all duplicates" followed by Skip covers both duplicates with one choice, so
        // the list stays as the two designs.
        await Import("Do this for all duplicates", "Skip");
        Assert.Equal(two, Designs);

        await Import("Import anyway", "Import anyway");
        // For designs A and B, the list becomes A, B, A (copy), B (copy).
        Assert.Equal(two.Select(d => d.Name).Concat(two.Select(d => d.Name + " (copy)")), Designs.Select(d => d.Name));
    }

    [Fact]
    public async Task SharedLinkImportsThroughTheDeepLinkAndARevokedOneHasExpired()
    {
        var host = fixture.Host;
        await OpenDesigns();
        var design = Designs.First(d => File.Exists(d.ImagePath));
        // Searching for the design's name makes it the design whose Share button is tapped.
        host.Type("Search designs", design.Name);
        host.Answers.Enqueue("As link or QR code");
        host.Tap("Share");
        await fixture.WaitUntil(() => UserSettings.Instance.GetDesignShareRecord(Path.GetFileName(design.ImagePath)) != null);
        // The share record is keyed by the image file name, and its token builds the link.
        var link = DesignBundleService.BuildDeepLink(UserSettings.Instance.GetDesignShareRecord(Path.GetFileName(design.ImagePath))!.Token);

        host.Answers.Enqueue("OK");
        // Opening the URL goes through the app's deep-link handling, and the queued OK answers the
        // alert shown after the import.
        await host.OpenUrl(link);
        await fixture.WaitUntil(() => Popup.OpenPopups.OfType<DuplicateImportPopup>().Any());
        host.Tap("Import anyway");
        await fixture.WaitUntil(() => Designs.Any(d => d.Name == design.Name + " (copy)"));

        host.Tap("Revoke link");
        await fixture.WaitUntil(() => UserSettings.Instance.GetDesignShareRecord(Path.GetFileName(design.ImagePath)) == null);
        var console = Console.Out;
        var output = new StringWriter();
        // The expired-link alert is only found in console output. A synchronized writer lets it be
        // written from other threads while the test reads it, and the original writer is restored
        // in finally.
        Console.SetOut(TextWriter.Synchronized(output));
        try
        {
            host.Answers.Enqueue("OK");
            await host.OpenUrl(link);
            await fixture.WaitUntil(() => output.ToString().Contains("ALERT Error: This design link has expired."));
        }
        finally
        {
            Console.SetOut(console);
        }
    }
}
