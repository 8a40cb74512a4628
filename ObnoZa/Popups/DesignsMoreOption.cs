namespace ObnoZa.Popups;

/// <summary>
/// Options available for selection.
/// </summary>
public enum DesignsMoreOption
{
    /// <summary>
    /// Values follow declaration order, so CreateNewDesign is 0.
    /// </summary>
    CreateNewDesign,
    ImportDesign,
    /// <summary>
    /// Paste a design share link and import its contents.
    /// </summary>
    ImportDesignFromLink,
    ExportAllDesigns
}
