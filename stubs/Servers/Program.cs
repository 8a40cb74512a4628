// Stands in for the web servers the app names: one program on 127.0.0.1 serving each of them,
// one file per server (DeviceCloud.cs: the device cloud; DesignShare.cs: design sharing; Gallery.cs: the
// gallery's image library and GIF search). Start: dotnet run --project stubs/Servers -- --port 5080
namespace Servers;

public static class Program
{
    public static void Main(string[] args) => Build(args).Run();

    /// <summary>Builds the host on 127.0.0.1 at the port given by --port (5080 when absent; 0 picks a free one).</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.WebHost.UseUrls($"http://127.0.0.1:{builder.Configuration.GetValue("port", 5080)}");
        var app = builder.Build();
        app.UseWebSockets();
        var cloud = new DeviceCloud();
        cloud.Map(app);
        cloud.MapRest(app);
        new DesignShare().Map(app);
        new Gallery().Map(app);
        return app;
    }
}
