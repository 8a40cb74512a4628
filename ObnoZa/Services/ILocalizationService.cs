using System.Text.Json;

using ObnoZa.Model.Enum;

#if WINDOWS
using Microsoft.Windows.AppLifecycle;
#endif

namespace ObnoZa.Services;

/// <summary>
/// Provides localized string resources with in-app language switching.
/// </summary>
public interface ILocalizationService
{
    /// <summary>
    /// Gets the current language code (e.g., "lv", "en").
    /// </summary>
    string CurrentLanguage { get; }

    /// <summary>
    /// Whether there's a pending language change that requires app restart.
    /// </summary>
    bool HasPendingLanguageChange { get; }

    /// <summary>
    /// The pending language to be applied on next app restart, or null if none.
    /// </summary>
    string? PendingLanguage { get; }

    /// <summary>
    /// Event raised when language changes. Pages should subscribe to update their UI.
    /// </summary>
    event EventHandler<string> LanguageChanged;

    /// <summary>
    /// Changes the application language at runtime.
    /// </summary>
    /// <param name="languageCode">Language code (e.g., "lv", "en")</param>
    void ChangeLanguage(string languageCode);

    /// <summary>
    /// Gets the localized string for the specified key.
    /// </summary>
    /// <param name="key">The resource key</param>
    /// <returns>The localized string, or the key itself if not found</returns>
    string GetString(string key);

    /// <summary>
    /// Gets all supported language codes.
    /// </summary>
    string[] GetAvailableLanguages();

    /// <summary>
    /// Gets the display name for a language code.
    /// </summary>
    /// <param name="languageCode">Language code (e.g., "lv", "en")</param>
    /// <returns>Display name (e.g., "Latviešu", "English")</returns>
    string GetLanguageDisplayName(string languageCode);

    /// <summary>
    /// Exits the application immediately.
    /// </summary>
    void ExitApp();
}
