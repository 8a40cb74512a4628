namespace ObnoZa.Model.Enum;

/// <summary>
/// Content type to fetch from Klipy.
/// </summary>
public enum KlipyContentType
{
    /// <summary>
    /// Values follow declaration order from zero, so inserting a member renumbers later ones.
    /// </summary>
    Gifs,
    Stickers,
    Clips
}
