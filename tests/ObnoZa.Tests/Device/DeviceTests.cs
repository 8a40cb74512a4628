/*
 * Tests ObnoZaDevice and ObnoZaManager against a StandIn reached at its Port, then compares what
 * they report with the StandIn's State and the files in its StateDir. xUnit builds a new instance
 * per test, so each test gets its own StandIn and an unconnected device bound to its port. Tests
 * that need a connection call ConnectAsync themselves. Scan tests point the manager at chosen
 * ports through PortsVariable and clear it in finally, so later scans see the default again.
 */
using System.Security.Cryptography;
using ObnoZa.Lib;
using ObnoZa.Lib.Util;
using ObnoZa.Lib.Util.DevEventArgs;
using Xunit;

namespace ObnoZa.Tests.Device;

/// <summary>ObnoZaDevice and ObnoZaManager against stubs/Device on a pseudo-terminal.</summary>
public sealed class DeviceTests : IDisposable
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
    private readonly StandIn _standIn = new();
    private readonly ObnoZaDevice _device;

    public DeviceTests()
    {
        // Only constructed here; no connection is opened.
        _device = new ObnoZaDevice(_standIn.Port);
    }

    public void Dispose()
    {
        // The device is disconnected before the StandIn it talks to is disposed.
        _device.Disconnect();
        _standIn.Dispose();
    }

    [Fact]
    public async Task ScanTellsADeviceInItsBootloader()
    {
        // A second StandIn started with --bootloader is the only port listed, so the scan must
        // report it in Bootloader mode.
        using var rom = new StandIn("--bootloader");
        Environment.SetEnvironmentVariable(ObnoZaManager.PortsVariable, rom.Port);
        var manager = new ObnoZaManager();
        // TrySetResult keeps the first scan result and ignores later ones.
        var scanned = new TaskCompletionSource<List<ObnoZaDeviceInfo>>();
        manager.FoundObnoZaDevicesDetailed += (_, devices) => scanned.TrySetResult(devices);
        manager.Start();
        try
        {
            // Assert.Contains uses ObnoZaDeviceInfo's equality, so a matching port and mode must
            // compare equal.
            Assert.Contains(new ObnoZaDeviceInfo(rom.Port, ObnoZaDeviceMode.Bootloader), await scanned.Task.WaitAsync(Timeout));
        }
        finally
        {
            manager.Stop();
            Environment.SetEnvironmentVariable(ObnoZaManager.PortsVariable, null);
        }
    }

    [Fact]
    public async Task ScanFindsTheDeviceWhoseIdentityIsRead()
    {
        string missing = Path.Combine(_standIn.StateDir, "no-such-port");
        // A port path that does not exist is listed before the real one, joined with the platform
        // path separator, and the scan must skip it without failing.
        Environment.SetEnvironmentVariable(ObnoZaManager.PortsVariable, missing + Path.PathSeparator + _standIn.Port);
        var manager = new ObnoZaManager();
        var scanned = new TaskCompletionSource<List<ObnoZaDeviceInfo>>();
        manager.FoundObnoZaDevicesDetailed += (_, devices) => scanned.TrySetResult(devices);
        manager.Start();
        try
        {
            var devices = await scanned.Task.WaitAsync(Timeout);
            Assert.Contains(new ObnoZaDeviceInfo(_standIn.Port, ObnoZaDeviceMode.Normal), devices);
            Assert.DoesNotContain(devices, d => d.PortName == missing);
            // GetLastDetailedDevices must return the same list instance the event delivered.
            Assert.Same(devices, manager.GetLastDetailedDevices());
        }
        finally
        {
            manager.Stop();
            Environment.SetEnvironmentVariable(ObnoZaManager.PortsVariable, null);
        }

        // Connecting reads the device's identity, which must match Name, Id and Firmware in the
        // StandIn's state.
        Assert.True(await _device.ConnectAsync());
        var state = _standIn.State;
        Assert.Equal(state.GetProperty("Name").GetString(), _device.DeviceName);
        Assert.Equal(state.GetProperty("Id").GetString(), _device.DeviceId);
        Assert.Equal(state.GetProperty("Firmware").GetString(), _device.FirmwareVersion);
        Assert.Equal(3.2f, _device.FirmwareVersionFloat);
        Assert.True(_device.IsWifiCapable);
    }

    [Fact]
    public async Task UploadedFileIsShownAndHeldAsSent()
    {
        Assert.True(await _device.ConnectAsync());
        // 10,000 random bytes under a GUID file name keep the upload unique and comparable byte
        // for byte.
        var bytes = RandomNumberGenerator.GetBytes(10_000);
        string name = $"test-{Guid.NewGuid():N}.png";
        string path = Path.Combine(Path.GetTempPath(), name);
        await File.WriteAllBytesAsync(path, bytes);
        var progress = new List<double>();
        FileUploadFinishedArgs? finished = null;
        object? sender = null;
        // The sender is captured to check that progress is raised by the device itself.
        _device.FileUploadProgress += (s, e) => { sender = s; progress.Add(e.ProgressLevel); };
        _device.FileUploadFinished += (_, e) => finished = e;
        var shown = new TaskCompletionSource<string>();
        _device.ReceivedShowingPicture += (_, picture) => shown.TrySetResult(picture);

        try
        {
            await _device.SendNewFile(path);
        }
        finally
        {
            // The temp file is deleted even if SendNewFile throws.
            File.Delete(path);
        }

        Assert.Same(_device, sender);
        // A 10,000-byte upload must report progress exactly three times, ending at 100.
        Assert.Equal(3, progress.Count);
        Assert.Equal(100, progress[^1]);
        Assert.True(finished is { Success: true } && finished.FileName == name);
        Assert.Equal(bytes.Length, _device.GetFileInfo(name)?.Size);
        Assert.True(await _device.ShowPictureAsync(name));
        Assert.Equal(name, await shown.Task.WaitAsync(Timeout));
        Assert.Equal(name, _device.CurrentImageName);
        // The bytes stored in the StandIn's files directory must equal those sent.
        Assert.Equal(bytes, await File.ReadAllBytesAsync(Path.Combine(_standIn.StateDir, "files", name)));
    }

    [Fact]
    public async Task LedColourIsSetAndReadBack()
    {
        Assert.True(await _device.ConnectAsync());
        var received = new TaskCompletionSource<LedArgs>();
        _device.ReceivedSolidColor += (_, led) => received.TrySetResult(led);

        Assert.True(await _device.SetSolidColorAsync("blue", 50, 21));
        // GetSolidColor asks the device to report its colour, which arrives through
        // ReceivedSolidColor.
        _device.GetSolidColor();

        var led = await received.Task.WaitAsync(Timeout);
        Assert.Equal("#00007f", led.Color);
        Assert.Equal(21, led.LedBits);
    }

    [Fact]
    public async Task WifiScanReturnsTheNetworksInRange()
    {
        Assert.True(await _device.ConnectAsync());
        Assert.True(await _device.StartWifiScanAsync());

        List<WifiAccessPoint> found = [];
        // Scan results may take time, so this polls up to 20 times, 200 ms apart, and stops at the
        // first non-empty list.
        for (int attempt = 0; attempt < 20 && found.Count == 0; attempt++)
        {
            await Task.Delay(200);
            found = await _device.GetWifiScanResultsAsync();
        }

        var inRange = _standIn.State.GetProperty("Networks").EnumerateArray()
            .Select(n => (n.GetProperty("Ssid").GetString(), n.GetProperty("Auth").GetString(), n.GetProperty("Rssi").GetInt32()));
        // Networks must match the StandIn's list in order, by SSID, auth mode and RSSI.
        Assert.Equal(inRange, found.Select(ap => ((string?)ap.Ssid, (string?)ap.AuthMode, ap.Rssi)));
        // IsOpen must be true exactly when AuthMode is "OPEN".
        Assert.Equal(found.Select(ap => ap.AuthMode == "OPEN"), found.Select(ap => ap.IsOpen));
    }

    [Fact]
    public async Task UnpluggedDeviceEndsThePendingCallAndReportsTheLoss()
    {
        Assert.True(await _device.ConnectAsync());
        var lost = new TaskCompletionSource();
        _device.ConnectionStateChanged += (_, connected) =>
        {
            if (!connected)
                lost.TrySetResult();
        };

        // Freeze stops the StandIn from answering, so the command sent next stays pending until
        // Kill cuts the connection.
        _standIn.Freeze();
        var pending = _device.SendCustomCommandAsync(AtCommands.GetDeviceName, 60_000, true, true);
        await Task.Delay(300);
        Assert.False(pending.IsCompleted);
        _standIn.Kill();

        // The pending call must end with null, not an exception, the loss must be reported as
        // false, and later calls must also return null.
        Assert.Null(await pending.WaitAsync(Timeout));
        await lost.Task.WaitAsync(Timeout);
        Assert.Null(await _device.GetWifiModeAsync().WaitAsync(Timeout));
    }
}
