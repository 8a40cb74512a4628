/*
 * Runs the cloud client against the in-process stub server. The single test registers a device,
 * uploads an image, fetches it back as the latest image, compares the downloaded bytes with the
 * upload, and sends a firmware-version command.
 */
using ObnoZa.Lib;
using Xunit;

namespace ObnoZa.Tests.Http;

public sealed class CloudRestTests : IAsyncLifetime
{
    private ServerStandIn _server = null!;
    private string _url = null!;

    public async Task InitializeAsync()
    {
        // xUnit builds a new instance for each test, so each test gets its own freshly started
        // server.
        _server = await ServerStandIn.StartAsync();
        _url = _server.Url;
    }

    public async Task DisposeAsync() => await _server.DisposeAsync();

    [Fact]
    public async Task RegistersUploadsDownloadsLatestImageAndReadsFirmware()
    {
        using var cloud = new ObnoZaCloudClient($"{_url}/api/v1", "dev-rest");
        var image = new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3, 4 };

        Assert.True(await cloud.RegisterDeviceAsync("Desk", "3.2.0"));
        var upload = await cloud.UploadImageAsync(image, "desk.png");
        Assert.True(upload.Success);
        Assert.Equal("desk.png", upload.FileName);

        var latest = await cloud.GetLatestImageAsync();
        Assert.Equal("desk.png", latest?.Filename);
        Assert.Equal(image, await cloud.DownloadImageAsync(latest!.Url));

        var version = await cloud.SendCustomCommandAsync("AT+GFV", 10, 5);
        Assert.True(version.Success);
        // On success, the test expects the device's reply text in ErrorMessage.
        Assert.Equal("+FV: 3.2.0", version.ErrorMessage);
    }
}
