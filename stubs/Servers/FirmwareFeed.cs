// Stands in for the device firmware versioning feed (the app's api.vendor.example/versioning address):
// the latest version of each product line and its file_server.bin. One release is kept, given by
// --firmware-version (3.3.0 when absent), in the product line of its major version (obnoza-v3). Its
// image is an ESP32 app image header whose app description carries that version, which is what
// stubs/Device reads when it applies an update; it holds no program.
using System.Text;

namespace Servers;

public sealed class FirmwareFeed(string version)
{
    private string ProductId => $"obnoza-v{new Version(version).Major}";

    public void Map(WebApplication app)
    {
        var feed = app.MapGroup("/versioning");
        feed.MapGet("/api/{productId}/latest", (string productId) => productId == ProductId
            ? Results.Json(new { message = "Successfully got latest version", version })
            : Results.NotFound(new { message = "Product not found" }));
        feed.MapGet("/download/{productId}/{ver}/file_server.bin", (string productId, string ver) =>
            productId == ProductId && ver == version ? Results.Bytes(Image(), "application/octet-stream") : Results.NotFound());
    }

    /// <summary>Image header (magic 0xE9, no segments), then at offset 32 the app description: magic 0xABCD5432 and at 48 the version.</summary>
    private byte[] Image()
    {
        var image = new byte[256];
        image[0] = 0xE9;
        BitConverter.GetBytes(0xABCD5432u).CopyTo(image, 32);
        Encoding.ASCII.GetBytes(version).CopyTo(image, 48);
        return image;
    }
}
