namespace ObnoZa.Services;

/// <summary>The home Wi-Fi passwords the user entered during set-up, by SSID, in SecureStorage.</summary>
public static class WifiCredentialStore
{
    private const string KeyPrefix = "wifi_password_";

    /// <summary>The saved password, or an empty string when none is saved.</summary>
    public static async Task<string> GetPasswordAsync(string ssid) =>
        await SecureStorage.Default.GetAsync(KeyPrefix + ssid) ?? string.Empty;

    public static Task SavePasswordAsync(string ssid, string password) =>
        SecureStorage.Default.SetAsync(KeyPrefix + ssid, password);
}
