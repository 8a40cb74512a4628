namespace ObnoZa.Helpers;

public static class InstallerTypeHelper
{
    public enum InstallerType
    {
        Unknown,
        Exe,
        Msi,
        Msix,
        MacSandboxed,     // App Store
        MacNonSandboxed   // Direct download / Website
    }

    private static InstallerType? _cachedType;

    public static InstallerType GetInstallerType()
    {
        if (_cachedType.HasValue)
        {
            return _cachedType.Value;
        }

        _cachedType = DetectInstallerType();
        return _cachedType.Value;
    }

    public static string GetInstallerTypeString()
    {
        var type = GetInstallerType();

        string typeStr;

        switch (type)
        {
            case InstallerType.Exe:
                typeStr = "exe";
                break;

            case InstallerType.Msi:
                typeStr = "msi";
                break;

            case InstallerType.Msix:
                typeStr = "msix";
                break;

            case InstallerType.MacSandboxed:
                typeStr = "App Store";
                break;
            case InstallerType.MacNonSandboxed:
                typeStr = "Direct Download";
                break;
            default:
                typeStr = "unknown";
                break;
        }

        return typeStr;
    }

    private static InstallerType DetectInstallerType()
    {
#if WINDOWS
        // Check for MSIX first (most specific)
        try
        {
            var currentPackage = Windows.ApplicationModel.Package.Current;
            if (currentPackage != null)
            {
                return InstallerType.Msix;
            }
        }
        catch
        {
            // Not running as MSIX
        }
#endif

        // Read marker file written by the installer
        try
        {
            var markerPath = Path.Combine(AppContext.BaseDirectory, "installer-type");

            if (File.Exists(markerPath))
            {
                var content = File.ReadAllText(markerPath);
                if (content.Contains("Type=exe", StringComparison.OrdinalIgnoreCase))
                    return InstallerType.Exe;
                if (content.Contains("Type=msi", StringComparison.OrdinalIgnoreCase))
                    return InstallerType.Msi;
            }
        }
        catch (Exception)
        {
        }

        return InstallerType.Unknown;
    }
}
