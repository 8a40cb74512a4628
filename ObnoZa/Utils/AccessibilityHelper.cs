using System.Diagnostics;
using Microsoft.Maui.Accessibility;
using Microsoft.Maui.Controls;

namespace ObnoZa.Utils;

/// <summary>
/// Helpers for driving screen-reader behaviour on Windows.
/// </summary>
public static class AccessibilityHelper
{
    /// <summary>
    /// Announce text via the platform semantic screen reader notification.
    /// The call is skipped whenever a debugger is attached, and only made
    /// when a window with a page exists.
    /// </summary>
    public static void SafeAnnounce(string text)
    {
        // Null or empty text is never announced.
        if (string.IsNullOrEmpty(text))
            return;

        // Skip the announcement when running under the debugger.
        if (Debugger.IsAttached)
            return;

        // Confirm we have a live window/page before announcing.
        var page = Application.Current?.Windows?.FirstOrDefault()?.Page;
        if (page is null)
            return;

        try
        {
            // Only NullReferenceException is swallowed; any other exception from Announce reaches
            // the caller.
            SemanticScreenReader.Announce(text);
        }
        catch (NullReferenceException)
        {
            // The announcement is not required; ignore the failure.
        }
    }
}
