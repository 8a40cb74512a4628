namespace ObnoZa;

/// <summary>
/// The app's writable data folder, where its JSON stores, designs and plugins live. Created on
/// first use.
/// </summary>
public static class CustomAppInfoService
{
    public static string CustomAppDataDirectory()
    {
        var dir = FileSystem.AppDataDirectory;
        Directory.CreateDirectory(dir);
        return dir;
    }
}
