using System.Globalization;
using ObnoZa.Resources.Strings;

namespace ObnoZa.Services;

/// <summary>
/// Switches AppResources to the chosen language and keeps the choice in Preferences; the caller
/// rebuilds the Shell so the pages read their strings again.
/// </summary>
public class LocalizationService : ILocalizationService
{
    private const string LanguageKey = "AppLanguage";
    // AppResources.resx itself holds the English strings.
    private const string NeutralLanguage = "en";
    private static readonly string[] KnownLanguages =
        ["en", "lv", "de", "es", "fr", "ja", "ru", "uk", "pl", "pt", "it", "et", "lt", "nb", "nn", "sv", "fi"];

    public LocalizationService()
    {
        if (Preferences.Get(LanguageKey, null) is { } saved)
            ApplyCulture(saved);
    }

    // Without a choice, the system's language if it has strings, else English ("iv", the
    // invariant culture of the C/POSIX locale, has none).
    public string CurrentLanguage =>
        Preferences.Get(LanguageKey, null)
        ?? GetAvailableLanguages().FirstOrDefault(code => code == CultureInfo.CurrentUICulture.TwoLetterISOLanguageName)
        ?? NeutralLanguage;

    // A change applies at once, so none waits for a restart.
    public bool HasPendingLanguageChange => false;

    public string? PendingLanguage => null;

    public event EventHandler<string> LanguageChanged;

    public void ChangeLanguage(string languageCode)
    {
        ApplyCulture(languageCode);
        Preferences.Set(LanguageKey, languageCode);
        LanguageChanged?.Invoke(this, languageCode);
    }

    public string GetString(string key) => AppResources.ResourceManager.GetString(key, AppResources.Culture) ?? key;

    /// <summary>
    /// The languages that have strings: the English resx and each satellite resx built. A language
    /// whose strings were read without one has the English set kept under its name.
    /// </summary>
    public string[] GetAvailableLanguages()
    {
        var neutral = AppResources.ResourceManager.GetResourceSet(CultureInfo.InvariantCulture, true, false);
        return KnownLanguages.Where(code => code == NeutralLanguage
            || AppResources.ResourceManager.GetResourceSet(CultureInfo.GetCultureInfo(code), true, false) is { } set && set != neutral).ToArray();
    }

    public string GetLanguageDisplayName(string languageCode)
    {
        var name = CultureInfo.GetCultureInfo(languageCode).NativeName;
        return char.ToUpper(name[0]) + name[1..];
    }

    public void ExitApp() => Application.Current?.Quit();

    private static void ApplyCulture(string languageCode)
    {
        var culture = CultureInfo.GetCultureInfo(languageCode);
        AppResources.Culture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        CultureInfo.CurrentUICulture = culture;
    }
}
