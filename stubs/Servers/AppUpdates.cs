// Stands in for the app-update feed (app-updates.example): it publishes one release, version
// --latest-app-version (1.1.0 when absent), and serves its installer file for download.
namespace Servers;

public sealed class AppUpdates(string version)
{
    private readonly byte[] _installer = System.Text.Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat($"ObnoZa {version} installer\n", 20000)));

    public void Map(WebApplication app)
    {
        app.MapGet("/api/obnoza-version/get-latest-app-version.php", (string platform, string installer, HttpRequest req) =>
        {
            var file = $"ObnoZa-{version}-{platform}.{(installer is "msi" or "msix" ? installer : "exe")}";
            return Results.Json(new Dictionary<string, string>
            {
                ["platform"] = platform,
                ["path"] = $"{req.Scheme}://{req.Host}/downloads/{file}",
                ["version"] = version,
                ["created"] = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"),
            });
        });
        app.MapGet("/downloads/{file}", (string file) => Results.Bytes(_installer, "application/octet-stream", file));
    }
}
