using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using ObnoZa.Lib;
using ObnoZa.Lib.Util;
using ObnoZa.Lib.Util.DevEventArgs;
using ObnoZa.Model.Enum;
using ObnoZa.Resources.Strings;
using ObnoZa.Services;
using ObnoZa.Utils;

namespace ObnoZa.Model.DataModel;

/// <summary>
/// One of the user's devices, as the pages see it. A USB device is reached through its
/// <see cref="SerialDevice"/>, whose events are passed on here with this model as sender; a cloud
/// device (ConnectionType Cloud with a DeviceId) through DeviceStatusService and the cloud client.
/// Saved with the device list as JSON; live state is not saved.
/// </summary>
public class DeviceModel : INotifyPropertyChanged
{
    private const int CommandTimeoutMs = 3000;
    private static readonly TimeSpan CloudReplyTimeout = TimeSpan.FromSeconds(10);

    private string _name = string.Empty;
    private string? _deviceId;
    private string? _firmwareVersion;
    private ConnectionTypeEnum _connectionType;
    private ObnoZaDevice? _serialDevice;
    private bool _isDeviceConnected;
    private bool _connected;
    private bool _cloudSyncEnabled;
    private int _displayBrightness = 100;
    private int _ledBrightness = 100;
    private int? _ledBits;
    private Color _color = Colors.Black;
    private float? _cloudTemperature;
    private int? _wifiRssi;
    private string? _imageSource;
    private bool _hasFirmwareUpdate;

    public DeviceModel()
    {
    }

