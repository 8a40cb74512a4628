namespace ObnoZa.Popups;

/// <summary>
/// User decision when an imported design matches an existing design.
/// </summary>
public enum DuplicateImportChoice
{
    /// <summary>Leave the existing design untouched; don't add an entry for this import.</summary>
    Skip,

    /// <summary>Add the imported design as a separate entry.</summary>
    ImportAnyway
}
