/*
 * A single lazily created instance loads four observable lists and the design share records from
 * JSON files in the app data folder once, in its private constructor. Those collections are not
 * written when they change, so callers must call the matching Save method after editing them.
 * Single values live in Preferences and are reached through static members: theme, developer mode,
 * recent session lengths, the migration flag and plugin playback. Load turns a missing or
 * unreadable file into an empty list instead of failing, but Save catches nothing, so write errors
 * reach the caller.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using ObnoZa.Model.DataModel;
using ObnoZa.ViewModel;

namespace ObnoZa.Utils;

/// <summary>
/// The user's saved data. Lists are JSON files in the app data folder; single flags are
/// Preferences.
/// </summary>
public class UserSettings
{
    private const string DesignsFileName = "Designs.json";
    private const string DevicesFileName = "Devices.json";
    private const string AffirmationsFileName = "Affirmations.json";
    private const string AffirmationsImagesFileName = "AffirmationsImages.json";
    private const string DesignShareRecordsFileName = "DesignShareRecords.json";
    private const string AppThemeKey = "AppTheme";
    private const string DeveloperModeKey = "IsDeveloperMode";
    private const string RecentSessionLengthsKey = "RecentSessionLengths";
    private const string TemplatesConvertedKey = "TemplatesConvertedToDesigns";
    private const string PluginPlaybackKey = "PluginPlayback";
    /// <summary>
    /// AppendRecentSessionLength keeps only this many of the newest lengths.
    /// </summary>
    private const int RetainedSessionLengths = 10;

    /// <summary>
    /// Lazy builds the instance on the first read of Instance, and only once even when several
    /// threads read it at the same time.
    /// </summary>
    private static readonly Lazy<UserSettings> LazyInstance = new(() => new UserSettings());
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// The templates view model is built on first use of DesignTemplates, not when the settings
    /// load.
    /// </summary>
    private DesignTemplatesItemContainerViewModel? _designTemplates;

    public static UserSettings Instance => LazyInstance.Value;

    public static bool IsDeveloperMode
    {
        get => Preferences.Get(DeveloperModeKey, false);
        set => Preferences.Set(DeveloperModeKey, value);
    }

    public ObservableCollection<ObnoZaImageModel> DesignsImageList { get; }

    public ObservableCollection<DeviceModel> DeviceList { get; }

    /// <summary>The saved phrases the display editor offers.</summary>
    public ObservableCollection<AffirmationListItem> AffirmationsList { get; }

    /// <summary>The affirmation images the user saved.</summary>
    public ObservableCollection<ObnoZaImageModel> AffirmationsImageList { get; }

    /// <summary>The live share links of designs, one per design file name.</summary>
    private readonly List<DesignShareRecord> _designShareRecords;

    public DesignTemplatesItemContainerViewModel DesignTemplates => _designTemplates ??= new DesignTemplatesItemContainerViewModel();

    private UserSettings()
    {
        // Each list reads its own file, and a missing or corrupt file gives an empty list.
        DesignsImageList = new ObservableCollection<ObnoZaImageModel>(Load<List<ObnoZaImageModel>>(DesignsFileName) ?? []);
        DeviceList = new ObservableCollection<DeviceModel>(Load<List<DeviceModel>>(DevicesFileName) ?? []);
        AffirmationsList = new ObservableCollection<AffirmationListItem>(Load<List<AffirmationListItem>>(AffirmationsFileName) ?? []);
        AffirmationsImageList = new ObservableCollection<ObnoZaImageModel>(Load<List<ObnoZaImageModel>>(AffirmationsImagesFileName) ?? []);
        // Share records are a plain list that changes only through SetDesignShareRecord and
        // RemoveDesignShareRecord, and both of them save at once.
        _designShareRecords = Load<List<DesignShareRecord>>(DesignShareRecordsFileName) ?? [];
    }

    /// <summary>
    /// The theme is stored as an int; with nothing stored the result is Unspecified.
    /// </summary>
    public static AppTheme GetAppTheme() => (AppTheme)Preferences.Get(AppThemeKey, (int)AppTheme.Unspecified);

    /// <summary>
    /// Adds a session length and keeps only the newest ones; returns the retained lengths.
    /// </summary>
    public static IReadOnlyList<double> AppendRecentSessionLength(double seconds)
    {
        // With ten lengths already stored, adding one makes eleven, and RemoveRange(0, 1) drops
        // the oldest, so the new length ends up last among ten.
        var lengths = JsonSerializer.Deserialize<List<double>>(Preferences.Get(RecentSessionLengthsKey, "[]")) ?? [];
        lengths.Add(seconds);
        if (lengths.Count > RetainedSessionLengths)
            lengths.RemoveRange(0, lengths.Count - RetainedSessionLengths);
        Preferences.Set(RecentSessionLengthsKey, JsonSerializer.Serialize(lengths));
        return lengths;
    }

    /// <summary>
    /// One-time migration: the built-in templates become the user's designs, once.
    /// </summary>
    public void ConvertTemplatesToDesigns()
    {
        // The flag is set only after the save, so if saving throws, the migration runs again next
        // time.
        if (Preferences.Get(TemplatesConvertedKey, false))
            return;

        // The item flagged IsFirstItem is never turned into a design.
        foreach (var template in DesignTemplates.Items.Where(t => !t.IsFirstItem))
        {
            // Matching is by Name, so an existing design with a template's name blocks that
            // template, and a repeated run adds no duplicates.
            if (DesignsImageList.Any(d => d.Name == template.Name))
                continue;
            // The user's list gets a new model rather than the template object itself.
            var design = new ObnoZaImageModel();
            design.Assign(template);
            DesignsImageList.Add(design);
        }

        SaveDesignsImageList();
        Preferences.Set(TemplatesConvertedKey, true);
    }

    /// <summary>The plugin or playlist last playing on a device, restored when it reconnects.</summary>
    public static ObnoZa.Plugins.PluginPlaybackState? GetPluginPlayback()
    {
        try
        {
            // With nothing stored, the "null" default deserializes to null; malformed JSON is
            // caught below.
            return JsonSerializer.Deserialize<ObnoZa.Plugins.PluginPlaybackState>(Preferences.Get(PluginPlaybackKey, "null"));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static void SetPluginPlayback(ObnoZa.Plugins.PluginPlaybackState state) =>
        Preferences.Set(PluginPlaybackKey, JsonSerializer.Serialize(state));

    public static void ClearPluginPlayback() => Preferences.Remove(PluginPlaybackKey);

    public void SaveDesignsImageList() => Save(DesignsFileName, DesignsImageList);

    public void SaveAffirmationsList() => Save(AffirmationsFileName, AffirmationsList);

    public void SaveAffirmationsImageList() => Save(AffirmationsImagesFileName, AffirmationsImageList);

    public DesignShareRecord? GetDesignShareRecord(string designFileName) =>
        _designShareRecords.FirstOrDefault(r => r.DesignFileName == designFileName);

    public void SetDesignShareRecord(DesignShareRecord record)
    {
        // Removing every record for that file name first keeps at most one record per design, and
        // the new record goes to the end.
        _designShareRecords.RemoveAll(r => r.DesignFileName == record.DesignFileName);
        _designShareRecords.Add(record);
        Save(DesignShareRecordsFileName, _designShareRecords);
    }

    public void RemoveDesignShareRecord(string designFileName)
    {
        // The file is rewritten even when no record matched.
        _designShareRecords.RemoveAll(r => r.DesignFileName == designFileName);
        Save(DesignShareRecordsFileName, _designShareRecords);
    }

    /// <summary>The device with this key (a USB port) or, failing that, this cloud device id.</summary>
    public DeviceModel? GetDeviceModel(string keyOrDeviceId) =>
        DeviceList.FirstOrDefault(d => d.Key == keyOrDeviceId) ?? DeviceList.FirstOrDefault(d => d.DeviceId == keyOrDeviceId);

    public void RemoveDeviceModel(string key)
    {
        // Only the first device with that key is removed, and the list is saved even when none
        // matched.
        if (DeviceList.FirstOrDefault(d => d.Key == key) is { } device)
            DeviceList.Remove(device);
        SaveDeviceList();
    }

    public void SaveDeviceList() => Save(DevicesFileName, DeviceList.ToList());

    /// <summary>
    /// Only designs and devices are written here; affirmations, affirmation images and share
    /// records are saved by their own methods.
    /// </summary>
    public void SaveAllSettings()
    {
        SaveDesignsImageList();
        SaveDeviceList();
    }

    /// <summary>Forgets the preferences, designs and devices; connected devices are let go, so the scan finds them anew.</summary>
    public void ClearAllSettings()
    {
        // This also removes the migration flag, so the next ConvertTemplatesToDesigns call adds
        // the templates again.
        Preferences.Clear();
        foreach (var device in DeviceList)
            device.Disconnect();
        DeviceList.Clear();
        // Affirmations, affirmation images and share records are kept both in memory and on disk.
        DesignsImageList.Clear();
        SaveAllSettings();
    }

    private static T? Load<T>(string fileName)
    {
        try
        {
            var path = Path.Combine(CustomAppInfoService.CustomAppDataDirectory(), fileName);
            // A parse failure lands in the catch and gives default too, so a corrupt file loads as
            // empty and is overwritten at the next save.
            return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), JsonOptions) : default;
        }
        catch (Exception)
        {
            return default;
        }
    }

    private static void Save<T>(string fileName, T value)
    {
        var path = Path.Combine(CustomAppInfoService.CustomAppDataDirectory(), fileName);
        // The whole file is replaced each time, and I/O exceptions are not caught here.
        File.WriteAllText(path, JsonSerializer.Serialize(value, JsonOptions));
    }
}
