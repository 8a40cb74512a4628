namespace ObnoZa.Model.Enum;

/// <summary>
/// Supported languages.
/// </summary>
public enum LanguageEnum
{
    /// <summary>
    /// Values are explicit, so reordering members keeps each number unchanged.
    /// </summary>
    Latvian = 0,
    English = 1,
    German = 2,
    Japanese = 3
}
