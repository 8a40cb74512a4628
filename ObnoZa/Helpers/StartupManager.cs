/*
 * Login startup counts as on when the entry file exists: enabling writes the file and disabling
 * deletes it.
 */
namespace ObnoZa.Helpers;

/// <summary>
/// Starts the program when the user logs in, through an XDG autostart entry
/// ($XDG_CONFIG_HOME/autostart, by default ~/.config/autostart).
/// </summary>
public static class StartupManager
{
    /// <summary>
    /// An empty XDG_CONFIG_HOME counts as unset, so with home /home/u the path becomes
    /// /home/u/.config/autostart/ObnoZa.desktop.
    /// </summary>
    private static string EntryPath => Path.Combine(
        Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") is { Length: > 0 } config
            ? config
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config"),
        "autostart", "ObnoZa.desktop");

    public static Task<bool> IsStartupEnabledAsync() => Task.FromResult(File.Exists(EntryPath));

    public static async Task EnableStartupAsync()
    {
        // The autostart folder may not exist yet, and writing the file would fail without it.
        Directory.CreateDirectory(Path.GetDirectoryName(EntryPath)!);
        // The quotes keep a program path with spaces whole, and this overwrites any earlier entry.
        await File.WriteAllTextAsync(EntryPath, $"""
            [Desktop Entry]
            Type=Application
            Name={AppInfo.Name}
            Exec="{Environment.ProcessPath}"
            X-GNOME-Autostart-enabled=true

            """);
    }

    public static Task DisableStartupAsync()
    {
        // Deleting an entry that is already gone does not throw.
        File.Delete(EntryPath);
        return Task.CompletedTask;
    }
}
