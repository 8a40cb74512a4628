using System.Text;

namespace ObnoZa.Utils;

/// <summary>
/// Appends startup messages and exceptions to a plain text file in the cache folder. It does not
/// depend on DI or MAUI services, so it works before the app is up and never throws.
/// </summary>
public static class StartupCrashLogger
{
    private const string LogFileName = "startup.log";
    private static readonly object Sync = new();

    public static string GetLogPath()
    {
        string dir;
        try { dir = FileSystem.CacheDirectory; }
        catch (Exception) { dir = Path.GetTempPath(); }
        return Path.Combine(dir, LogFileName);
    }

    public static void Log(string context, Exception ex) =>
        Append($"ERROR [{context}] {ex.GetType().FullName}: {ex.Message}{Environment.NewLine}{ex.StackTrace}");

    public static void LogInfo(string tag, string message) => Append($"INFO [{tag}] {message}");

    public static void Clear()
    {
        try
        {
            lock (Sync)
                File.WriteAllText(GetLogPath(), string.Empty);
        }
        catch (Exception)
        {
        }
    }

    private static void Append(string line)
    {
        try
        {
            var path = GetLogPath();
            lock (Sync)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {line}{Environment.NewLine}", Encoding.UTF8);
            }
        }
        catch (Exception)
        {
        }
    }
}
