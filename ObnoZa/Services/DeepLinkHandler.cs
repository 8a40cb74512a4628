/*
 * Routes incoming URLs to setup, device-share and design-share flows. HandleDeepLink accepts the
 * custom obnoza scheme, or https links on a fixed host list whose path is exactly /s, /sd or /d,
 * and drops everything else. If no Shell exists yet, the URL waits in a single pending slot until
 * ProcessPendingDeepLink replays it. Setup links open the QR setup page. Share links raise
 * DeepLinkReceived and are imported through SharedDeviceImporter. Design links download a bundle
 * through the current share transport. Failures appear as localized alerts on the first window's
 * page.
 */
using ObnoZa.Plugins;
using ObnoZa.Resources.Strings;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using ObnoZa.Services;

namespace ObnoZa.Services;

/// <summary>
/// Payload for DeepLinkReceived; the string properties default to empty rather than null.
/// </summary>
public class DeepLinkEventArgs : EventArgs
{
    public DeepLinkAction Action { get; set; }
    public string DeviceId { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
    public string Manufacturer { get; set; } = string.Empty;
}

public static class DeepLinkHandler
{
    /// <summary>
    /// Hosts are compared case-insensitively; one entry is taken from
    /// DesignBundleService.ShareLinkHost.
    /// </summary>
    private static readonly string[] UniversalLinkHosts = ["iot.obnoza.example", DesignBundleService.ShareLinkHost, "iot.devshare.example", "setup.devicelink.example"];
    private const string SetupLinkPath = "/s";
    private const string SharePath = "/sd";
    private const string DesignSharePath = "/d";

    /// <summary>
    /// Raised on the main thread with a null sender just before a shared-device import runs, so
    /// subscribers see the parsed ids even if the import later fails.
    /// </summary>
    public static event EventHandler<DeepLinkEventArgs>? DeepLinkReceived;

    public static void HandleDeepLink(string url)
    {
        if (string.IsNullOrEmpty(url)) return;

        try
        {
            // The Uri constructor throws on a malformed or relative string, and the catch below
            // then ends the call with no action.
            var uri = new Uri(url);
            var isCustomScheme = uri.Scheme.Equals("obnoza", StringComparison.OrdinalIgnoreCase);
            var isUniversalHost = uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase)
                                  && UniversalLinkHosts.Contains(uri.Host, StringComparer.OrdinalIgnoreCase);
            var isSetupLink = isUniversalHost && IsExactPath(uri.AbsolutePath, SetupLinkPath);
            var isShareLink = isUniversalHost && IsExactPath(uri.AbsolutePath, SharePath);
            var isDesignShareLink = isUniversalHost && IsExactPath(uri.AbsolutePath, DesignSharePath);

            // Example: https on a listed host with path /sd/ passes as a share link, while /sd/x
            // or an http scheme is dropped here.
            if (!isCustomScheme && !isSetupLink && !isShareLink && !isDesignShareLink)
            {
                return;
            }

            // Check if Shell is ready
            if (Shell.Current == null)
            {
                // Store the link to process later when Shell is ready
                _pendingDeepLink = url;
                return;
            }

            // Route to appropriate handler based on URL type
            if (isSetupLink)
            {
                ProcessSetupLink(uri);
            }
            else if (isShareLink)
            {
                ProcessShareUniversalLink(uri);
            }
            else if (isDesignShareLink)
            {
                ProcessDesignShareLink(uri);
            }
            else
            {
                // Only custom-scheme URLs reach this branch, since the three link flags require an
                // https universal host.
                ProcessDeepLink(uri);
            }
        }
        catch (Exception ex)
        {

        }
    }
    
    /// <summary>
    /// Holds at most one link; a second link arriving before Shell exists overwrites the first.
    /// </summary>
    private static string? _pendingDeepLink;

