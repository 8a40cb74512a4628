namespace ObnoZa.Lib.Util.DevEventArgs;

/// <summary>The end of a file upload; ErrorMessage tells why it failed.</summary>
public sealed class FileUploadFinishedArgs(string fileName, bool success, string? errorMessage) : EventArgs
{
    public string FileName { get; } = fileName;
    public bool Success { get; } = success;
    public string? ErrorMessage { get; } = errorMessage;
}
