// Stands in for the device cloud's REST API that ObnoZaCloudClient calls (the app's iot.*.example/api/v1
// and devicecloud.example addresses): registration, status, image upload and download, and AT commands,
// on the same simulated device records as the realtime bridge (DeviceCloud.cs).
using System.Security.Cryptography;
using ObnoZa.Cloud.Proto;

namespace Servers;

public sealed partial class DeviceCloud
{
    private sealed record RegisterRequest(string DeviceId, string? Name, string? FirmwareVersion);
    private sealed record CommandRequest(string Command);
    private sealed record PresenceRequest(bool Online, string? Name, string? FirmwareVersion);

    public void MapRest(WebApplication app)
    {
        var api = app.MapGroup("/api/v1");
        api.MapGet("/health", () => Results.Ok());
        api.MapPost("/device/register", async (HttpRequest req) =>
        {
            var body = (await req.ReadFromJsonAsync<RegisterRequest>(Json))!;
            lock (_gate)
            {
                if (!Devices.TryGetValue(body.DeviceId, out var d))
                    Devices[body.DeviceId] = d = new DeviceRecord { Id = body.DeviceId, PublicKey = [], Online = false };
                d.Name = body.Name ?? d.Name;
                d.FirmwareVersion = body.FirmwareVersion ?? d.FirmwareVersion;
            }
            return Results.Ok();
        });
        // The device's side: it comes online when it reaches a home network, and goes offline when it leaves it.
        api.MapPost("/device/{id}/presence", async (string id, HttpRequest req) =>
        {
            var body = (await req.ReadFromJsonAsync<PresenceRequest>(Json))!;
            lock (_gate)
            {
                if (!Devices.TryGetValue(id, out var d))
                    Devices[id] = d = new DeviceRecord { Id = id, PublicKey = [] };
                (d.Online, d.Name, d.FirmwareVersion) = (body.Online, body.Name ?? d.Name, body.FirmwareVersion ?? d.FirmwareVersion);
            }
            // The controllers subscribed to the device hear of it over the bridge.
            await BroadcastAsync(id, new ServerDeviceEvent { DeviceStatusChanged = new DeviceStatusChanged { Online = body.Online } });
            return Results.Ok();
        });
        api.MapGet("/device/{id}/status", (string id) => OnDevice(id, d =>
        {
            var led = d.Settings.GetValueOrDefault("SC")?.Split(',');
            int? Channel(int i) => led == null ? null : Convert.ToInt32(led[1].Substring(i * 2, 2), 16);
            return Results.Json(new
            {
                d.Online, DeviceId = d.Id, DeviceName = d.Name, d.FirmwareVersion, LastSeen = DateTimeOffset.UtcNow.ToString("O"),
                Brightness = int.Parse(d.Settings["DB"]), LedBits = led == null ? (int?)null : int.Parse(led[0]),
                LedColorR = Channel(0), LedColorG = Channel(1), LedColorB = Channel(2),
            }, Json);
        }));
        api.MapPut("/uploads/{id}/{file}", async (string id, string file, HttpRequest req) =>
        {
            using var body = new MemoryStream();
            await req.Body.CopyToAsync(body);
            return file != Path.GetFileName(file) ? Results.BadRequest() : OnDevice(id, d =>
            {
                (d.Images[file], d.LatestImage) = (body.ToArray(), file);
                return Results.Json(new { FileName = file }, Json);
            });
        });
        api.MapGet("/device/{id}/image/latest", (string id, HttpRequest req) => OnDevice(id, d => d.LatestImage is not { } file ? Results.NotFound() : Results.Json(new
        {
            Hash = Convert.ToHexStringLower(SHA256.HashData(d.Images[file])), Filename = file, Size = d.Images[file].Length,
            Url = $"{req.Scheme}://{req.Host}/api/v1/img/{Uri.EscapeDataString(file)}?device_id={Uri.EscapeDataString(d.Id)}",
        }, Json)));
        api.MapGet("/img/{file}", (string file, string device_id) => OnDevice(device_id, d =>
            d.Images.TryGetValue(file, out var image) ? Results.Bytes(image, "application/octet-stream") : Results.NotFound()));
        // The device answers at once, so a command is never left pending here.
        api.MapPost("/device/{id}/commands", async (string id, HttpRequest req) =>
        {
            var command = (await req.ReadFromJsonAsync<CommandRequest>(Json))!.Command;
            return OnDevice(id, d =>
            {
                var reply = Run(d, new DeviceCommand { RawAtCommand = new RawAtCommand { Text = command } });
                var commandId = Guid.NewGuid().ToString("N");
                d.Commands[commandId] = (reply.EndsWith("ERROR") ? "failed" : "completed", reply);
                return CommandReply(commandId, d.Commands[commandId]);
            });
        });
        api.MapGet("/device/{id}/commands/{cid}", (string id, string cid) => OnDevice(id, d =>
            d.Commands.TryGetValue(cid, out var c) ? CommandReply(cid, c) : Results.NotFound()));
    }

    private static IResult CommandReply(string id, (string Status, string Response) c) =>
        Results.Json(new { CommandId = id, c.Status, c.Response }, Json);
}
