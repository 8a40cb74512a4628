using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;

namespace ObnoZa.Lib.Util;

/// <summary>The chip features esptool printed when it connected ("Features: Wi-Fi, BLE, Embedded PSRAM 8MB").</summary>
public sealed record ChipFeatures(bool HasPsram, string RawFeaturesLine);

/// <summary>How far esptool's write has come.</summary>
public sealed record FlashProgressInfo(int Percent);

/// <summary>
/// Runs Espressif's esptool (a separate program: the copy bundled with the macOS app, one on the
/// PATH or in the usual install folders, or one installed with pip) against a device in its ROM
/// bootloader. The port is already in download mode (the scan found it there), so esptool connects
/// without a reset, and resets the chip only after the firmware is written. Every line esptool prints
/// is raised through OutputReceived.
/// </summary>
public sealed partial class EspToolRunner(string esptoolPath)
{
    private const string Baud = "115200";

    public event EventHandler<string>? OutputReceived;

    public static string? FindEsptool()
    {
        var contentsDir = Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)) ?? "";
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var pathDirs = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
        var names = OperatingSystem.IsWindows() ? new[] { "esptool.exe", "esptool.py.exe" } : new[] { "esptool", "esptool.py" };
        var candidates = new[] { Path.Combine(contentsDir, "MonoBundle", "Tools", "macos", "esptool", "esptool") }
            .Concat(pathDirs.Concat(["/opt/homebrew/bin", "/usr/local/bin", "/usr/bin", Path.Combine(home, ".local", "bin")])
                .SelectMany(dir => names.Select(name => Path.Combine(dir, name))));
        return candidates.FirstOrDefault(File.Exists);
    }

    /// <summary>Installs esptool for this user with pip; the path found afterwards, or null.</summary>
    public static async Task<string?> InstallEsptoolAsync()
    {
        foreach (var python in OperatingSystem.IsWindows() ? new[] { "py", "python" } : ["python3", "python"])
        {
            try
            {
                var (exitCode, _) = await RunAsync(python, ["-m", "pip", "install", "--user", "esptool"], null);
                FileLogger.Log($"[esptool] {python} -m pip install --user esptool exited {exitCode}");
                if (exitCode == 0)
                    break;
            }
            catch (Exception ex)
            {
                FileLogger.Log($"[esptool] {python}: {ex.Message}");
            }
        }
        return FindEsptool();
    }

    /// <summary>Connects to the chip; its "Features:" line, an empty one when esptool printed none, or null when it failed.</summary>
    public async Task<ChipFeatures?> DetectChipFeaturesAsync(string port)
    {
        var (exitCode, output) = await RunEsptoolAsync(["--port", port, "--baud", Baud, "--before", "no_reset", "--after", "no_reset", "flash_id"], null);
        if (exitCode != 0)
            return null;
        var line = output.FirstOrDefault(l => l.StartsWith("Features:", StringComparison.OrdinalIgnoreCase)) ?? "";
        return new ChipFeatures(line.Contains("PSRAM", StringComparison.OrdinalIgnoreCase), line);
    }

    public async Task<bool> EraseFlashAsync(string port)
    {
        return (await RunEsptoolAsync(["--port", port, "--baud", Baud, "--before", "no_reset", "--after", "no_reset", "erase_flash"], null)).ExitCode == 0;
    }

    /// <summary>Writes the package's image; progress follows the percentages esptool prints.</summary>
    public async Task<bool> FlashFirmwareAsync(string port, FirmwarePackage firmware, IProgress<FlashProgressInfo> progress)
    {
        var args = new[] { "--port", port, "--baud", Baud, "--before", "no_reset", "--after", "hard_reset", "write_flash", $"0x{FirmwarePackage.FlashOffset:x}", firmware.ImagePath };
        var (exitCode, _) = await RunEsptoolAsync(args, line =>
        {
            if (PercentPattern().Match(line) is { Success: true } match)
                progress.Report(new FlashProgressInfo((int)double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture)));
        });
        if (exitCode == 0)
            progress.Report(new FlashProgressInfo(100));
        return exitCode == 0;
    }

    [GeneratedRegex(@"(\d+(?:\.\d+)?) ?%")]
    private static partial Regex PercentPattern();

    private Task<(int ExitCode, List<string> Output)> RunEsptoolAsync(string[] args, Action<string>? onLine)
    {
        return RunAsync(esptoolPath, args, Line);

        void Line(string line)
        {
            OutputReceived?.Invoke(this, line);
            onLine?.Invoke(line);
        }
    }

    /// <summary>Runs a program; its exit code and the lines it printed (progress lines end in \r or \n).</summary>
    private static async Task<(int ExitCode, List<string> Output)> RunAsync(string program, string[] args, Action<string>? onLine)
    {
        var start = new ProcessStartInfo(program) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var arg in args)
            start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        var output = new List<string>();
        async Task ReadAsync(StreamReader reader)
        {
            var line = new System.Text.StringBuilder();
            var buffer = new char[1024];
            int count;
            while ((count = await reader.ReadAsync(buffer)) > 0)
            {
                foreach (var c in buffer.AsSpan(0, count))
                {
                    if (c is not ('\r' or '\n'))
                    {
                        line.Append(c);
                        continue;
                    }
                    if (line.Length == 0)
                        continue;
                    lock (output)
                        output.Add(line.ToString());
                    onLine?.Invoke(line.ToString());
                    line.Clear();
                }
            }
            if (line.Length > 0)
            {
                lock (output)
                    output.Add(line.ToString());
                onLine?.Invoke(line.ToString());
            }
        }
        await Task.WhenAll(ReadAsync(process.StandardOutput), ReadAsync(process.StandardError), process.WaitForExitAsync());
        return (process.ExitCode, output);
    }
}
