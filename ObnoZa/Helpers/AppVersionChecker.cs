using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;
using ObnoZa.Utils;
using Microsoft.Maui.ApplicationModel;

namespace ObnoZa.Helpers;

public class AppVersionChecker
{
    public string LatestVersion { get; private set; } = string.Empty;
    private string DownloadUrl { get; set; } = string.Empty;

    private readonly HttpClient _httpClient = new();
    private string CurrentAppVersion { get; } = AppInfo.VersionString ?? "";

    /// <summary>
    /// Returns the Windows architecture string ("arm64" or "x64") based on the
    /// OS architecture, not the .NET process bitness.
    /// </summary>
    private static string WindowsArch =>
        RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "arm64" : "x64";

    private static string ApiEndpoint =>
        ApiConfig.OnServer("https://app-updates.example/api/obnoza-version/get-latest-app-version.php")
        + "?platform=win"
        + "&installer=" + InstallerTypeHelper.GetInstallerTypeString()
        + "&arch=" + WindowsArch;

    /// <summary>
    /// Checks if the current app version is outdated.
    /// </summary>
    /// <returns>True if it is outdated, otherwise false.</returns>
    public async Task<bool> CheckForUpdateAsync()
    {
        try
        {
            var response = await _httpClient.GetFromJsonAsync<VersionResponse>(ApiEndpoint);
            if (response != null && !string.IsNullOrEmpty(response.Version))
            {
                LatestVersion = response.Version;
                DownloadUrl = response.Path;
                return IsNewerVersion(LatestVersion, CurrentAppVersion);
            }
        }
        catch (Exception ex) when (SentryHelper.IsNetworkUnavailableException(ex))
        {
        }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
        }
        catch (Exception ex)
        {
            SentryHelper.CaptureManualException(ex);
        }

        return false;
    }

    private static bool IsNewerVersion(string serverVersion, string currentVersion)
    {
        var serverVer = new Version(serverVersion);
        var currentVer = new Version(currentVersion);
        return serverVer.CompareTo(currentVer) > 0;
    }

    public async Task DownloadNewVersionAsync(bool autoInstall = false, IProgress<double>? progress = null)
    {
        if (string.IsNullOrEmpty(DownloadUrl)) return;

        var uri = new Uri(DownloadUrl);
        var fileName = Path.GetFileName(uri.AbsolutePath);

        // Set the download path to the user's Downloads folder
        var downloadPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Downloads",
            fileName
        );

        Directory.CreateDirectory(Path.GetDirectoryName(downloadPath)!);
        using var response = await _httpClient.GetAsync(DownloadUrl, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();

        var totalBytes = response.Content.Headers.ContentLength ?? 0L;
        var downloadedBytes = 0L;

        await using var fileStream =
            new FileStream(downloadPath, FileMode.Create, FileAccess.Write, FileShare.None);
        await using var contentStream = await response.Content.ReadAsStreamAsync();

        var buffer = new byte[8192];
        int bytesRead;

        while ((bytesRead = await contentStream.ReadAsync(buffer)) > 0)
        {
            await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead));
            downloadedBytes += bytesRead;

            // Report progress
            if (totalBytes > 0)
            {
                progress?.Report((double)downloadedBytes / totalBytes * 100);
            }
        }

#if WINDOWS
        if (autoInstall)
        {
            await fileStream.DisposeAsync();
            TriggerInstallation(downloadPath);
        }
#endif
    }

    private static void TriggerInstallation(string downloadedFilePath)
    {
        ProcessStartInfo startInfo;

        if (downloadedFilePath.EndsWith(".msi", StringComparison.OrdinalIgnoreCase))
        {
            // Handle MSI installer
            startInfo = new ProcessStartInfo
            {
                FileName = "msiexec",
                Arguments = $"/i \"{downloadedFilePath}\"",
                UseShellExecute = true
            };
        }
        else
        {
            // Handle EXE installer
            startInfo = new ProcessStartInfo
            {
                FileName = downloadedFilePath,
                UseShellExecute = true,
            };
        }

        Process.Start(startInfo);
    }

    public class VersionResponse
    {
        [JsonPropertyName("platform")]
        public string Platform { get; set; }

        [JsonPropertyName("path")]
        public string Path { get; set; }

        [JsonPropertyName("version")]
        public string Version { get; set; }

        [JsonPropertyName("created")]
        public string Created { get; set; }
    }
}