    public static void ProcessPendingDeepLink()
    {
        if (!string.IsNullOrEmpty(_pendingDeepLink))
        {
            var url = _pendingDeepLink;
            // The slot is cleared before the replay so that, if Shell is still null,
            // HandleDeepLink simply stores the same URL again.
            _pendingDeepLink = null;
            HandleDeepLink(url);
        }
    }

    private static void ProcessDeepLink(Uri uri)
    {
        var host = uri.Host.ToLowerInvariant();
        
        switch (host)
        {
            case "share":
                ProcessShareLink(uri);
                break;
            case "d":
                ProcessDesignShareLink(uri);
                break;
            case "redirect":
                PluginManager.Instance.HandleBrowserRedirect(uri.OriginalString);
                break;
            default:
                return;
        }
    }

    private static void ProcessDesignShareLink(Uri uri)
    {
        var info = DesignBundleService.TryParseDeepLink(uri);
        // A link that fails to parse shows the generic failure alert without touching the network.
        if (info == null)
        {
            ShowFailure(AppResources.Designs_LinkImport_Failed_Generic);
            return;
        }

        MainThread.InvokeOnMainThreadAsync(async () =>
        {
            // DownloadBundleAsync throws on transport failure (offline, server error)
            // and FileNotFoundException when the share isn't on the server right now. Surface a
            // localized error instead of crashing the handler.
            var transport = DesignShareTransport.Current;
            // With no transport configured, the user gets a not-available message instead of a
            // download attempt.
            if (transport == null)
            {
                ShowFailure(AppResources.Designs_LinkImport_NotAvailable);
                return;
            }

            try
            {
                // The downloaded stream is disposed only after the import handler has finished
                // reading it.
                await using var stream = await transport.DownloadBundleAsync(info.Token);
                await DesignBundleImportHandler.HandleStreamAsync(stream);
            }
            catch (FileNotFoundException)
            {
                ShowFailure(AppResources.Designs_LinkImport_Failed_Expired);
            }
            catch (Exception)
            {
                ShowFailure(AppResources.Designs_LinkImport_Failed_Generic);
            }
        });
    }

