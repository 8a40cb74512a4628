namespace ObnoZa.Model.Enum;

/// <summary>
/// Specifies the vertical alignment of text content within a container.
/// </summary>
public enum TextVerticalAlign
{
    /// <summary>
    /// Align text to the top of the container.
    /// </summary>
    Top = 0,

    /// <summary>
    /// Center text vertically within the container.
    /// </summary>
    Middle = 1,

    /// <summary>
    /// Align text to the bottom of the container.
    /// </summary>
    Bottom = 2
}
