namespace ObnoZa.Popups;

/// <summary>
/// Options available for single item more menu.
/// </summary>
public enum DesignsItemMoreOption
{
    /// <summary>
    /// Values follow declaration order, so Play is 0 and Delete is 4.
    /// </summary>
    Play,
    Edit,
    Download,
    /// <summary>
    /// Shares the design.
    /// </summary>
    Share,
    Delete
}