    /// <summary>
    /// Queues the alert on the main thread and skips it when no window page exists, so callers may
    /// invoke it from any thread.
    /// </summary>
    private static void ShowFailure(string message)
    {
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            var page = Application.Current?.Windows.FirstOrDefault()?.Page;
            if (page != null)
            {
                await page.DisplayAlertAsync(AppResources.Common_Error, message, AppResources.Button_OK);
            }
        });
    }

    private static void ProcessSetupLink(Uri uri)
    {
        try
        {
            var queryParams = System.Web.HttpUtility.ParseQueryString(uri.Query);

            var version = queryParams["v"];
            // Only a missing v or v=1 is accepted; any other version shows a generic error.
            if (!string.IsNullOrEmpty(version) && version != "1")
            {
                ShowFailure(AppResources.Common_Error);
                return;
            }

            var deviceId   = queryParams["id"]   ?? string.Empty;
            var ssid       = queryParams["ssid"] ?? string.Empty;
            var password   = queryParams["pwd"]  ?? string.Empty;
            var deviceName = queryParams["n"]    ?? string.Empty;
            var firmware   = queryParams["fw"]   ?? string.Empty;

            // Without an SSID there is nothing to configure, so the link is dropped with no
            // message.
            if (string.IsNullOrEmpty(ssid))
                return;

            MainThread.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    // Each value is escaped again because ParseQueryString already decoded it; a
                    // password containing & or = would otherwise split the route's query.
                    var route = $"QrCodeSetup" +
                                $"?ssid={Uri.EscapeDataString(ssid)}" +
                                $"&pwd={Uri.EscapeDataString(password)}" +
                                $"&id={Uri.EscapeDataString(deviceId)}" +
                                $"&n={Uri.EscapeDataString(deviceName)}" +
                                $"&fw={Uri.EscapeDataString(firmware)}";
                    await Shell.Current.GoToAsync(route);
                }
                catch (Exception)
                {
                }
            });
        }
        catch (Exception ex)
        {

        }
    }

    private static void ProcessShareLink(Uri uri)
    {
        DispatchShareDevice(uri.OriginalString);
    }

    private static void ProcessShareUniversalLink(Uri uri)
    {
        var queryParams = System.Web.HttpUtility.ParseQueryString(uri.Query);
        var version = queryParams["v"];
        // Share universal links accept a missing v, 1 or 2, whereas custom-scheme share links skip
        // this check entirely.
        if (!string.IsNullOrEmpty(version) && version != "1" && version != "2")
        {
            ShowFailure(AppResources.Common_Error);
            return;
        }
        DispatchShareDevice(uri.OriginalString);
    }

    /// <summary>
    /// Parses a share link and imports the device into this phone's roster.
    /// </summary>
    private static void DispatchShareDevice(string rawUrl)
    {
        // A link the parser rejects shows the invalid-QR alert and raises no event.
        if (!SharedDeviceImporter.TryParseShareQr(rawUrl, out var parsed))
        {
            ShowFailure(AppResources.SharedSetup_InvalidQrFormat);
            return;
        }
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            DeepLinkReceived?.Invoke(null, new DeepLinkEventArgs
            {
                Action = DeepLinkAction.ShareDevice,
                DeviceId = parsed.DeviceId,
                DeviceName = parsed.DeviceName,
                Manufacturer = parsed.Manufacturer,
            });

            var result = await SharedDeviceImporter.ImportAsync(parsed);
            await ShowImportResultAsync(result, parsed);
        });
    }

    private static async Task ShowImportResultAsync(SharedDeviceImporter.ImportResult result, SharedDeviceImporter.ParsedShare parsed)
    {
        var page = Application.Current?.Windows.FirstOrDefault()?.Page;
        // Example: an empty DeviceName makes the messages show the device id instead.
        var label = string.IsNullOrEmpty(parsed.DeviceName) ? parsed.DeviceId : parsed.DeviceName;
        switch (result)
        {
            case SharedDeviceImporter.ImportResult.Added:
                await Toast.Make(string.Format(AppResources.DeviceSetup_DeviceAdded, label), ToastDuration.Short, 14).Show();
                try
                {
                    // AppShell gets its own post-add navigation, and any other Shell goes to the
                    // Designs route. Navigation errors are swallowed after the toast has already
                    // shown.
                    if (Shell.Current is AppShell appShell)
                    {
                        await appShell.NavigateAfterDeviceAddedAsync(true);
                    }
                    else
                    {
                        await Shell.Current.GoToAsync("//Designs");
                    }
                }
                catch (Exception)
                {
                }
                break;
            case SharedDeviceImporter.ImportResult.AlreadyExists:
                if (page != null)
                    await page.DisplayAlertAsync(AppResources.DeviceSetup_DeviceExists, AppResources.DeviceSetup_DeviceExistsMessage, AppResources.Button_OK);
                break;
            case SharedDeviceImporter.ImportResult.Invalid:
                ShowFailure(AppResources.SharedSetup_InvalidQrFormat);
                break;
            case SharedDeviceImporter.ImportResult.OutdatedShareLink:
                ShowFailure(AppResources.SharedSetup_OutdatedShareLink);
                break;
            case SharedDeviceImporter.ImportResult.Unauthorized:
                ShowFailure(AppResources.SharedSetup_ClaimFailed);
                break;
            // Any result not listed above falls back to the generic shared-link failure message.
            default:
                ShowFailure(AppResources.DeviceSetup_FailedProcessSharedLink);
                break;
        }
    }

    /// <summary>
    /// Matches the expected path ignoring case and allowing one trailing slash: /S and /s/ match
    /// /s, but /s/extra and /sd do not.
    /// </summary>
    private static bool IsExactPath(string absolutePath, string expected)
    {
        if (string.IsNullOrEmpty(absolutePath)) return false;
        return absolutePath.Equals(expected, StringComparison.OrdinalIgnoreCase)
               || absolutePath.Equals(expected + "/", StringComparison.OrdinalIgnoreCase);
    }
}
