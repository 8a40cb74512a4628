namespace ObnoZa.Lib.Util.DevEventArgs;

/// <summary>Why an upload was cancelled.</summary>
public enum UploadErrorType
{
    Unknown,
}
