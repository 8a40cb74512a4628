namespace ObnoZa.Utils;

/// <summary>
/// The local time zone as a POSIX TZ string (for example "EET-2EEST,M3.5.0/3,M10.5.0/4") for the
/// device's clock.
/// </summary>
public static class PosixTimeZone
{
    public static string GetLocalPosixTz()
    {
        // A TZif file of version 2 or later ends with the POSIX string between two newlines.
        try
        {
            var text = File.ReadAllText(Path.Combine("/usr/share/zoneinfo", TimeZoneInfo.Local.Id)).TrimEnd('\n');
            var footer = text[(text.LastIndexOf('\n') + 1)..];
            if (footer.Length > 0 && !footer.Contains('\0'))
                return footer;
        }
        catch (Exception)
        {
        }

        // Without the zone file: the standard offset alone, with POSIX's inverted sign.
        var offset = TimeZoneInfo.Local.BaseUtcOffset;
        var sign = offset < TimeSpan.Zero ? "+" : "-";
        var abs = offset.Duration();
        var name = $"<{(offset < TimeSpan.Zero ? "-" : "+")}{abs:hhmm}>";
        return abs.Minutes == 0 ? $"{name}{sign}{abs.Hours}" : $"{name}{sign}{abs.Hours}:{abs.Minutes:00}";
    }
}
