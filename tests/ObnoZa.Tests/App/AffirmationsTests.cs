using System.Diagnostics;
using CommunityToolkit.Maui.Views;
using ObnoZa.Lib;
using ObnoZa.Popups;
using ObnoZa.Tests.Device;
using ObnoZa.Utils;
using Xunit;

namespace ObnoZa.Tests.App;

/// <summary>The affirmation pages, worked with the host's taps as a person works them.</summary>
[Collection("App")]
public class AffirmationsTests(HostFixture fixture)
{
    /// <summary>Runs the job with stubs/Device found by the USB scan, and takes the device off the list after.</summary>
    private async Task WithDevice(Func<StandIn, Task> job)
    {
        using var standIn = new StandIn();
        Environment.SetEnvironmentVariable(ObnoZaManager.PortsVariable, standIn.Port);
        try
        {
            // Until the scan adds a model for the port, the null model compares false, so the wait
            // keeps polling.
            await fixture.WaitUntil(() => UserSettings.Instance.GetDeviceModel(standIn.Port)?.IsDeviceConnected == true);
            await fixture.ClosePopups();
            // Help is opened first, so the Affirmations route that follows is a change of page
            // even if an earlier test ended on it.
            fixture.Host.HandleLine("//Help");
            // EscapeDataString keeps the port as a single query value, whatever characters it
            // holds.
            fixture.Host.HandleLine($"//Affirmations?port={Uri.EscapeDataString(standIn.Port)}");
            await job(standIn);
        }
        finally
        {
            // The variable is cleared before the kill, so the port is no longer listed when the
            // disconnect is awaited.
            Environment.SetEnvironmentVariable(ObnoZaManager.PortsVariable, null);
            standIn.Kill();
            await fixture.WaitUntil(() => !UserSettings.Instance.GetDeviceModel(standIn.Port)!.Connected);
            await fixture.Host.Invoke(() =>
            {
                UserSettings.Instance.RemoveDeviceModel(standIn.Port);
                return Task.CompletedTask;
            });
        }
    }

    private Task Shown(StandIn standIn, Func<string?, bool> picture) =>
        fixture.WaitUntil(() => picture(standIn.State.GetProperty("ShownPicture").GetString()));

    private void NewAffirmation(string text)
    {
        fixture.Host.Tap("Create new");
        fixture.Host.Type("TextEntry", text);
    }

    /// <summary>
    /// The Save tap opens the name prompt, and its PopupEntry and SaveButton are used next, in that
    /// order.
    /// </summary>
    private void Save(string name)
    {
        fixture.Host.Tap("Save");
        fixture.Host.Type("PopupEntry", name);
        fixture.Host.Tap("SaveButton");
    }

    [Fact]
    public Task TemplatePlayedFromItsMenuIsUploadedAndShownOnTheDevice() => WithDevice(async standIn =>
    {
        fixture.Host.Menu("Busy");
        fixture.Host.Tap("Play");
        // The device reports the file name it shows, so the template plays under its own name,
        // Busy.png.
        await Shown(standIn, p => p == "Busy.png");
        Assert.True(File.Exists(Path.Combine(standIn.StateDir, "files", "Busy.png")));
    });

    [Fact]
    public Task AffirmationSavedInTheEditorIsListedAndPlays() => WithDevice(async standIn =>
    {
        NewAffirmation("Be kind today");
        Save("Kindness");
        // The saved model is read only once the list shows the new name; the device reports its
        // image's file name, not the affirmation's name.
        await fixture.WaitUntil(() => fixture.Host.Read().Contains("TEXT Kindness"));
        var saved = Path.GetFileName(UserSettings.Instance.AffirmationsImageList.Single(a => a.Name == "Kindness").ImagePath);

        fixture.Host.Tap("Kindness");
        await Shown(standIn, p => p == saved);
    });

