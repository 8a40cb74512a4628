namespace ObnoZa.Services;

/// <summary>
/// The camera QR scanner. No scanner is built for this platform: IsSupported is false, so callers
/// offer the other ways in, and a scan returns nothing.
/// </summary>
public static class QrScanner
{
    public static bool IsSupported => false;

    public static Task<string?> ScanAsync(INavigation navigation, string title, string instruction) =>
        Task.FromResult<string?>(null);
}
