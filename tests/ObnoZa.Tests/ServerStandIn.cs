/*
 * Hosts the stub servers' web app inside the test process, so tests reach it by URL and can
 * inspect its device records through the app's services. StartAsync builds and starts the app,
 * then reads back the address it bound. RestartAsync builds a new app on that same port.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;

namespace ObnoZa.Tests;

/// <summary>stubs/Servers started in-process on a free 127.0.0.1 port.</summary>
internal sealed class ServerStandIn : IAsyncDisposable
{
    private WebApplication _app = null!;

    public string Url { get; private set; } = null!;

    public static async Task<ServerStandIn> StartAsync()
    {
        var server = new ServerStandIn();
        await server.StartAsync("0");
        return server;
    }

    /// <summary>Starts it again on the same port, with no records.</summary>
    public Task RestartAsync() => StartAsync(new Uri(Url).Port.ToString());

    /// <summary>The cloud's device records.</summary>
    public Dictionary<string, Servers.DeviceRecord> Devices => _app.Services.GetRequiredService<Servers.DeviceCloud>().Devices;

    public ValueTask DisposeAsync() => _app.DisposeAsync();

    private async Task StartAsync(string port)
    {
        _app = Servers.Program.Build(["--port", port, "--Logging:LogLevel:Default", "Warning"]);
        await _app.StartAsync();
        Url = _app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
    }
}