    [Fact]
    public async Task PhraseAddedToTheListComesBackAfterARestartAndIsPutInTheTextBoxEachTimeItIsChosen()
    {
        await fixture.ClosePopups();
        fixture.Host.HandleLine("//Affirmations");
        NewAffirmation("Breathe");
        fixture.Host.Tap("arrow_square_right.png");

        // A UserSettings built through its non-public constructor loads the stored settings again,
        // which stands in for a restart.
        var restarted = (UserSettings)Activator.CreateInstance(typeof(UserSettings), nonPublic: true)!;
        Assert.Contains(restarted.AffirmationsList, a => a.Text == "Breathe");
        // Two rounds show that picking the phrase replaces the typed text every time, not only the
        // first time.
        for (var time = 0; time < 2; time++)
        {
            fixture.Host.Type("TextEntry", "Something else");
            fixture.Host.Tap("Breathe");
            Assert.Contains("ENTRY Enter your text here | TextEntry: Breathe", fixture.Host.Read());
        }
    }

    [Fact]
    public async Task VideoBecomesAGifUnderOneMegabyteThatTheEditorSavesAsItsBackground()
    {
        var video = Path.Combine(Directory.CreateTempSubdirectory().FullName, "clip.mp4");
        // ffmpeg, which must be on the PATH, writes a 2-second 320x240 test clip at 25 frames per
        // second.
        using (var ffmpeg = Process.Start("ffmpeg", ["-loglevel", "error", "-f", "lavfi", "-i", "testsrc=duration=2:size=320x240:rate=25", "-pix_fmt", "yuv420p", video]))
            await ffmpeg.WaitForExitAsync();
        await fixture.ClosePopups();
        fixture.Host.HandleLine("//Affirmations");
        NewAffirmation("Moving on");

        // The queued answer becomes the file picker's reply to the next tap.
        fixture.Host.Answers.Enqueue(video);
        fixture.Host.Tap("Drag and drop an image here");
        // "End: 2.0 s" matches the clip's length, so the popup has read the video before Create
        // GIF is tapped.
        await fixture.WaitUntil(() => Popup.OpenPopups.OfType<VideoToGifPopup>().Any() && fixture.Host.Read().Contains("TEXT End: 2.0 s"));
        // The popup is kept so its ResultGifPath can still be read after it has closed.
        var popup = Popup.OpenPopups.OfType<VideoToGifPopup>().Single();
        fixture.Host.Tap("Create GIF");
        await fixture.WaitUntil(() => Popup.OpenPopups.Count == 0, seconds: 60);
        // 1024 * 1024 is 1,048,576 bytes.
        Assert.True(new FileInfo(popup.ResultGifPath!).Length < 1024 * 1024);

        Save("Moving");
        await fixture.WaitUntil(() => UserSettings.Instance.AffirmationsImageList.Any(a => a.Name == "Moving"), seconds: 60);
        Assert.Equal(".gif", Path.GetExtension(UserSettings.Instance.AffirmationsImageList.Single(a => a.Name == "Moving").ImagePath));
    }

    [Fact]
    public async Task FileThatIsNoVideoShowsTheLoadError()
    {
        // The file has a video extension but holds plain text, which triggers the load error.
        var notVideo = Path.Combine(Directory.CreateTempSubdirectory().FullName, "notes.mp4");
        await File.WriteAllTextAsync(notVideo, "not a video");
        await fixture.ClosePopups();
        fixture.Host.HandleLine("//Affirmations");
        fixture.Host.Tap("Create new");

        fixture.Host.Answers.Enqueue(notVideo);
        fixture.Host.Tap("Drag and drop an image here");
        await fixture.WaitUntil(() => fixture.Host.Read().Contains("TEXT The video could not be loaded."));
        fixture.Host.Tap("Close popup");
    }
}

/// <summary>
/// ToList takes a copy before closing, because each close changes OpenPopups. All the closes are
/// awaited together on the main thread.
/// </summary>
internal static class HostFixtureExtensions
{
    /// <summary>Closes the popups that an earlier test left open, as a person would before going on.</summary>
    public static Task ClosePopups(this HostFixture fixture) =>
        fixture.Host.Invoke(() => Task.WhenAll(Popup.OpenPopups.ToList().Select(p => p.CloseAsync())));
}
