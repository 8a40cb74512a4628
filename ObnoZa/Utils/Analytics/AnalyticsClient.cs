/*
 * Sends usage analytics as JSON POSTs to three endpoints: route visits, named events and
 * properties. Each public FireAndForget method queues its private async builder on the thread pool
 * and returns at once. The builder fills a body DTO with fixed project and app values, a hashed
 * device id, the OS version string and the display size. It then hands the DTO to
 * SendRequestAsync, which serializes it and swallows any failure. One HttpClient, created in the
 * constructor, carries every request, and the smaller DTOs at the end are payloads callers can
 * pass as the data object.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObnoZa.Utils.Analytics;

public class AnalyticsClient
{
    private const string ProjectId = "YOUR_PROJECT_ID";
    private const string BaseUrl = "https://analytics.example/data/";
    private const string AppName = "ObnoZaApp";

    private readonly HttpClient _httpClient;
    /// <summary>
    /// Instance builds the shared client on first access; Lazy's default mode runs the factory only
    /// once even when threads race.
    /// </summary>
    private static readonly Lazy<AnalyticsClient> LazyInstance = new(() => new());
    public static AnalyticsClient Instance => LazyInstance.Value;
    /// <summary>
    /// JsonPropertyName attributes on the DTOs override the camelCase policy, so it only shapes
    /// members without them, such as those of anonymous data objects. Null members, including a
    /// null Data, are left out of the body.
    /// </summary>
    private readonly JsonSerializerOptions _serializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase, // Handle camelCase
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, // Exclude null properties
        WriteIndented = false
    };

    /// <summary>
    /// Each endpoint URL is resolved once, when the type is first initialized, by passing it
    /// through ApiConfig.OnServer.
    /// </summary>
    private static readonly string AddRouteUrl = ApiConfig.OnServer("https://analytics.example/data/add/route");
    private static readonly string AddEventUrl = ApiConfig.OnServer("https://analytics.example/data/add/event");
    private static readonly string AddPropertyUrl = ApiConfig.OnServer("https://analytics.example/data/add/property");

    public AnalyticsClient()
    {
        _httpClient = new HttpClient();
        // A request that takes longer than 30 seconds is cancelled, and the resulting exception is
        // caught in SendRequestAsync.
        _httpClient.Timeout = TimeSpan.FromSeconds(30);
        _httpClient.DefaultRequestHeaders.Add("Accept", "application/json");
        // The agent string is added without header parsing, so it is sent exactly as
        // BuildUserAgent builds it.
        _httpClient.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", BuildUserAgent());
    }

    private static string BuildUserAgent()
    {
        // The result is the fixed Windows platform text followed by ObnoZaApp/ and
        // AppInfo.VersionString; the platform part is constant and is not read from the device.
        var versionPart = $"{AppName}/{AppInfo.VersionString}";
        return $"Mozilla/5.0 (Windows NT 10.0; Win64; x64) {versionPart}";
    }

    /// <summary>
    /// The screen size is awaited because reading it may have to wait for the main thread.
    /// </summary>
    private async Task VisitRoute(string path)
    {
        AddRouteBodyDto body = new()
        {
            Type = "user",
            ProjectId = ProjectId,
            RoutePath = path,
            AppName = AppName,
            DeviceId = GetDeviceId(),
            DeviceOs = GetDeviceInfo(),
            ScreenSize = await GetScreenSizeAsync()
        };

        await SendRequestAsync(AddRouteUrl, body);
    }

    /// <summary>
    /// The visit runs on the thread pool and its task is discarded, so callers get no result or
    /// error back. Calls made in a row may reach the server in any order.
    /// </summary>
    public void FireAndForgetVisitRoute(string path)
    {
        _ = Task.Run(() => VisitRoute(path)).ConfigureAwait(false);
    }

    private const int MaxEventNameLength = 50;

    private async Task SendEvent(string path, string name, object? data = null)
    {
        // Names longer than 50 characters are cut to their first 50, so a 60-character name loses
        // its last 10; shorter names pass unchanged.
        if (name.Length > MaxEventNameLength)
            name = name[..MaxEventNameLength];

        AddEventBodyDto body = new()
        {
            Type = "user",
            ProjectId = ProjectId,
            RoutePath = path,
            AppName = AppName,
            EventName = name,
            DeviceId = GetDeviceId(),
            DeviceOs = GetDeviceInfo(),
            ScreenSize = await GetScreenSizeAsync(),
            Data = data
        };

        await SendRequestAsync(AddEventUrl, body);
    }

    public void FireAndForgetSendEvent(string path, string name, object? data = null)
    {
        _ = Task.Run(() => SendEvent(path, name, data)).ConfigureAwait(false);
    }

    /// <summary>
    /// The property payload matches the event payload without an event name, and data carries the
    /// property values, for example one of the DTOs below.
    /// </summary>
    private async Task SendProperty(string path, object? data = null)
    {
        AddPropertyBodyDto body = new()
        {
            Type = "user",
            ProjectId = ProjectId,
            RoutePath = path,
            AppName = AppName,
            DeviceId = GetDeviceId(),
            DeviceOs = GetDeviceInfo(),
            ScreenSize = await GetScreenSizeAsync(),
            Data = data
        };

        await SendRequestAsync(AddPropertyUrl, body);
    }

    public void FireAndForgetSendProperty(string path, object? data = null)
    {
        _ = Task.Run(() => SendProperty(path, data)).ConfigureAwait(false);
    }

    /// <summary>
    /// All three senders share this method. It serializes the body with the class options into
    /// UTF-8 JSON and posts it, and any exception, including a timeout or network error, ends the
    /// call quietly.
    /// </summary>
    private async Task SendRequestAsync(string url, object body)
    {
        try
        {
            var content = new StringContent(
                JsonSerializer.Serialize(body, _serializerOptions),
                System.Text.Encoding.UTF8,
                "application/json"
            );

            // The success flag is read and discarded, so a non-success status is handled the same
            // as success.
            _ = (await _httpClient.PostAsync(url, content)).IsSuccessStatusCode;
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// A random GUID is stored in Preferences under "DeviceId" on the first call and reused
    /// afterwards; only a hash of it leaves the device.
    /// </summary>
    private static string GetDeviceId()
    {
        try
        {
            string id = Preferences.Get("DeviceId", string.Empty);
            if (string.IsNullOrEmpty(id))
            {
                id = Guid.NewGuid().ToString();
                Preferences.Set("DeviceId", id);
            }

            //create a hash from the id and take the first 32 characters
            string hash = Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(id)));
            // The SHA-256 hex string has 64 characters, and its first 32 are split into four
            // groups of 8 joined by dashes, giving a 35-character id. The same stored GUID always
            // yields the same id.
            return $"{hash[..8]}-{hash.Substring(8, 8)}-{hash.Substring(16, 8)}-{hash.Substring(24, 8)}";
        }
        catch
        {
            //generate fallback id
            Random r = new Random();
            // Next's upper bound is exclusive, so each group is an 8-digit number from 10000000 to
            // 99999998. This id is not stored, so it changes on every call that reaches this
            // branch.
            return $"{r.Next(10000000, 99999999)}-{r.Next(10000000, 99999999)}-{r.Next(10000000, 99999999)}-{r.Next(10000000, 99999999)}";
        }
    }

    private static string GetDeviceInfo()
    {
        // This reports the runtime's OS version string, not a device model.
        return Environment.OSVersion.VersionString;
    }

    /// <summary>
    /// The size is read directly when already on the main thread and is otherwise marshalled there.
    /// The catch only covers exceptions thrown while starting the read, and in that case 800 x 600
    /// is returned.
    /// </summary>
    private static Task<ScreenSize> GetScreenSizeAsync()
    {
        try
        {
            // DeviceDisplay is read on the main thread.
            return MainThread.IsMainThread
                ? Task.FromResult(GetCurrentScreenSize())
                : MainThread.InvokeOnMainThreadAsync(GetCurrentScreenSize);
        }
        catch
        {
            // Fallback to a default screen size
            return Task.FromResult(new ScreenSize() { Width = 800, Height = 600 });
        }
    }

    private static ScreenSize GetCurrentScreenSize()
    {
        DisplayInfo displayInfo = DeviceDisplay.MainDisplayInfo;
        double density = displayInfo.Density;
        // Each side is the display value times the density, truncated toward zero; for example,
        // width 1080 at density 2.5 gives 2700.
        int width = (int)(displayInfo.Width * density);
        int height = (int)(displayInfo.Height * density);

        return new ScreenSize() { Width = width, Height = height };
    }
}

//private types.https://learn.microsoft.com/en-US/dotnet/standard/serialization/system-text-json/required-properties#example
internal class ScreenSize
{
    /// <summary>
    /// This type is written as the nested screenSize object with width and height members in every
    /// body.
    /// </summary>
    [JsonPropertyName("width")]
    [JsonRequired]
    public int Width { get; set; }

    [JsonPropertyName("height")]
    [JsonRequired]
    public int Height { get; set; }
}

/// <summary>
/// The event and property bodies repeat these seven members and add data, and the event body also
/// adds eventName. JsonRequired only affects reading JSON into these types, not writing it.
/// </summary>
internal class AddRouteBodyDto
{
    [JsonPropertyName("type")]
    [JsonRequired]
    public string Type { get; set; } = null!;

    [JsonPropertyName("projectId")]
    [JsonRequired]
    public string ProjectId { get; set; } = null!;

    [JsonPropertyName("routePath")]
    [JsonRequired]
    public string RoutePath { get; set; } = null!;

    [JsonPropertyName("appName")]
    [JsonRequired]
    public string AppName { get; set; } = null!;

    [JsonPropertyName("deviceId")]
    [JsonRequired]
    public string DeviceId { get; set; } = null!;

    [JsonPropertyName("deviceOs")]
    [JsonRequired]
    public string DeviceOs { get; set; } = null!;

    [JsonPropertyName("screenSize")]
    [JsonRequired]
    public ScreenSize ScreenSize { get; set; } = null!;
}

internal class AddEventBodyDto
{
    [JsonPropertyName("type")]
    [JsonRequired]
    public string Type { get; set; } = null!;

    [JsonPropertyName("projectId")]
    [JsonRequired]
    public string ProjectId { get; set; } = null!;

    [JsonPropertyName("routePath")]
    [JsonRequired]
    public string RoutePath { get; set; } = null!;

    [JsonPropertyName("appName")]
    [JsonRequired]
    public string AppName { get; set; } = null!;

    [JsonPropertyName("eventName")]
    [JsonRequired]
    public string EventName { get; set; } = null!;

    [JsonPropertyName("deviceId")]
    [JsonRequired]
    public string DeviceId { get; set; } = null!;

    [JsonPropertyName("deviceOs")]
    [JsonRequired]
    public string DeviceOs { get; set; } = null!;

    [JsonPropertyName("screenSize")]
    [JsonRequired]
    public ScreenSize ScreenSize { get; set; } = null!;

    /// <summary>
    /// Because this member is declared as object, the serializer writes the members of its runtime
    /// type. Under the client's options, a null value drops the member from the body.
    /// </summary>
    [JsonPropertyName("data")]
    [JsonRequired]
    public object? Data { get; set; }
}

internal class AddPropertyBodyDto
{
    [JsonPropertyName("type")]
    [JsonRequired]
    public string Type { get; set; } = null!;

    [JsonPropertyName("projectId")]
    [JsonRequired]
    public string ProjectId { get; set; } = null!;

    [JsonPropertyName("routePath")]
    [JsonRequired]
    public string RoutePath { get; set; } = null!;

    [JsonPropertyName("appName")]
    [JsonRequired]
    public string AppName { get; set; } = null!;

    [JsonPropertyName("deviceId")]
    [JsonRequired]
    public string DeviceId { get; set; } = null!;

    [JsonPropertyName("deviceOs")]
    [JsonRequired]
    public string DeviceOs { get; set; } = null!;

    [JsonPropertyName("screenSize")]
    [JsonRequired]
    public ScreenSize ScreenSize { get; set; } = null!;

    [JsonPropertyName("data")]
    [JsonRequired]
    public object? Data { get; set; }
}

/// <summary>
/// These payload types are passed as the data argument of events and properties, and attributes fix
/// their kebab-case JSON names.
/// </summary>
internal class AppInitializedDto
{
    [JsonPropertyName("app-version")]
    [JsonRequired]
    public string AppVersion { get; set; } = null!;

    [JsonPropertyName("os-version")]
    [JsonRequired]
    public string OsVersion { get; set; } = null!;

    [JsonPropertyName("platform")]
    [JsonRequired]
    public string Platform { get; set; } = null!;

    /// <summary>
    /// This member is not marked required, and when it is null and serialized with the client's
    /// options it is omitted.
    /// </summary>
    [JsonPropertyName("device-model")]
    public string DeviceModel { get; set; } = null!;

    [JsonPropertyName("manufacturer")]
    public string Manufacturer { get; set; } = null!;
}

internal class SolidColorChangedDto
{
    [JsonPropertyName("color")]
    [JsonRequired]
    public string Color { get; set; } = null!;
}

internal class PatternPlayedDto
{
    [JsonPropertyName("pattern-name")]
    [JsonRequired]
    public string PatternName { get; set; } = null!;
}

internal class BrightnessChangedDto
{
    [JsonPropertyName("brightness")]
    [JsonRequired]
    public int Brightness { get; set; }
}

internal class SessionInformationDto
{
    /// <summary>
    /// Session lengths are sent as strings in whatever format the caller builds.
    /// </summary>
    [JsonPropertyName("average-session-length")]
    [JsonRequired]
    public string AverageSessionLength { get; set; } = null!;

    [JsonPropertyName("last-session-length")]
    [JsonRequired]
    public string LastSessionLength { get; set; } = null!;
}

internal class DevicesPropertyDto
{
    [JsonPropertyName("firmware-version")]
    [JsonRequired]
    public string FirmwareVersion { get; set; } = null!;
}

internal class DeveloperModeDto
{
    [JsonPropertyName("developer-mode-active")]
    [JsonRequired]
    public bool DeveloperModeActive { get; set; }
}
