namespace ObnoZa.Services;

/// <summary>
/// Classifies why importing a design bundle failed.
/// </summary>
public enum DesignBundleImportError
{
    /// <summary>
    /// None marks success, and each other value names the reason the import failed.
    /// </summary>
    None = 0,
    Malformed = 1,
    UnsupportedSchema = 2,
    UnsupportedImage = 3,
    TooLarge = 4
}
