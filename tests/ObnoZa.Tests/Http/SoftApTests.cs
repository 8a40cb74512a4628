using System.Net;
using System.Net.Sockets;
using ObnoZa.Lib;
using ObnoZa.Tests.Device;
using Xunit;

namespace ObnoZa.Tests.Http;

public sealed class SoftApTests : IDisposable
{
    private readonly int _port = FreePort();
    private readonly StandIn _device;

    public SoftApTests() => _device = new StandIn("--http-port", _port.ToString());

    public void Dispose() => _device.Dispose();

    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Fact]
    public async Task SetsCredentialsOverSoftApAndReadsDeviceName()
    {
        string? token;
        // A client built without a token is used only to fetch one, and is disposed before the
        // authorised client is made.
        using (var probe = new ObnoZaHttpClient("127.0.0.1", _port))
            token = await probe.FetchAuthTokenAsync();
        Assert.False(string.IsNullOrEmpty(token));
        using var client = new ObnoZaHttpClient("127.0.0.1", _port, token!);

        Assert.True(await client.TestConnectionAsync());
        var scan = await client.ScanWifiNetworksAsync();
        Assert.True(scan.Success);
        var network = Assert.Single(scan.Networks, n => n.Ssid == "ObnoZa-Lab");
        Assert.True(await client.SetWifiStationCredentialsAsync(network.Ssid, "obnoza-lab"));
        Assert.Equal("ObnoZa-Lab", _device.State.GetProperty("WifiSsid").GetString());

        var name = await client.SendAtCommandAsync(AtCommands.GetDeviceName);
        Assert.True(name.IsSuccess);
        Assert.Equal("+DN: " + _device.State.GetProperty("Name").GetString(), name.Data);
    }

    [Fact]
    public async Task WrongTokenIsRefused()
    {
        using var client = new ObnoZaHttpClient("127.0.0.1", _port, "wrong-token");

        Assert.False(await client.TestConnectionAsync());
        Assert.False(await client.SetWifiStationCredentialsAsync("ObnoZa-Lab", "obnoza-lab"));
        var reply = await client.SendAtCommandAsync(AtCommands.GetDeviceName);
        Assert.False(reply.IsSuccess);
        Assert.Equal("The device refused the auth token", reply.Data);
        // Null rather than a string shows that the refused request stored no SSID.
        Assert.Equal(System.Text.Json.JsonValueKind.Null, _device.State.GetProperty("WifiSsid").ValueKind);
    }
}
