/*
 * Pairs a string with a true flag, through a static helper nested in SettingsPage's aex class.
 */
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using Microsoft.Maui.Storage;

namespace ObnoZa.Pages
{
    public partial class SettingsPage : ContentPage
    {
        private sealed partial class aex
        {
            /// <summary>
            /// The string passes through unchanged, even null; the flag is always true.
            /// </summary>
            private static (string, bool) WithTrueFlag(string value)
            {
                return (value, true);
            }
        }
    }
}
