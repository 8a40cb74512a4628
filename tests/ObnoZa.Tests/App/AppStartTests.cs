using MauiHost;
using Microsoft.Maui.Controls;
using ObnoZa.Pages;
using Xunit;

namespace ObnoZa.Tests.App;

/// <summary>The MAUI host can run only once in a process; the app tests share it.</summary>
public sealed class HostFixture : IDisposable
{
    public HostFixture()
    {
        Environment.SetEnvironmentVariable("OBNOZA_HOME", Directory.CreateTempSubdirectory("obnoza-home").FullName);
        Host = HostRunner.Start();
    }

    public HostRunner Host { get; }

    public void Dispose() => Host.Stop();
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
}
