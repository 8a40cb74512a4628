/*
 * Drives the running app through fixture.Host's text interface (HandleLine, Set, Tap, Read,
 * Answers) and checks the effects on the Settings page, in Preferences, on disk and at
 * fixture.Server's HTTP endpoints. Tests that need the page reach it through OpenSettings. They
 * then poll with fixture.WaitUntil, because the UI and the background work settle after the call
 * returns. The App collection shares one HostFixture, so Preferences, culture and environment
 * variables carry over between tests, and several tests put back what they change.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using ObnoZa.Pages;
using ObnoZa.Services;
using ObnoZa.Utils;
using ObnoZa.Utils.Diagnostics;
using Sentry;
using Xunit;

namespace ObnoZa.Tests.App;

/// <summary>The Settings page and the app-wide services it reaches, used as a person uses them.</summary>
[Collection("App")]
public class SettingsTests(HostFixture fixture)
{
    /// <summary>
    /// Reads a JSON array from the fixture's server; the polling loops below use it to see what the
    /// app has sent to /crash-reports and /data/records.
    /// </summary>
    private async Task<JsonArray> Records(string path)
    {
        using var http = new HttpClient();
        return (await http.GetFromJsonAsync<JsonArray>(fixture.Server.Url + path))!;
    }

    /// <summary>
    /// Passing through Help first makes the second line a real move to Settings, even if an earlier
    /// test in the shared host left the app there.
    /// </summary>
    private async Task OpenSettings()
    {
        fixture.Host.HandleLine("//Help");
        fixture.Host.HandleLine("//Settings");
        // Navigation finishes asynchronously, so this polls until the current Shell page is a
        // SettingsPage.
        await fixture.WaitUntil(() => Shell.Current.CurrentPage is SettingsPage);
    }

    [Fact]
    public async Task ChosenLanguageRebuildsTheShellAndIsKeptForTheNextStartAndWithoutOneALanguageWithNoStringsIsEnglish()
    {
        var host = fixture.Host;
        // Saved by a build that had Latvian strings; this one offers English only.
        await host.Invoke(() =>
        {
            // A saved language with no strings in this build, followed by a shell rebuild inside
            // host.Invoke, puts the app in the state of a start with that choice saved.
            Preferences.Set("AppLanguage", "lv");
            ObnoZa.App.RecreateShell();
            return Task.CompletedTask;
        });
        await OpenSettings();
        var shell = host.Window.Page;
        // With "lv" saved but unavailable, the picker shows an empty selection before "(English)",
        // which is why two spaces follow the colon.
        Assert.Contains("PICKER Select the app language:  (English)", host.Read());

        host.Set("Select the app language", "English");
        // Choosing a language is expected to rebuild the shell, so the wait requires a new
        // Window.Page and also Settings current again on it.
        await fixture.WaitUntil(() => host.Window.Page != shell && Shell.Current.CurrentPage is SettingsPage);
        Assert.Contains("PICKER Select the app language: English (English)", host.Read());

        // Clearing the default UI culture lets the next assertion show that constructing
        // LocalizationService applies the saved "en" to DefaultThreadCurrentUICulture.
        CultureInfo.DefaultThreadCurrentUICulture = null;
        Assert.Equal("en", new LocalizationService().CurrentLanguage);
        Assert.Equal("en", CultureInfo.DefaultThreadCurrentUICulture?.Name);

        // With no choice saved, a system language without strings ("iv" under the C locale) is English.
        Preferences.Remove("AppLanguage");
        // The invariant culture's two-letter name is "iv"; with no preference saved and no strings
        // for it, the service must resolve to English.
        CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture;
        Assert.Equal("en", new LocalizationService().CurrentLanguage);

        // Nor is one whose strings were read without a resx of its own (the system's de_DE).
        Preferences.Set("AppLanguage", "de");
        // GetString makes the service read German strings while "de" is saved; the preference is
        // removed afterwards, yet "de" must still not appear among available languages.
        var german = new LocalizationService();
        german.GetString("Nav_LED");
        Preferences.Remove("AppLanguage");
        Assert.Equal(["en"], german.GetAvailableLanguages());
        Assert.Equal("en", german.CurrentLanguage);
        // ChangeLanguage can leave a saved choice behind, so the preference is removed again for
        // later tests in the shared host.
        german.ChangeLanguage("en");
        Preferences.Remove("AppLanguage");
    }

    [Fact]
    public async Task StartOnLoginWritesAndRemovesTheAutostartEntry()
    {
        // A fresh temp directory as XDG_CONFIG_HOME makes the autostart entry land under
        // config/autostart, where the test can watch for it.
        var config = Directory.CreateTempSubdirectory("obnoza-config").FullName;
        var entry = Path.Combine(config, "autostart", "ObnoZa.desktop");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        await OpenSettings();

        fixture.Host.Set("Start the app when you log in", "true");
        // The entry must exist and its Exec line must quote the running process path; polling
        // covers a write that happens after Set returns.
        await fixture.WaitUntil(() => File.Exists(entry) && File.ReadAllText(entry).Contains($"Exec=\"{Environment.ProcessPath}\""));

        fixture.Host.Set("Start the app when you log in", "false");
        // Turning the switch off must delete the file.
        await fixture.WaitUntil(() => !File.Exists(entry));
    }

    [Fact]
    public async Task NewerVersionFromTheFeedIsShownAndDownloaded()
    {
        // On Unix, UserProfile and so the Downloads path come from HOME, so HOME is saved here and
        // restored in finally for the rest of the process.
        var home = Environment.GetEnvironmentVariable("HOME");
        Environment.SetEnvironmentVariable("HOME", Directory.CreateTempSubdirectory("obnoza-user").FullName);
        try
        {
            await OpenSettings();
            // The update check runs on opening Settings and must report 1.1.0 from the server's
            // feed.
            await fixture.WaitUntil(() => fixture.Host.Read().Contains("TEXT New version available: 1.1.0"));

            // A download that fails is told, and can be tried again.
            var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            // A plain file where the Downloads folder should be makes the download fail; the
            // queued "OK" answers the error alert the app shows.
            File.WriteAllText(downloads, "not a folder");
            fixture.Host.Answers.Enqueue("OK");
            fixture.Host.Tap("Download the new version");
            // The answer being consumed and the download button shown again prove the failure was
            // reported and the action can be retried.
            await fixture.WaitUntil(() => fixture.Host.Answers.IsEmpty && fixture.Host.Read().Contains("TAP Download the new version | download.png"));
            File.Delete(downloads);

            fixture.Host.Tap("Download the new version");
            await fixture.WaitUntil(() => fixture.Host.Read().Contains("TEXT Download complete"));
            var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "ObnoZa-1.1.0-win.exe");
            // The file's content must begin with the installer text, so an empty or wrong download
            // fails.
            Assert.StartsWith("ObnoZa 1.1.0 installer", File.ReadAllText(file));
        }
        finally
        {
            Environment.SetEnvironmentVariable("HOME", home);
        }
    }

    [Fact]
    public async Task FiveTapsOnTheVersionTurnDeveloperModeOnAndOff()
    {
        var host = fixture.Host;
        await OpenSettings();
        // The starting state is read, not assumed, because the shared host may leave developer
        // mode on; the two rounds toggle it and then restore it.
        var before = UserSettings.IsDeveloperMode;
        foreach (var expected in new[] { !before, before })
        {
            // Each round of five taps is expected to raise one alert, answered by the queued "OK".
            host.Answers.Enqueue("OK");
            for (var i = 0; i < 5; i++)
                host.Tap("Current app version");
            await fixture.WaitUntil(() => UserSettings.IsDeveloperMode == expected);
            // "View logs" is listed exactly when developer mode is on.
            Assert.Equal(expected, host.Read().Contains("TAP View logs"));
        }
    }

    [Fact]
    public async Task CrashLogSavedAtOneStartIsSentAtTheNextAndDeleted()
    {
        // The GUID in the message picks this test's file out of any other logs under
        // CacheDirectory/CrashLogs.
        var logger = MauiProgram.Services.GetRequiredService<CrashLogger>();
        var message = "crash " + Guid.NewGuid();
        logger.LogException(new InvalidOperationException(message));
        // Saved by the version before this one, which the report names.
        var saved = Directory.GetFiles(Path.Combine(FileSystem.CacheDirectory, "CrashLogs")).Single(f => File.ReadAllText(f).Contains(message));
        // Rewriting appVersion to 0.9.0 makes the log look saved by an earlier version; it relies
        // on the file holding exactly "appVersion": "1.0.0".
        File.WriteAllText(saved, File.ReadAllText(saved).Replace("\"appVersion\": \"1.0.0\"", "\"appVersion\": \"0.9.0\""));

        // The next start.
        MauiProgram.CreateMauiApp();
        var deadline = DateTime.UtcNow.AddSeconds(20);
        string? report;
        // Polls every 200 ms, for up to 20 seconds, until a report body contains the message.
        while ((report = (await Records("/crash-reports")).Select(r => (string?)r!["body"]).FirstOrDefault(b => b!.Contains(message))) == null)
        {
            Assert.True(DateTime.UtcNow < deadline, "not sent");
            await Task.Delay(200);
        }
        // The sent report must carry the saved log's version, under the key "AppVersion", not the
        // running version.
        Assert.Contains("\"AppVersion\":\"0.9.0\"", report);
        // Once sent, the log must be deleted.
        Assert.Empty(await logger.GetCrashLogsAsync());
    }

    [Fact]
    public async Task ManualCaptureTagsItsOwnReportAndNotALaterCrash()
    {
        var manual = "manual " + Guid.NewGuid();
        var later = "later " + Guid.NewGuid();
        await fixture.Host.Invoke(() =>
        {
            // showPopup false keeps the manual capture from opening a popup that would wait for an
            // answer.
            SentryHelper.CaptureManualException(new InvalidOperationException(manual), showPopup: false);
            SentrySdk.CaptureException(new ApplicationException(later));
            return Task.CompletedTask;
        });
        var deadline = DateTime.UtcNow.AddSeconds(20);
        List<string> bodies;
        // Waits for both reports, since they arrive separately and in either order.
        while (!((bodies = (await Records("/crash-reports")).Select(r => (string)r!["body"]!).ToList()).Any(b => b.Contains(manual)) && bodies.Any(b => b.Contains(later))))
        {
            Assert.True(DateTime.UtcNow < deadline, "not sent");
            await Task.Delay(200);
        }
        // The manual_capture tag must stay with its own report and not carry over to the later
        // plain capture.
        Assert.Contains("manual_capture", bodies.First(b => b.Contains(manual)));
        Assert.DoesNotContain("manual_capture", bodies.First(b => b.Contains(later)));
    }

    [Fact]
    public async Task AnalyticsCollectorReceivesTheStartEvents()
    {
        // Each is sent on its own, so they arrive in any order.
        var deadline = DateTime.UtcNow.AddSeconds(20);
        // The `is var records` pattern binds each response inside the condition; the loop ends
        // once an application-opened event and a property record with app-version 1.0.0 are both
        // present.
        while (await Records("/data/records") is var records
               && !(records.Any(r => (string?)r!["eventName"] == "application-opened")
                    && records.Any(r => (string?)r!["kind"] == "property" && (string?)r["data"]?["app-version"] == "1.0.0")))
        {
            Assert.True(DateTime.UtcNow < deadline, "not received");
            await Task.Delay(200);
        }
    }
}
