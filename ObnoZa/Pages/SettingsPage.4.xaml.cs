/*
 * Declares two static constants for the settings page: a three-second time span and a set of
 * language codes.
 */
using ObnoZa.Controls;
using ObnoZa.Lib;
using CommunityToolkit.Maui.Storage;
using ObnoZa.Services;
using V = ObnoZa.Lib.WinrtVersions;

namespace ObnoZa.Pages;

[QueryProperty(nameof(AutoDownload), "autoDownload")]
public partial class SettingsPage : ContentPage
{
    private static readonly TimeSpan DeveloperModeResetWindow = TimeSpan.FromSeconds(3);
    /// <summary>
    /// The default string comparer is case-sensitive, so "de" matches but "DE" does not.
    /// </summary>
    private static readonly HashSet<string> AITranslatedLanguages =
    [
        "de", "es", "fr", "ja", "ru", "uk", "pl", "pt", "it", "et", "lt"
    ];
}
