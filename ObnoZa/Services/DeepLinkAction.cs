namespace ObnoZa.Services;

/// <summary>
/// Action kinds a deep link can request.
/// </summary>
public enum DeepLinkAction
{
    /// <summary>Opens the share dialog for the currently selected device.</summary>
    ShareDevice = 0
}
