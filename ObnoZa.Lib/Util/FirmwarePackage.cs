using System.Reflection;

namespace ObnoZa.Lib.Util;

/// <summary>The device's hardware lines: V3 has PSRAM, V2 has none.</summary>
public enum FirmwareVariant
{
    V2,
    V3,
}

/// <summary>
/// The recovery firmware of one hardware line, embedded in this assembly as Firmware/obnoza-v2.bin and
/// obnoza-v3.bin: a merged ESP32-S3 flash image written at offset 0. It is copied to a temporary file
/// for esptool, which Dispose deletes.
/// </summary>
public sealed class FirmwarePackage : IDisposable
{
    public const int FlashOffset = 0;
    private const int MaxImageSize = 16 * 1024 * 1024;

    private FirmwarePackage(FirmwareVariant variant, string path)
    {
        Variant = variant;
        ImagePath = path;
    }

    public FirmwareVariant Variant { get; }

    public string ImagePath { get; }

    public static FirmwarePackage FromEmbeddedResources(FirmwareVariant variant)
    {
        var name = $"ObnoZa.Lib.Firmware.obnoza-{variant.ToString().ToLowerInvariant()}.bin";
        using var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)
                             ?? throw new FileNotFoundException("Embedded firmware not found", name);
        var path = Path.Combine(Path.GetTempPath(), $"obnoza-{variant}-{Guid.NewGuid():N}.bin");
        using (var file = File.Create(path))
            resource.CopyTo(file);
        return new FirmwarePackage(variant, path);
    }

    /// <summary>An ESP image starts with 0xE9 and its 24-byte header, and fits the flash.</summary>
    public bool Validate(out string error)
    {
        var length = new FileInfo(ImagePath).Length;
        using var file = File.OpenRead(ImagePath);
        if (length < 24 || file.ReadByte() != 0xE9)
            error = $"{Path.GetFileName(ImagePath)} is not an ESP image";
        else if (length > MaxImageSize)
            error = $"{Path.GetFileName(ImagePath)} is larger than the flash";
        else
            error = "";
        return error.Length == 0;
    }

    public void Dispose()
    {
        File.Delete(ImagePath);
    }
}
