namespace ObnoZa.Utils;

/// <summary>
/// Information about GIF optimization applied during import
/// </summary>
public class OptimizationInfo
{
    /// <summary>
    /// Whether optimization was applied
    /// </summary>
    public bool WasOptimized { get; set; }

    /// <summary>
    /// Original file size in bytes
    /// </summary>
    public long OriginalSize { get; set; }

    /// <summary>
    /// Optimized file size in bytes
    /// </summary>
    public long OptimizedSize { get; set; }

    /// <summary>
    /// Type of optimization applied
    /// </summary>
    public string OptimizationType { get; set; } = string.Empty;

    /// <summary>
    /// Additional details about the optimization
    /// </summary>
    public string Details { get; set; } = string.Empty;
}
