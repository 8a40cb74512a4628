/*
 * Tests the bridge client library against a ServerStandIn that IAsyncLifetime starts in
 * InitializeAsync and disposes in DisposeAsync. xUnit makes a new instance per test, so each test
 * gets its own server. Registration calls use the REST base /api/v1, and the realtime test opens a
 * WebSocket at /realtime/ws by swapping the http scheme for ws. Keys from Ed25519Signer.Generate
 * sign requests for a device or a controller.
 */
using ObnoZa.Cloud.Bridge;
using ObnoZa.Cloud.Proto;
using Xunit;
using static ObnoZa.Cloud.Bridge.BridgeRegistrationClient;

namespace ObnoZa.Tests.Cloud;

public sealed class CloudBridgeTests : IAsyncLifetime
{
    /// <summary>
    /// Bounds the realtime waits so a missing event fails the test instead of hanging it.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
    private ServerStandIn _server = null!;
    private string _url = null!;

    public async Task InitializeAsync()
    {
        _server = await ServerStandIn.StartAsync();
        _url = _server.Url;
    }

    public async Task DisposeAsync() => await _server.DisposeAsync();

    /// <summary>
    /// Each call makes a new client, which callers dispose with using.
    /// </summary>
    private BridgeRegistrationClient Registration() => new($"{_url}/api/v1");

    [Fact]
    public async Task RegistersDeviceKeyAndRebindsWithIt()
    {
        using var reg = Registration();
        var device = Ed25519Signer.Generate();
        var next = Ed25519Signer.Generate();

        Assert.True(await reg.RegisterDeviceKeyAsync("dev-reg", device.PublicKey));
        // The rebind is signed with the current device key; once it succeeds, that old key is
        // refused, so the next rebind returns false.
        Assert.True(await reg.RebindDeviceKeyAsync("dev-reg", next.PublicKey, device));
        // The old key no longer signs for the device.
        Assert.False(await reg.RebindDeviceKeyAsync("dev-reg", device.PublicKey, device));
    }

    [Fact]
    public async Task MintedTokenIsClaimedAndUnknownTokenRefused()
    {
        using var reg = Registration();
        var owner = Ed25519Signer.Generate();
        var guest = Ed25519Signer.Generate();
        // autoAddController adds the owner as a controller at registration, which lets the owner
        // mint a pairing token straight away.
        Assert.True(await reg.RegisterDeviceKeyAsync("dev-pair", Ed25519Signer.Generate().PublicKey,
            autoAddController: new ControllerPair("c0ffee01", owner.PublicKey, "owner")));

        var minted = await reg.MintPairingTokenAsync("dev-pair", owner, false, "c0ffee01", 600);
        Assert.NotNull(minted);
        var guestPair = new ControllerPair("c0ffee02", guest.PublicKey, "guest");

        // The guest signs its own claim; a token the server never issued comes back as
        // UnknownToken, not an exception.
        Assert.Equal(ClaimOutcome.Ok, await reg.ClaimControllerAsync("dev-pair", minted.Token, guestPair, guest));
        Assert.Equal(ClaimOutcome.UnknownToken, await reg.ClaimControllerAsync("dev-pair", "no-such-token", guestPair, guest));
    }

    [Fact]
    public async Task BridgeRunsSetLedColorCommand()
    {
        var controller = Ed25519Signer.Generate();
        using (var reg = Registration())
            Assert.True(await reg.RegisterDeviceKeyAsync("dev-ws", Ed25519Signer.Generate().PublicKey,
                autoAddController: new ControllerPair("c0ffee03", controller.PublicKey, "desk")));

        // The controller registered above authenticates this session; await using disposes the
        // bridge when the test ends.
        await using var bridge = ObnoZaBridgeClient.ForController(new Uri(_url.Replace("http", "ws") + "/realtime/ws"), "c0ffee03", controller, "desk");
        // RunContinuationsAsynchronously keeps the test's continuation off the thread that raises
        // the bridge's events.
        var ready = new TaskCompletionSource<BridgeConnectionEvent>(TaskCreationOptions.RunContinuationsAsynchronously);
        var updated = new TaskCompletionSource<CommandUpdatedEvent>(TaskCreationOptions.RunContinuationsAsynchronously);
        // TrySetResult ignores later events, so only the first connection change and the first
        // command update are kept.
        bridge.ConnectionChanged += (_, e) => ready.TrySetResult(e);
        bridge.CommandUpdated += (_, e) => updated.TrySetResult(e);

        await bridge.StartAsync();
        // The first connection event must report Ready before the test subscribes to the device.
        Assert.True((await ready.Task.WaitAsync(Timeout)).Ready);
        await bridge.SubscribeToDeviceAsync("dev-ws").WaitAsync(Timeout);
        var commandId = await bridge.RequestCommandAsync("dev-ws",
            new DeviceCommand { SetLedColor = new SetLedColor { LedBits = 127, Rgb = 0xFF0000 } }).WaitAsync(Timeout);

        var update = await updated.Task.WaitAsync(Timeout);
        // The update must echo the command ID returned by RequestCommandAsync, the device and the
        // "completed" status.
        Assert.Equal(commandId, update.CommandId);
        Assert.Equal("dev-ws", update.DeviceId);
        Assert.Equal("completed", update.Status);
    }
}
