// Stands in for the web servers the app names: one program on 127.0.0.1 serving each of them,
// one file per server (DeviceCloud.cs: the device cloud; DesignShare.cs: design sharing; Gallery.cs: the
// gallery's image library and GIF search; FirmwareFeed.cs: firmware versioning; Analytics.cs: the
// analytics collector; AppUpdates.cs: the app-update feed; CrashReports.cs: Sentry and Application
// Insights ingestion). Start: dotnet run --project stubs/Servers -- --port 5080
namespace Servers;

public static class Program
{
    public static void Main(string[] args) => Build(args).Run();

    /// <summary>Builds the host on 127.0.0.1 at the port given by --port (5080 when absent; 0 picks a free one).</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.WebHost.UseUrls($"http://127.0.0.1:{builder.Configuration.GetValue("port", 5080)}");
        var cloud = new DeviceCloud();
        builder.Services.AddSingleton(cloud);
        var app = builder.Build();
        app.UseWebSockets();
        cloud.Map(app);
        cloud.MapRest(app);
        new FirmwareFeed(builder.Configuration.GetValue("firmware-version", "3.3.0")!).Map(app);
        new Analytics().Map(app);
        new AppUpdates(builder.Configuration.GetValue("latest-app-version", "1.1.0")!).Map(app);
        new CrashReports().Map(app);
        new DesignShare().Map(app);
        new Gallery().Map(app);
        return app;
    }
}
