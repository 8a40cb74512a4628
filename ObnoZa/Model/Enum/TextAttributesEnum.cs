namespace ObnoZa.Model.Enum;

/// <summary>
/// Defines text formatting attributes that can be combined.
/// </summary>
[Flags]
public enum TextAttributesEnum
{
    /// <summary>
    /// No special formatting.
    /// </summary>
    Normal = 0,

    /// <summary>
    /// Bold text styling.
    /// </summary>
    Bold = 1 << 0,

    /// <summary>
    /// Italic text styling.
    /// </summary>
    Italic = 1 << 1,

    /// <summary>
    /// Underline text styling.
    /// </summary>
    Underline = 1 << 2
}
