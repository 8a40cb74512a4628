// Stands in for the device cloud (the app's iot.*.example/api/v1 and /realtime/ws addresses): the
// key registration and pairing endpoints that BridgeRegistrationClient calls, and the realtime
// bridge that ObnoZaBridgeClient speaks (the REST API of ObnoZaCloudClient is in DeviceCloud.Rest.cs). The real cloud passes commands on to devices; this one
// runs them on simulated device records kept in memory.
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Google.Protobuf;
using ObnoZa.Cloud.Bridge;
using ObnoZa.Cloud.Proto;
using Org.BouncyCastle.Crypto.Parameters;
using BcEd25519Signer = Org.BouncyCastle.Crypto.Signers.Ed25519Signer;

namespace Servers;

/// <summary>A device as the cloud knows it.</summary>
public sealed class DeviceRecord
{
    public required string Id { get; init; }
    public required byte[] PublicKey { get; set; }
    public string? Name { get; set; }
    public string? FirmwareVersion { get; set; }
    /// <summary>
    /// A simulated device is always connected. One the app registers through device/register connects
    /// by itself: it is online while the device says so (stubs/Device --cloud-url, device/{id}/presence).
    /// </summary>
    public bool Online { get; set; } = true;
    public Dictionary<string, DeviceCloud.Controller> Controllers { get; } = new();
    /// <summary>The device's settings by AT name: DB brightness, SP picture shown, SC "ledBits,rrggbb".</summary>
    public Dictionary<string, string> Settings { get; } = new() { ["DB"] = "100" };
    /// <summary>Images uploaded for the device by file name, and the name of the latest.</summary>
    public Dictionary<string, byte[]> Images { get; } = new();
    public string? LatestImage { get; set; }
    /// <summary>The storage the images share (AT+GTSS), and how often the device was restarted.</summary>
    public const long Capacity = 8 * 1024 * 1024;
    public int Restarts { get; set; }
    /// <summary>Commands sent through the REST API by id: status and the device's reply.</summary>
    public Dictionary<string, (string Status, string Response)> Commands { get; } = new();
}

public sealed partial class DeviceCloud
{
    public sealed record Controller(byte[] Key, string? Label, DateTimeOffset AddedAt);
    private sealed record ControllerEntry(string ControllerId, string PublicKey, string? Label);
    private sealed record RegisterKeyRequest(string DeviceId, string PublicKey, string? DeviceName, string? FirmwareVersion, ControllerEntry? Controller);
    private sealed record MintRequest(int TtlSeconds);
    private sealed record ClaimRequest(string Token, string ControllerId, string PublicKey, string? Label);
    private sealed record PairingToken(string DeviceId, DateTimeOffset ExpiresAt) { public bool Used { get; set; } }

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    private static readonly TimeSpan DeviceRoundTrip = TimeSpan.FromMilliseconds(500);
    private readonly object _gate = new();
    private readonly Dictionary<string, PairingToken> _tokens = new();
    private readonly List<Session> _sessions = new();

    public Dictionary<string, DeviceRecord> Devices { get; } = new();

    public void Map(WebApplication app)
    {
        var devices = app.MapGroup("/api/v1/devices");
        devices.MapPost("/register-key", RegisterKeyAsync);
        devices.MapPost("/{id}/controllers", async (string id, HttpRequest req) =>
        {
            var entry = await req.ReadFromJsonAsync<ControllerEntry>(Json);
            return OnDevice(id, d =>
            {
                if (!req.Headers.ContainsKey("X-Device-Sig") || !SignedBy(req, d, null)) return Results.Unauthorized();
                AddController(d, entry!);
                return Results.Ok();
            });
        });
        devices.MapGet("/{id}/controllers", (string id, HttpRequest req) => OnDevice(id, d => SignedBy(req, d, null)
            ? Results.Json(d.Controllers.Select(c => new { controller_id = c.Key, label = c.Value.Label, added_at = c.Value.AddedAt.ToString("O") }))
            : Results.Unauthorized()));
        devices.MapDelete("/{id}/controllers/{cid}", (string id, string cid, HttpRequest req) => OnDevice(id, d =>
            !SignedBy(req, d, cid) ? Results.Unauthorized() : d.Controllers.Remove(cid) ? Results.Ok() : Results.NotFound()));
        devices.MapPost("/{id}/controllers/pairing-tokens", async (string id, HttpRequest req) =>
        {
            var ttl = (await req.ReadFromJsonAsync<MintRequest>(Json))?.TtlSeconds ?? 1800;
            return OnDevice(id, d =>
            {
                if (!SignedBy(req, d, req.Headers["X-Controller-Id"])) return Results.Unauthorized();
                var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                var expiresAt = DateTimeOffset.UtcNow.AddSeconds(ttl);
                _tokens[token] = new PairingToken(d.Id, expiresAt);
                return Results.Json(new { token, expires_at = expiresAt });
            });
        });
        devices.MapPost("/{id}/controllers/claim", async (string id, HttpRequest req) =>
        {
            var claim = (await req.ReadFromJsonAsync<ClaimRequest>(Json))!;
            return OnDevice(id, d =>
            {
                // The claimant proves it holds the key it asks to bind.
                if (!Verify(Convert.FromBase64String(claim.PublicKey), claim.ControllerId, req.Headers["X-Controller-Timestamp"], req.Headers["X-Controller-Sig"]))
                    return Results.Unauthorized();
                if (!_tokens.TryGetValue(claim.Token, out var token) || token.DeviceId != d.Id) return Results.NotFound();
                if (token.Used || token.ExpiresAt < DateTimeOffset.UtcNow) return Results.StatusCode(StatusCodes.Status410Gone);
                token.Used = true;
                AddController(d, new ControllerEntry(claim.ControllerId, claim.PublicKey, claim.Label));
                return Results.Ok();
            });
        });
        app.Map("/realtime/ws", BridgeAsync);
    }

