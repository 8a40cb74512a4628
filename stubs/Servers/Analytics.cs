// Stands in for the analytics collector (analytics.example/data): it keeps each route, event and
// property the app posts, in memory, and lists them at GET /data/records.
using System.Text.Json.Nodes;

namespace Servers;

public sealed class Analytics
{
    private readonly List<JsonObject> _records = [];

    public void Map(WebApplication app)
    {
        app.MapPost("/data/add/{kind}", async (string kind, HttpRequest req) =>
        {
            var body = (await req.ReadFromJsonAsync<JsonObject>())!;
            body["kind"] = kind;
            lock (_records)
                _records.Add(body);
            return Results.Ok();
        });
        app.MapGet("/data/records", () =>
        {
            lock (_records)
                return Results.Json(_records.ToList());
        });
    }
}
