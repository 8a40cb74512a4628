// Stands in for the web server the ObnoZa device runs on its own Wi-Fi access point during set-up
// (192.168.4.1:80): the HTTP API of ObnoZa.Lib.DeviceHttpApi on 127.0.0.1, answered by the same
// Firmware, and so the same state, as the serial port.
using System.Net;
using System.Text;
using System.Text.Json;
using ObnoZa.Lib;

namespace ObnoZa.Stubs.Device;

internal sealed class SoftAp(Firmware firmware, int port)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private sealed record Credentials(string Ssid, string? Password);
    private sealed record ModeRequest(int Mode);

    public void Start()
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Console.WriteLine($"HTTP 127.0.0.1:{port}");
        Task.Run(async () =>
        {
            while (true)
            {
                var context = await listener.GetContextAsync();
                _ = Task.Run(() => AnswerAsync(context));
            }
        });
    }

    private async Task AnswerAsync(HttpListenerContext context)
    {
        var (request, response) = (context.Request, context.Response);
        string body = await new StreamReader(request.InputStream).ReadToEndAsync();
        var token = firmware.HttpToken;
        (int Status, string? Body) answer = (request.HttpMethod, request.Url!.AbsolutePath) switch
        {
            ("GET", DeviceHttpApi.Token) => token == null ? (404, null) : (200, Serialize(new { token })),
            _ when token != null && request.Headers["Authorization"] != "Bearer " + token => (401, null),
            ("GET", DeviceHttpApi.Ping) => (200, null),
            ("GET", DeviceHttpApi.WifiScan) => await ScanAsync(),
            ("POST", DeviceHttpApi.WifiStation) when Parse<Credentials>(body) is { } c =>
                Run($"{AtCommands.WifiCredentials}={AtCommands.Quote(c.Ssid)},{AtCommands.Quote(c.Password ?? "")}"),
            ("POST", DeviceHttpApi.WifiMode) when Parse<ModeRequest>(body) is { } m => Run($"{AtCommands.WifiMode}={m.Mode}"),
            ("POST", DeviceHttpApi.AtCommand) => (200, string.Concat(firmware.Execute(body.Trim()).Select(l => l + "\r\n"))),
            _ => (400, null),
        };
        Console.WriteLine($"HTTP {request.HttpMethod} {request.Url.AbsolutePath} {answer.Status}");
        response.StatusCode = answer.Status;
        if (answer.Body != null)
            await response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(answer.Body));
        response.Close();
    }

    /// <summary>A setting command: 200 when the firmware answers OK (a push may follow it), else 400.</summary>
    private (int, string?) Run(string command) => (firmware.Execute(command).Contains(AtCommands.Ok) ? 200 : 400, null);

    /// <summary>Scans as AT+WSC then AT+WSR? do; 503 while a scan already runs.</summary>
    private async Task<(int, string?)> ScanAsync()
    {
        if (firmware.ScanDone > DateTime.UtcNow)
            return (503, null);
        firmware.Execute(AtCommands.WifiScan);
        while (firmware.ScanDone - DateTime.UtcNow is { } wait && wait > TimeSpan.Zero)
            await Task.Delay(wait);
        var prefix = AtCommands.ReplyOf(AtCommands.WifiScanResults) + " ";
        var networks = firmware.Execute(AtCommands.WifiScanResults + "?")
            .Where(l => l.StartsWith(prefix))
            .Select(l => l[prefix.Length..].Split(',', 3))
            .Select(f => new WifiNetwork { Rssi = int.Parse(f[0]), AuthMode = f[1], Ssid = f[2] });
        return (200, Serialize(networks));
    }

    private static string Serialize(object value) => JsonSerializer.Serialize(value, Json);

    private static T? Parse<T>(string body)
    {
        try { return JsonSerializer.Deserialize<T>(body, Json); }
        catch (JsonException) { return default; }
    }
}
