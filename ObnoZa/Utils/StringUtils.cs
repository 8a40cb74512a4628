namespace ObnoZa.Utils;

/// <summary>
/// Text helpers for upload messages and for the file names the app stores and sends to the device.
/// </summary>
public static class StringUtils
{
    private const string RandomChars = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

    /// <summary>
    /// For example 512 gives "512 B/s", 15360 gives "15.0 KB/s" and 1572864 gives "1.5 MB/s".
    /// </summary>
    public static string FormatUploadSpeed(this double bytesPerSecond) => bytesPerSecond switch
    {
        >= 1024 * 1024 => $"{bytesPerSecond / (1024 * 1024):0.0} MB/s",
        >= 1024 => $"{bytesPerSecond / 1024:0.0} KB/s",
        _ => $"{bytesPerSecond:0} B/s"
    };

    /// <summary>
    /// Letters of both cases and digits, e.g. "ab12CD34" for a length of 8.
    /// </summary>
    public static string RandomString(int length) => new(Random.Shared.GetItems(RandomChars.AsSpan(), length));

    public static string ReplaceSpacesWithUnderscores(string text) => text.Replace(' ', '_');

    /// <summary>
    /// Keeps ASCII letters, digits, '-' and '_', turns whitespace into '_', drops everything else
    /// and cuts the result to maxLength, e.g. "Let's talk" gives "Lets_talk". A name with no
    /// such characters gives an empty string.
    /// </summary>
    public static string SanitizeForFilename(string text, int maxLength)
    {
        var kept = text
            .Select(c => char.IsWhiteSpace(c) ? '_' : c)
            .Where(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_')
            .Take(maxLength)
            .ToArray();
        return new string(kept);
    }

    /// <summary>
    /// Shortens the part before the extension so the whole name fits in maxLength, keeping the
    /// extension, e.g. ("abcdefgh.png", 10) gives "abcdef.png". Names that already fit are returned
    /// as they are.
    /// </summary>
    public static string TruncateFilename(string fileName, int maxLength)
    {
        if (fileName.Length <= maxLength)
        {
            return fileName;
        }

        var extension = Path.GetExtension(fileName);
        var name = Path.GetFileNameWithoutExtension(fileName);
        return name[..Math.Max(0, maxLength - extension.Length)] + extension;
    }
}
