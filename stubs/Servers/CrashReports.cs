// Stands in for the crash-report ingestion of Sentry (POST /api/{project}/envelope/) and of
// Application Insights (POST /v2/track, /v2.1/track): it keeps each body it receives, unzipped,
// and lists them at GET /crash-reports.
using System.IO.Compression;

namespace Servers;

public sealed class CrashReports
{
    private readonly List<Dictionary<string, string>> _records = [];

    public void Map(WebApplication app)
    {
        app.MapPost("/api/{project}/envelope", (HttpRequest req) => Record("sentry", req));
        app.MapPost("/v2/track", (HttpRequest req) => Record("appinsights", req));
        app.MapPost("/v2.1/track", (HttpRequest req) => Record("appinsights", req));
        app.MapGet("/crash-reports", () =>
        {
            lock (_records)
                return Results.Json(_records.ToList());
        });
    }

    private async Task<IResult> Record(string source, HttpRequest req)
    {
        var body = req.Headers.ContentEncoding == "gzip" ? new GZipStream(req.Body, CompressionMode.Decompress) : req.Body;
        var text = await new StreamReader(body).ReadToEndAsync();
        lock (_records)
            _records.Add(new() { ["source"] = source, ["body"] = text });
        // Application Insights reads how many of its lines were accepted.
        var items = text.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length;
        return Results.Json(new { itemsReceived = items, itemsAccepted = items, errors = Array.Empty<object>() });
    }
}
