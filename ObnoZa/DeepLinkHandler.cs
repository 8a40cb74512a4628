using System;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace ObnoZa;

/// <summary>
/// Handles deep links for the app including share device links.
/// </summary>
public static class DeepLinkHandler
{
    /// <summary>
    /// Holds at most one deferred URL, so a second link arriving before Shell exists overwrites the
    /// first.
    /// </summary>
    private static string? _pendingDeepLink;

    /// <summary>
    /// Event fired when a deep link is received and parsed.
    /// </summary>
    public static event EventHandler<DeepLinkEventArgs>? DeepLinkReceived;

    /// <summary>
    /// Handles an incoming deep link URL.
    /// </summary>
    public static void HandleDeepLink(string url)
    {
        if (string.IsNullOrEmpty(url))
            return;

        try
        {
            // A malformed URL makes the Uri constructor throw, and the catch below ends the call
            // with no effect.
            var uri = new Uri(url);

            if (!uri.Scheme.Equals("obnoza", StringComparison.OrdinalIgnoreCase))
                return;

            if (Shell.Current == null)
            {
                _pendingDeepLink = url;
                return;
            }

            ProcessDeepLink(uri);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Processes any pending deep link.
    /// </summary>
    public static void ProcessPendingDeepLink()
    {
        if (!string.IsNullOrEmpty(_pendingDeepLink))
        {
            var url = _pendingDeepLink;
            // The slot is cleared before the replay, so if Shell is still null HandleDeepLink can
            // store the URL again instead of losing it.
            _pendingDeepLink = null;
            HandleDeepLink(url);
        }
    }

    private static void ProcessDeepLink(Uri uri)
    {
        // The host compare ignores case, and any host other than share is ignored.
        var host = uri.Host.ToLowerInvariant();

        if (host == "share")
        {
            ProcessShareLink(uri);
        }
    }

    private static void ProcessShareLink(Uri uri)
    {
        try
        {
            // ParseQueryString decodes percent-escapes, so name=My%20Lamp yields "My Lamp".
            var query = System.Web.HttpUtility.ParseQueryString(uri.Query);
            var deviceId = query["deviceId"];
            var deviceName = query["name"];
            var manufacturer = query["manufacturer"];

            if (string.IsNullOrEmpty(deviceId))
                return;

            var eventArgs = new DeepLinkEventArgs
            {
                Action = DeepLinkAction.ShareDevice,
                DeviceId = deviceId,
                DeviceName = deviceName ?? deviceId,
                Manufacturer = manufacturer ?? "Example Devices"
            };

            // All MAUI UI operations must be on main thread
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    DeepLinkReceived?.Invoke(null, eventArgs);

                    // The values are escaped again for the route query, so "My Lamp" becomes
                    // My%20Lamp and an & in a name cannot split the query.
                    var shareDeviceId = Uri.EscapeDataString(deviceId);
                    var shareName = Uri.EscapeDataString(eventArgs.DeviceName);
                    var shareManufacturer = Uri.EscapeDataString(eventArgs.Manufacturer);

                    await Shell.Current.GoToAsync(
                        $"DeviceSetup?sharedDeviceId={shareDeviceId}&sharedDeviceName={shareName}&sharedManufacturer={shareManufacturer}");
                }
                catch (Exception)
                {
                }
            });
        }
        catch (Exception)
        {
        }
    }
}

/// <summary>
/// Deep link event arguments.
/// </summary>
public class DeepLinkEventArgs : EventArgs
{
    public DeepLinkAction Action { get; set; }
    public string? DeviceId { get; set; }
    public string? DeviceName { get; set; }
    public string? Manufacturer { get; set; }
}

/// <summary>
/// Types of deep link actions.
/// </summary>
public enum DeepLinkAction
{
    ShareDevice
}