    /// <param name="ipAddress">Not kept: a device is reached by its Key (USB port) or DeviceId.</param>
    public DeviceModel(string key, DeviceEnum type, string name, string? ipAddress, ConnectionTypeEnum connectionType, string imageSource)
    {
        Key = key;
        Type = type;
        _name = name;
        _connectionType = connectionType;
        _imageSource = imageSource;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public event EventHandler<bool>? ConnectionStateChanged;
    public event EventHandler<FileUploadFinishedArgs>? FileUploadCompleted;
    public event EventHandler<UploadProgressArgs>? FileUploadProgressChanged;
    public event EventHandler<bool>? WritingInStorageChanged;
    public event EventHandler<string>? ShowingPictureReceived;
    public event EventHandler<LedArgs>? SolidColorReceived;
    public event EventHandler<int>? DisplayBrightnessReceived;
    public event EventHandler<List<FileStruct>>? FileListUpdated;
    public event EventHandler<bool>? DeviceBasicInfoReceived;
    public event EventHandler<bool>? PlayPatternStatusChanged;

    /// <summary>The USB port name, or the device id of a cloud device.</summary>
    public string Key { get; set; } = string.Empty;

    public DeviceEnum Type { get; set; }

    public string Name
    {
        get => _name;
        set => SetField(ref _name, value);
    }

    public string? DeviceId
    {
        get => _deviceId;
        set { if (SetField(ref _deviceId, value)) OnPropertyChanged(nameof(IsShareable)); }
    }

    public string? Manufacturer { get; set; }

    public string? HardwareVersion { get; set; }

    public string? FirmwareVersion
    {
        get => _firmwareVersion;
        set { if (SetField(ref _firmwareVersion, value)) OnPropertyChanged(nameof(FirmwareVersionFloat)); }
    }

    /// <summary>Major.minor of FirmwareVersion ("3.1.0" → 3.1); 0 when unknown.</summary>
    [JsonIgnore]
    public float FirmwareVersionFloat =>
        FirmwareVersion?.Split('.') is { } parts &&
        float.TryParse(parts.Length > 1 ? parts[0] + "." + parts[1] : parts[0], CultureInfo.InvariantCulture, out var version)
            ? version
            : 0f;

    public string? CompileTime { get; set; }

    public ConnectionTypeEnum ConnectionType
    {
        get => _connectionType;
        set
        {
            if (SetField(ref _connectionType, value))
                OnPropertyChanged(nameof(ConnectionText), nameof(ConnectionImageSource), nameof(WarningMessage), nameof(HasWarning), nameof(IsShareable));
        }
    }

    /// <summary>
    /// The USB device. Setting it moves the event forwarding to the new device; a device that has
    /// connected already (it knows its firmware version) fills in this model at once, one still to
    /// connect does so on its ConnectionStateChanged.
    /// </summary>
    [JsonIgnore]
    public ObnoZaDevice? SerialDevice
    {
        get => _serialDevice;
        set
        {
            if (_serialDevice == value)
                return;
            if (_serialDevice != null)
                Wire(_serialDevice, false);
            _serialDevice = value;
            if (value != null)
                Wire(value, true);
            OnPropertyChanged(nameof(SerialDevice), nameof(WarningMessage), nameof(HasWarning));
            OnSerialConnectionChanged(value, value?.FirmwareVersion != null);
        }
    }

    /// <summary>True while the USB link is up.</summary>
    [JsonIgnore]
    public bool IsDeviceConnected
    {
        get => _isDeviceConnected;
        private set
        {
            if (SetField(ref _isDeviceConnected, value))
                OnPropertyChanged(nameof(WarningMessage), nameof(HasWarning));
        }
    }

    /// <summary>Online: the USB link is up, or for a cloud device, the cloud reports it online.</summary>
    [JsonIgnore]
    public bool Connected
    {
        get => _connected;
        set
        {
            if (SetField(ref _connected, value))
                OnPropertyChanged(nameof(ConnectionText), nameof(ConnectionImageSource), nameof(WifiSignalAvailable),
                    nameof(WifiSignalIcon), nameof(WifiRssiText), nameof(WifiSignalDescription));
        }
    }

    /// <summary>True once a connected USB device has been read after connecting.</summary>
    [JsonIgnore]
    public bool SerialInitComplete { get; private set; }

    public bool CloudSyncEnabled
    {
        get => _cloudSyncEnabled;
        set { if (SetField(ref _cloudSyncEnabled, value)) OnPropertyChanged(nameof(IsShareable)); }
    }

    public int DisplayBrightness
    {
        get => _displayBrightness;
        set => SetField(ref _displayBrightness, value);
    }

    /// <summary>LED brightness in percent, applied to UnadjustedColor.</summary>
    public int LedBrightness
    {
        get => _ledBrightness;
        set => SetField(ref _ledBrightness, value);
    }

    /// <summary>The LEDs lit, a bit per LED (127 = all seven); null when not known.</summary>
    public int? LedBits
    {
        get => _ledBits;
        set => SetField(ref _ledBits, value);
    }

    /// <summary>The LEDs' colour as shown, after brightness.</summary>
    [JsonIgnore]
    public Color Color
    {
        get => _color;
        set => SetField(ref _color, value);
    }

    /// <summary>The colour chosen, before LedBrightness; null when not known.</summary>
    [JsonIgnore]
    public Color? UnadjustedColor { get; set; }

    [JsonIgnore]
    public Color? LastSentColor { get; set; }

    [JsonIgnore]
    public float? CloudTemperature
    {
        get => _cloudTemperature;
        set => SetField(ref _cloudTemperature, value);
    }

    /// <summary>Wi-Fi signal in dBm as the cloud reports it; null or 0 when there is no reading.</summary>
    [JsonIgnore]
    public int? WifiRssi
    {
        get => _wifiRssi;
        set
        {
            if (SetField(ref _wifiRssi, value))
                OnPropertyChanged(nameof(WifiSignalAvailable), nameof(WifiSignalIcon), nameof(WifiRssiText), nameof(WifiSignalDescription));
        }
    }

    [JsonIgnore]
    public bool WifiSignalAvailable => Connected && WifiRssi is not null and not 0;

    [JsonIgnore]
    public string WifiSignalIcon => WifiSignalAvailable ? SignalIconFromRssi(WifiRssi!.Value) : string.Empty;

    [JsonIgnore]
    public string WifiRssiText => WifiSignalAvailable ? string.Format(AppResources.WiFiSettings_SignalDbm, WifiRssi) : string.Empty;

    [JsonIgnore]
    public string WifiSignalDescription => WifiSignalAvailable ? string.Format(AppResources.DeviceSettings_WiFiSignalLabel, WifiRssi) : string.Empty;

    /// <summary>Local path of the picture the device shows, for previews.</summary>
    public string? ImageSource
    {
        get => _imageSource;
        set => SetField(ref _imageSource, value);
    }

    /// <summary>Hash of the cloud image that ImageSource holds.</summary>
    public string? ActiveImageHash { get; set; }

    [JsonIgnore]
    public string ConnectionText => Connected ? $"{AppResources.Device_ConnectedVia} {ConnectionType}" : AppResources.Device_Disconnected;

    [JsonIgnore]
    public string ConnectionImageSource => !Connected ? "disconnected.png" : ConnectionType == ConnectionTypeEnum.USB ? "usb.png" : "cloud.png";

    /// <summary>Cloud devices, and USB devices with cloud sync on, can be shared by their id.</summary>
    [JsonIgnore]
    public bool IsShareable => !string.IsNullOrEmpty(DeviceId) && (ConnectionType == ConnectionTypeEnum.Cloud || CloudSyncEnabled);

    [JsonIgnore]
    public bool HasWarning => WarningMessage.Length > 0;

    /// <summary>A USB device found on its port but not connected: another program holds the port.</summary>
    [JsonIgnore]
    public string WarningMessage =>
        ConnectionType == ConnectionTypeEnum.USB && SerialDevice != null && !IsDeviceConnected ? AppResources.Device_Warning_PortInUse : string.Empty;

    [JsonIgnore]
    public bool HasFirmwareUpdate
    {
        get => _hasFirmwareUpdate;
        set => SetField(ref _hasFirmwareUpdate, value);
    }

    [JsonIgnore]
    public string? LatestFirmwareVersion { get; set; }

    [JsonIgnore]
    public bool IsPlayingPattern { get; private set; }

    [JsonIgnore]
    public string? CurrentImageName { get; private set; }

    /// <summary>The device's files as last listed by GetFileListAsync.</summary>
    [JsonIgnore]
    public List<FileStruct> FileList { get; private set; } = [];

    private bool IsCloud => ConnectionType == ConnectionTypeEnum.Cloud && !string.IsNullOrEmpty(DeviceId);

    /// <summary>The icon file for a Wi-Fi signal in dBm.</summary>
    public static string SignalIconFromRssi(int rssi) => rssi switch
    {
        >= -55 => "wifi_strong.png",
        >= -67 => "wifi_good.png",
        >= -80 => "wifi_fair.png",
        _ => "wifi_weak.png",
    };

    /// <summary>UnadjustedColor (or Color when that is not known) dimmed to LedBrightness.</summary>
    public Color GetAdjustedColor()
    {
        var color = UnadjustedColor ?? Color;
        float factor = LedBrightness / 100f;
        return new Color(color.Red * factor, color.Green * factor, color.Blue * factor);
    }

    /// <summary>
    /// Sets the LEDs to a colour at LedBrightness, on LedBits (all when not known). USB devices
    /// dim the colour themselves; the cloud gets it dimmed. A solid colour ends a playing pattern.
    /// </summary>
    public async Task SetLedColor(Color color)
    {
        UnadjustedColor = color;
        Color = GetAdjustedColor();
        LastSentColor = Color;
        int bits = LedBits ?? 127;
        if (SerialDevice is { } device)
            await device.SetSolidColorAsync(Hex(color), LedBrightness, bits);
        else if (IsCloud)
            await DeviceStatusService.Instance.SetSolidColorAsync(DeviceId!, Hex(Color), (uint)bits);
        else
            return;
        SetPlayingPattern(false);
    }

    /// <summary>Sends a custom LED pattern; when pushing, it plays 5 times.</summary>
    public async Task SetNewCustomPattern(List<PatternLine> lines, bool pushing = true)
    {
        if (SerialDevice is { } device)
        {
            if (!await device.SetNewCustomPattern(lines, pushing))
                return;
        }
        else if (IsCloud)
            await DeviceStatusService.Instance.SendPatternAsync(DeviceId!, lines, pushing, 5);
        else
            return;
        if (pushing)
            SetPlayingPattern(true);
    }

    public async Task SetDisplayBrightnessAsync(int brightness)
    {
        if (SerialDevice != null)
            await SendRawCommandAsync($"{AtCommands.DisplayBrightness}={brightness}");
        else if (IsCloud)
            await DeviceStatusService.Instance.SetDisplayBrightnessAsync(DeviceId!, (uint)brightness);
        DisplayBrightness = brightness;
    }

    public async Task ShowPictureAsync(string fileName)
    {
        if (SerialDevice is { } device)
            await device.ShowPictureAsync(fileName);
        else if (IsCloud)
            await DeviceStatusService.Instance.ShowPictureAsync(DeviceId!, fileName);
    }

    /// <summary>
    /// Copies the file into the device's cache, then uploads it. A USB upload reports through
    /// FileUploadProgressChanged and FileUploadCompleted; a cloud upload through FileUploadCompleted.
    /// </summary>
    public async Task SendNewFileAsync(string path)
    {
        string name = Path.GetFileName(path);
        string cached = GetFilePathFromCache(name);
        Directory.CreateDirectory(Path.GetDirectoryName(cached)!);
        if (Path.GetFullPath(path) != cached)
            File.Copy(path, cached, true);

        if (SerialDevice is { } device)
        {
            await device.SendNewFile(path);
        }
        else if (IsCloud)
        {
            using var cloudClient = new ObnoZaCloudClient(ApiConfig.CloudApiBaseUrl, DeviceId!);
            var result = await cloudClient.UploadImageAsync(await File.ReadAllBytesAsync(path), name);
            FileUploadCompleted?.Invoke(this, new FileUploadFinishedArgs(name, result.Success, result.ErrorMessage));
        }
    }

    public void CancelFileUpload() => SerialDevice?.CancelFileUpload();

    public async Task DeleteFileAsync(string fileName)
    {
        if (SerialDevice is { } device)
            await device.DeleteFile(fileName);
        else
            await SendRawCommandAsync($"{AtCommands.DeleteFile}={fileName}");
    }

    /// <summary>Lists the device's files into FileList and raises FileListUpdated.</summary>
    public async Task<List<FileStruct>> GetFileListAsync()
    {
        var files = SerialDevice is { } device
            ? await device.GetFileListAsync()
            : Values(await SendRawCommandAsync(AtCommands.FileList + "?"), AtCommands.FileList)
                .Select(v => v.Split(',', 2))
                .Where(f => f.Length == 2 && long.TryParse(f[0], out _))
                .Select(f => new FileStruct(f[1], long.Parse(f[0])))
                .ToList();
        FileList = files;
        FileListUpdated?.Invoke(this, files);
        return files;
    }

    public async Task<bool> FileExistsInDeviceStorageAsync(string fileName) =>
        (await GetFileListAsync()).Any(f => f.Name == fileName);

    /// <summary>The file as last listed or uploaded; null when not known.</summary>
    public FileStruct? GetFileInfo(string fileName) =>
        SerialDevice?.GetFileInfo(fileName) ?? FileList.FirstOrDefault(f => f.Name == fileName);

    /// <summary>Where the local copy of a device file is kept (DeviceCache/&lt;id or port&gt;/name).</summary>
    public string GetFilePathFromCache(string fileName) =>
        Path.Combine(CustomAppInfoService.CustomAppDataDirectory(), "DeviceCache",
            string.Join("_", (DeviceId ?? Key).Split(Path.GetInvalidFileNameChars())), fileName);

    public async Task<long> GetFreeStorageSizeAsync() => await ReadLongAsync(AtCommands.GetFreeStorage);

    public async Task<long> GetTotalStorageSizeAsync() => await ReadLongAsync(AtCommands.GetTotalStorage);

    /// <summary>Deletes every file on the device, then lists the files again.</summary>
    public async Task FormatDiskAsync()
    {
        await SendRawCommandAsync(AtCommands.Format);
        await GetFileListAsync();
    }

    public async Task RestartDeviceAsync()
    {
        if (SerialDevice != null)
            await SendRawCommandAsync(AtCommands.Restart);
        else if (IsCloud)
            await DeviceStatusService.Instance.RestartDeviceViaCloudAsync(DeviceId!);
    }

    /// <summary>
    /// The device's temperature in °C, 0 when there is none. The AT command set has no temperature
    /// query, so this is the temperature the cloud last reported for the device.
    /// </summary>
    public Task<float> RefreshInternalTemperatureAsync() => Task.FromResult(CloudTemperature ?? 0f);

    /// <summary>
    /// Sends an AT command over USB, or through the cloud, and returns the device's reply text;
    /// null when no reply came.
    /// </summary>
    public async Task<string?> SendRawCommandAsync(string atCommand)
    {
        if (SerialDevice is { } device)
            return await device.SendCustomCommandAsync(atCommand, CommandTimeoutMs, true, false);
        if (!IsCloud)
            return null;
        var commandId = await DeviceStatusService.Instance.SendRawCommandAsync(DeviceId!, atCommand);
        return (await DeviceStatusService.Instance.WaitForCommandAsync(commandId, CloudReplyTimeout))?.response;
    }

    /// <summary>Closes the USB link.</summary>
    public void Disconnect() => SerialDevice?.Disconnect();

    private void Wire(ObnoZaDevice device, bool subscribe)
    {
        if (subscribe)
        {
            device.ConnectionStateChanged += OnSerialConnectionChanged;
            device.FileUploadProgress += OnFileUploadProgress;
            device.FileUploadFinished += OnFileUploadFinished;
            device.WritingInStorage += OnWritingInStorage;
            device.ReceivedShowingPicture += OnShowingPicture;
            device.ReceivedSolidColor += OnSolidColor;
        }
        else
        {
            device.ConnectionStateChanged -= OnSerialConnectionChanged;
            device.FileUploadProgress -= OnFileUploadProgress;
            device.FileUploadFinished -= OnFileUploadFinished;
            device.WritingInStorage -= OnWritingInStorage;
            device.ReceivedShowingPicture -= OnShowingPicture;
            device.ReceivedSolidColor -= OnSolidColor;
        }
    }

    /// <summary>
    /// Follows the USB link. On connect the device's identity is taken over (the name only when
    /// this model has none, so a rename stays), then brightness, LED colour and file list are read.
    /// </summary>
    private async void OnSerialConnectionChanged(object? sender, bool connected)
    {
        if (sender != _serialDevice)
            return;
        if (connected && _serialDevice is { } device)
        {
            if (string.IsNullOrEmpty(Name) && device.DeviceName != null)
                Name = device.DeviceName;
            DeviceId = device.DeviceId ?? DeviceId;
            FirmwareVersion = device.FirmwareVersion ?? FirmwareVersion;
            CurrentImageName = device.CurrentImageName;
        }

        bool changed = IsDeviceConnected != connected;
        IsDeviceConnected = connected;
        SerialInitComplete = false;
        if (ConnectionType != ConnectionTypeEnum.Cloud)
            Connected = connected;
        if (changed)
            ConnectionStateChanged?.Invoke(this, connected);
        if (!connected || _serialDevice == null)
            return;

        if (int.TryParse(Values(await SendRawCommandAsync(AtCommands.DisplayBrightness + "?"), AtCommands.DisplayBrightness).FirstOrDefault(), out var brightness))
        {
            DisplayBrightness = brightness;
            DisplayBrightnessReceived?.Invoke(this, brightness);
        }
        _serialDevice?.GetSolidColor();
        await GetFileListAsync();
        SerialInitComplete = true;
        DeviceBasicInfoReceived?.Invoke(this, true);
    }

    private void OnFileUploadProgress(object? sender, UploadProgressArgs e) => FileUploadProgressChanged?.Invoke(this, e);

    private void OnFileUploadFinished(object? sender, FileUploadFinishedArgs e) => FileUploadCompleted?.Invoke(this, e);

    private void OnWritingInStorage(object? sender, bool writing) => WritingInStorageChanged?.Invoke(this, writing);

    private void OnShowingPicture(object? sender, string fileName)
    {
        CurrentImageName = fileName;
        string cached = GetFilePathFromCache(fileName);
        if (File.Exists(cached))
            ImageSource = cached;
        ShowingPictureReceived?.Invoke(this, fileName);
    }

    private void OnSolidColor(object? sender, LedArgs e)
    {
        Color = Color.FromArgb(e.Color);
        UnadjustedColor ??= Color;
        LedBits = e.LedBits;
        SolidColorReceived?.Invoke(this, e);
    }

    private void SetPlayingPattern(bool playing)
    {
        if (IsPlayingPattern == playing)
            return;
        IsPlayingPattern = playing;
        PlayPatternStatusChanged?.Invoke(this, playing);
    }

    private async Task<long> ReadLongAsync(string command) =>
        long.TryParse(Values(await SendRawCommandAsync(command), command).FirstOrDefault(), out var value) ? value : 0;

    /// <summary>The values of a reply's lines for a command ("+FSS: 1024" → "1024").</summary>
    private static IEnumerable<string> Values(string? reply, string command) =>
        (reply ?? string.Empty).Split('\n')
            .Select(line => line.Trim())
            .Where(line => line.StartsWith(AtCommands.ReplyOf(command), StringComparison.Ordinal))
            .Select(line => line[AtCommands.ReplyOf(command).Length..].Trim());

    /// <summary>"rrggbb" of a colour, each channel truncated to a byte.</summary>
    private static string Hex(Color color) =>
        $"{(int)(color.Red * 255):x2}{(int)(color.Green * 255):x2}{(int)(color.Blue * 255):x2}";

    private void OnPropertyChanged(params string[] propertyNames)
    {
        foreach (var name in propertyNames)
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;

        field = value;
        OnPropertyChanged(propertyName!);

        return true;
    }
}