    private async Task<IResult> RegisterKeyAsync(HttpRequest req)
    {
        var body = (await req.ReadFromJsonAsync<RegisterKeyRequest>(Json))!;
        var rebind = req.Headers.ContainsKey("X-Device-Sig");
        lock (_gate)
        {
            if (!Devices.TryGetValue(body.DeviceId, out var d))
            {
                if (rebind) return Results.NotFound();
                Devices[body.DeviceId] = d = new DeviceRecord { Id = body.DeviceId, PublicKey = Convert.FromBase64String(body.PublicKey) };
            }
            // A known device changes only when its current key signs the request; one registered
            // without a key (ObnoZaCloudClient.RegisterDeviceAsync) takes its first key unsigned.
            else if (!rebind) { if (d.PublicKey.Length > 0) return Results.Conflict(); }
            else if (!SignedBy(req, d, null)) return Results.Unauthorized();
            d.PublicKey = Convert.FromBase64String(body.PublicKey);
            d.Name = body.DeviceName ?? d.Name;
            d.FirmwareVersion = body.FirmwareVersion ?? d.FirmwareVersion;
            if (body.Controller != null) AddController(d, body.Controller);
            return Results.Ok();
        }
    }

    private IResult OnDevice(string id, Func<DeviceRecord, IResult> action)
    {
        lock (_gate)
            return Devices.TryGetValue(id, out var d) ? action(d) : Results.NotFound();
    }

    private static void AddController(DeviceRecord d, ControllerEntry c)
        => d.Controllers[c.ControllerId] = new Controller(Convert.FromBase64String(c.PublicKey), c.Label, DateTimeOffset.UtcNow);

    /// <summary>
    /// Signed by the device (X-Device-*, over its id) or by one of its controllers (X-Controller-*,
    /// over that controller's id; only <paramref name="controllerId"/> when given).
    /// </summary>
    private static bool SignedBy(HttpRequest req, DeviceRecord d, string? controllerId)
    {
        var h = req.Headers;
        if (h.ContainsKey("X-Device-Sig")) return Verify(d.PublicKey, d.Id, h["X-Device-Timestamp"], h["X-Device-Sig"]);
        return d.Controllers.Any(c => (controllerId == null || c.Key == controllerId)
            && Verify(c.Value.Key, c.Key, h["X-Controller-Timestamp"], h["X-Controller-Sig"]));
    }

