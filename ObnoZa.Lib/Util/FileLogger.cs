namespace ObnoZa.Lib.Util;

/// <summary>
/// The device log file: timestamped lines under $OBNOZA_HOME (default the user's local application
/// data folder, ObnoZa).
/// </summary>
public static class FileLogger
{
    private static readonly object Gate = new();

    public static string LogFilePath { get; } = Path.Combine(
        Environment.GetEnvironmentVariable("OBNOZA_HOME")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObnoZa"),
        "device.log");

    public static void Log(string message)
    {
        lock (Gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath)!);
            File.AppendAllText(LogFilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
        }
    }

    public static void Clear()
    {
        lock (Gate)
        {
            File.Delete(LogFilePath);
        }
    }
}
