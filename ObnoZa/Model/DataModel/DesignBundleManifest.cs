namespace ObnoZa.Model.DataModel;

public class DesignBundleManifestEntry
{
    public string Name { get; set; } = string.Empty;
    public string ImageFile { get; set; } = string.Empty;
    public TextImageSettings TextImageParameters { get; set; } = new TextImageSettings();
    /// <summary>
    /// These defaults match ObnoZaImageModel: colour FF0000 and LedBits 127.
    /// </summary>
    public string LedColor { get; set; } = "FF0000";
    public int LedBits { get; set; } = 127;
    public string CreatedTimestamp { get; set; } = string.Empty;
}

/// <summary>
/// The manifest inherits the entry fields, so its top level can describe one design itself.
/// Collection bundles list theirs in Designs.
/// </summary>
public class DesignBundleManifest : DesignBundleManifestEntry
{
    public const int CurrentSchemaVersion = 1;

    public const string KindDesign = "design";
    public const string KindCollection = "collection";

    /// <summary>
    /// Manifest schema version.
    /// </summary>
    public int SchemaVersion { get; set; } = CurrentSchemaVersion;

    /// <summary>
    /// Bundle shape discriminator. <see cref="KindDesign"/> for a single-design bundle;
    /// <see cref="KindCollection"/> for multi-design bundles.
    /// </summary>
    public string Kind { get; set; } = KindDesign;

    /// <summary>
    /// Version of the app that produced this bundle.
    /// </summary>
    public string AppVersion { get; set; } = string.Empty;

    /// <summary>
    /// Per-design entries for collection bundles.
    /// </summary>
    public List<DesignBundleManifestEntry>? Designs { get; set; }
}