    /// <summary>A timestamp within five minutes of now.</summary>
    private static bool Fresh(string? timestamp)
        => long.TryParse(timestamp, out var ms) && Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - ms) <= 300_000;

    /// <summary>An Ed25519 signature over UTF-8(id + timestamp), with a fresh timestamp.</summary>
    private static bool Verify(byte[] publicKey, string id, string? timestamp, string? signatureBase64)
    {
        var signature = new byte[64];
        if (!Fresh(timestamp) || !Convert.TryFromBase64String(signatureBase64 ?? "", signature, out var n) || n != 64) return false;
        var verifier = new BcEd25519Signer();
        verifier.Init(false, new Ed25519PublicKeyParameters(publicKey));
        var signed = Encoding.UTF8.GetBytes(id + timestamp);
        verifier.BlockUpdate(signed, 0, signed.Length);
        return verifier.VerifySignature(signature);
    }

    // ---- realtime bridge ----

    private sealed class Session(WebSocket socket)
    {
        private readonly SemaphoreSlim _sendLock = new(1, 1);
        public WebSocket Socket { get; } = socket;
        public string? ControllerId { get; set; }
        public HashSet<string> Subscribed { get; } = new();

        public async Task SendAsync(WebSocketServerMessage message)
        {
            await _sendLock.WaitAsync();
            try { await Socket.SendAsync(message.ToByteArray(), WebSocketMessageType.Binary, true, default); }
            finally { _sendLock.Release(); }
        }
    }

    private async Task BridgeAsync(HttpContext ctx)
    {
        if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
        using var socket = await ctx.WebSockets.AcceptWebSocketAsync();
        var session = new Session(socket);
        lock (_gate) _sessions.Add(session);
        try
        {
            var buffer = new byte[8192];
            using var frame = new MemoryStream();
            while (true)
            {
                var part = await socket.ReceiveAsync(buffer, ctx.RequestAborted);
                if (part.MessageType == WebSocketMessageType.Close) break;
                frame.Write(buffer, 0, part.Count);
                if (!part.EndOfMessage) continue;
                var message = WebSocketClientMessage.Parser.ParseFrom(frame.ToArray());
                frame.SetLength(0);
                if (!await HandleAsync(session, message)) break;
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
        finally
        {
            lock (_gate) _sessions.Remove(session);
        }
    }

    /// <summary>Answers one client message; false ends the session.</summary>
    private async Task<bool> HandleAsync(Session s, WebSocketClientMessage message)
    {
        switch (message.ContentCase)
        {
            case WebSocketClientMessage.ContentOneofCase.Authenticate:
                var a = message.Authenticate;
                byte[]? key;
                lock (_gate) key = Devices.Values.Select(d => d.Controllers.GetValueOrDefault(a.Id)?.Key).FirstOrDefault(k => k != null);
                AuthenticationRejectionReason? refusal =
                    a.Role != (int)BridgeRole.Controller ? AuthenticationRejectionReason.NotAuthorized
                    : key == null ? AuthenticationRejectionReason.NotRegistered
                    : !Fresh(a.Timestamp) ? AuthenticationRejectionReason.Stale
                    : !Verify(key, a.Id, a.Timestamp, a.Signature) ? AuthenticationRejectionReason.BadSignature
                    : null;
                if (refusal is { } reason)
                {
                    await s.SendAsync(new WebSocketServerMessage { AuthenticationRejection = new AuthenticationRejection { Reason = reason } });
                    await s.Socket.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, "authentication rejected", default);
                    return false;
                }
                s.ControllerId = a.Id;
                await s.SendAsync(new WebSocketServerMessage { Ok = new Ok() });
                break;

            case WebSocketClientMessage.ContentOneofCase.Subscribe:
                var deviceId = message.Subscribe.DeviceId;
                if (Controlled(s, deviceId) == null)
                {
                    await Refuse(s, deviceId);
                    break;
                }
                lock (_gate) s.Subscribed.Add(deviceId);
                await s.SendAsync(new WebSocketServerMessage { Ok = new Ok() });
                bool online;
                lock (_gate) online = Devices[deviceId].Online;
                await s.SendAsync(DeviceEvent(deviceId, new ServerDeviceEvent { DeviceStatusChanged = new DeviceStatusChanged { Online = online } }));
                break;

            case WebSocketClientMessage.ContentOneofCase.RequestCommand:
                var request = message.RequestCommand;
                if (Controlled(s, request.DeviceId) is not { } device)
                {
                    await Refuse(s, request.DeviceId);
                    break;
                }
                var commandId = Guid.NewGuid().ToString("N");
                await s.SendAsync(new WebSocketServerMessage { CommandAccepted = new CommandAccepted { RequestId = request.RequestId, CommandId = commandId } });
                // The device's reply comes a round trip after the acceptance, as it does through the real cloud.
                await Task.Delay(DeviceRoundTrip);
                // The device reports the picture or colour it now shows, as its firmware does.
                var shown = request.Intent?.IntentCase switch
                {
                    DeviceCommand.IntentOneofCase.SetImage => "SP",
                    DeviceCommand.IntentOneofCase.SetLedColor => "SC",
                    _ => null,
                };
                string reply, shownData;
                lock (_gate)
                {
                    reply = Run(device, request.Intent ?? new DeviceCommand());
                    shownData = shown == null ? "" : device.Settings[shown];
                }
                if (shown != null)
                    await BroadcastAsync(device.Id, new ServerDeviceEvent { EventCreated = new EventCreated { EventType = shown, EventData = shownData } });
                await BroadcastAsync(device.Id, new ServerDeviceEvent
                {
                    CommandUpdated = new CommandUpdated { CommandId = commandId, Status = reply == "ERROR" ? "failed" : "completed", Response = reply },
                });
                break;
        }
        return true;
    }

    /// <summary>The device, when the session's controller is in its controller set.</summary>
    private DeviceRecord? Controlled(Session s, string deviceId)
    {
        lock (_gate)
            return s.ControllerId != null && Devices.TryGetValue(deviceId, out var d) && d.Controllers.ContainsKey(s.ControllerId) ? d : null;
    }

    private static Task Refuse(Session s, string deviceId) => s.SendAsync(new WebSocketServerMessage
    {
        SubscriptionFailure = new SubscriptionFailure { DeviceId = deviceId, Reason = SubscriptionFailureReason.Unauthorized },
    });

    private static WebSocketServerMessage DeviceEvent(string deviceId, ServerDeviceEvent e)
    {
        e.DeviceId = deviceId;
        e.Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
        return new WebSocketServerMessage { DeviceEvent = e };
    }

    private async Task BroadcastAsync(string deviceId, ServerDeviceEvent e)
    {
        var message = DeviceEvent(deviceId, e);
        Session[] targets;
        lock (_gate) targets = _sessions.Where(x => x.Subscribed.Contains(deviceId)).ToArray();
        foreach (var target in targets)
        {
            try { await target.SendAsync(message); }
            catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException) { } // that session is closing
        }
    }

    /// <summary>Runs a command on the record as the firmware would; returns the device's AT reply.</summary>
    private static string Run(DeviceRecord d, DeviceCommand c)
    {
        switch (c.IntentCase)
        {
            case DeviceCommand.IntentOneofCase.SetImage: d.Settings["SP"] = c.SetImage.Image?.FileName ?? ""; return "OK";
            case DeviceCommand.IntentOneofCase.SetBrightness: d.Settings["DB"] = c.SetBrightness.Value.ToString(); return "OK";
            case DeviceCommand.IntentOneofCase.SetLedColor:
                d.Settings["SC"] = $"{c.SetLedColor.LedBits},{c.SetLedColor.Rgb:x6}";
                // A solid colour ends the pattern that plays ("AT+PP=1,loops" becomes "0,loops"), as the firmware does.
                if (d.Settings.TryGetValue("PP", out var pattern) && pattern.StartsWith('1')) d.Settings["PP"] = "0" + pattern[1..];
                return "OK";
            case DeviceCommand.IntentOneofCase.RestartDevice: Console.WriteLine($"RESTART {d.Id}"); d.Restarts++; return "OK";
            case DeviceCommand.IntentOneofCase.RawAtCommand:
                // "AT+NAME=value" stores a setting; "AT+NAME?" reads it back as "+NAME: value".
                var t = c.RawAtCommand.Text.Trim();
                if (!t.StartsWith("AT+")) return "ERROR";
                // The identity queries answer from the record: "AT+GFV" → "+FV: version".
                if (t is "AT+GFV" or "AT+GDN" or "AT+GID")
                    return $"+{t[4..]}: {(t[4] == 'F' ? d.FirmwareVersion : t[4] == 'D' ? d.Name : d.Id)}\r\nOK";
                // The images uploaded for the device are its files; a factory reset clears the settings, a format the files.
                switch (t)
                {
                    case "AT+GTSS": return $"+TSS: {DeviceRecord.Capacity}\r\nOK";
                    case "AT+GFSS": return $"+FSS: {DeviceRecord.Capacity - d.Images.Values.Sum(i => (long)i.Length)}\r\nOK";
                    case "AT+FL?": return string.Concat(d.Images.Select(i => $"+FL: {i.Value.Length},{i.Key}\r\n")) + "OK";
                    case "AT+FR": d.Settings.Clear(); d.Settings["DB"] = "100"; return "OK";
                    case "AT+FMT": d.Images.Clear(); d.LatestImage = null; d.Settings.Remove("SP"); return "OK";
                    case var _ when t.StartsWith("AT+DF="):
                        if (!d.Images.Remove(t[6..])) return "ERROR";
                        if (d.LatestImage == t[6..]) d.LatestImage = null;
                        return "OK";
                }
                var eq = t.IndexOf('=');
                if (eq > 0) { d.Settings[t[3..eq]] = t[(eq + 1)..]; return "OK"; }
                if (!t.EndsWith('?')) return "OK";
                return d.Settings.TryGetValue(t[3..^1], out var v) ? $"+{t[3..^1]}: {v}\r\nOK" : "ERROR";
            default:
                return "OK";
        }
    }
}
