namespace ObnoZa.Lib.Util.DevEventArgs;

/// <summary>Upload progress of one file: ProgressLevel in percent (0..100) and the speed so far.</summary>
public sealed class UploadProgressArgs(string fileName, double progressLevel, double speedBytesPerSecond) : EventArgs
{
    public string FileName { get; } = fileName;
    public double ProgressLevel { get; } = progressLevel;
    public double SpeedBytesPerSecond { get; } = speedBytesPerSecond;
}
