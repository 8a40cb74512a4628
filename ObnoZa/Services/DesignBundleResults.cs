namespace ObnoZa.Services;

/// <summary>Result of a bundle import: error state + the list of restored designs. Succeeds when there is no error and at least one design.</summary>
public class DesignBundleImportResult
{
    public DesignBundleImportError Error { get; init; }
    public string? ErrorDetail { get; init; }
    /// <summary>
    /// An error-free bundle with zero designs still counts as a failure.
    /// </summary>
    public bool Success => Error == DesignBundleImportError.None && Designs.Count > 0;
    /// <summary>
    /// A collection means more than one design; a single design counts as a single import.
    /// </summary>
    public bool IsCollection => Designs.Count > 1;
    public IReadOnlyList<ObnoZa.Model.DataModel.ObnoZaImageModel> Designs { get; init; } = Array.Empty<ObnoZa.Model.DataModel.ObnoZaImageModel>();
}

/// <summary>Share-link info: version and share token.</summary>
public class DesignShareLinkInfo
{
    public int Version { get; init; }
    public string Token { get; init; } = string.Empty;
}
