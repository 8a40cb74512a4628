using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO.Ports;
using System.Text;
using ObnoZa.Lib.Util;
using ObnoZa.Lib.Util.DevEventArgs;

namespace ObnoZa.Lib;

/// <summary>
/// An ObnoZa device on a USB serial port, spoken to with the AT commands of <see cref="AtCommands"/>.
/// One command is in flight at a time and its reply ends with OK or ERROR. A call whose reply does
/// not come in time, or whose port is lost, ends with null or false. Events are raised off the UI
/// thread, with the device as sender.
/// </summary>
public sealed class ObnoZaDevice
{
    private const int BaudRate = 115200;
    private const int CommandTimeoutMs = 3000;
    private const int WriteTimeoutMs = 3000;
    private const int ChunkSize = 4096;

    /// <summary>Ports held by a connected device of this process; the port scan leaves them alone.</summary>
    internal static readonly ConcurrentDictionary<string, ObnoZaDevice> OpenPorts = new();

    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly object _sync = new();
    private readonly Dictionary<string, FileStruct> _files = new();
    private SerialPort? _port;
    private TaskCompletionSource<Reply?>? _pending;
    private List<string> _replyLines = [];
    private CancellationTokenSource? _uploadCancel;
    private bool _cancelDeletesPartial;
    private UploadErrorType _cancelReason;

    private sealed record Reply(bool Ok, List<string> Lines);

    public ObnoZaDevice(string portName)
    {
        PortName = portName;
    }

    public string PortName { get; }
    public string? DeviceName { get; private set; }
    public string? DeviceId { get; private set; }
    public string? FirmwareVersion { get; private set; }
    /// <summary>Major.minor of the firmware version, for the version gates ("3.1.0" → 3.1).</summary>
    public float FirmwareVersionFloat { get; private set; }
    public bool IsWifiCapable { get; private set; }
    public string? CurrentImageName { get; private set; }
    public bool IsWritingToStorage { get; private set; }

    /// <summary>True when connected, false when the port is closed or lost (unplugged, restarted).</summary>
    public event EventHandler<bool>? ConnectionStateChanged;
    public event EventHandler<UploadProgressArgs>? FileUploadProgress;
    public event EventHandler<FileUploadFinishedArgs>? FileUploadFinished;
    /// <summary>Firmware update progress in percent; above 99 the update is done.</summary>
    public event EventHandler<float>? FirmwareUpdateStatus;
    public event EventHandler<string>? FirmwareUpdateError;
    /// <summary>True when the device starts writing an uploaded file to storage, false when done.</summary>
    public event EventHandler<bool>? WritingInStorage;
    public event EventHandler<string>? ReceivedShowingPicture;
    public event EventHandler<LedArgs>? ReceivedSolidColor;
    public event EventHandler<WifiConnectionEventArgs>? WifiConnectionChanged;

    /// <summary>
    /// Opens the port and reads the device's identity, firmware version, Wi-Fi capability and shown
    /// picture. False when the port can't be opened or no ObnoZa device answers.
    /// </summary>
    public async Task<bool> ConnectAsync()
    {
        var port = new SerialPort(PortName, BaudRate);
        try
        {
            port.Open();
            port.DiscardInBuffer();
        }
        catch (Exception)
        {
            port.Dispose();
            return false;
        }

        _port = port;
        OpenPorts[PortName] = this;
        new Thread(() => ReadLoop(port)) { IsBackground = true, Name = "ObnoZa " + PortName }.Start();

        FirmwareVersion = Value(await Lines(AtCommands.GetFirmwareVersion), AtCommands.GetFirmwareVersion);
        if (FirmwareVersion == null)
        {
            Lose(port, raise: false);
            return false;
        }
        DeviceName = Value(await Lines(AtCommands.GetDeviceName), AtCommands.GetDeviceName);
        DeviceId = Value(await Lines(AtCommands.GetDeviceId), AtCommands.GetDeviceId);

        var parts = FirmwareVersion.Split('.');
        float.TryParse(parts.Length > 1 ? parts[0] + "." + parts[1] : parts[0], CultureInfo.InvariantCulture, out var version);
        FirmwareVersionFloat = version;
        IsWifiCapable = await Lines(AtCommands.WifiMode + "?") != null;
        await Lines(AtCommands.ShowPicture + "?");
        ConnectionStateChanged?.Invoke(this, true);
        return true;
    }

    /// <summary>Closes the port.</summary>
    public void Disconnect()
    {
        if (_port is { } port)
            Lose(port, raise: true);
    }

    #region Files

    /// <summary>
    /// Uploads a local file into the device's storage under its file name, raising FileUploadProgress
    /// after each chunk and FileUploadFinished at the end.
    /// </summary>
    public async Task SendNewFile(string localPath)
    {
        string name = Path.GetFileName(localPath);
        byte[] data = await File.ReadAllBytesAsync(localPath);
        string? error = null;
        var cancel = new CancellationTokenSource();
        _uploadCancel = cancel;

        if (await Lines($"{AtCommands.UploadStart}={data.Length},{name}") == null)
            error = "The device did not accept the upload";
        var clock = Stopwatch.StartNew();
        for (int sent = 0; error == null && sent < data.Length;)
        {
            if (cancel.IsCancellationRequested)
            {
                await Lines($"{AtCommands.UploadCancel}={(_cancelDeletesPartial ? 1 : 0)}");
                error = $"Upload cancelled ({_cancelReason})";
                break;
            }

            int count = Math.Min(ChunkSize, data.Length - sent);
            if (await Lines($"{AtCommands.UploadData}={count}", data.AsMemory(sent, count)) == null)
            {
                error = "The device did not take the data";
                break;
            }

            sent += count;
            FileUploadProgress?.Invoke(this, new UploadProgressArgs(name, sent * 100.0 / data.Length,
                sent / Math.Max(clock.Elapsed.TotalSeconds, 0.001)));
        }

        _uploadCancel = null;
        if (error == null)
            lock (_files) _files[name] = new FileStruct(name, data.Length);
        FileUploadFinished?.Invoke(this, new FileUploadFinishedArgs(name, error == null, error));
    }

    /// <summary>Stops the running upload before its next chunk; FileUploadFinished reports the failure.</summary>
    public void CancelFileUpload(bool deletePartial = true, UploadErrorType reason = UploadErrorType.Unknown)
    {
        _cancelDeletesPartial = deletePartial;
        _cancelReason = reason;
        _uploadCancel?.Cancel();
    }

    public async Task<List<FileStruct>> GetFileListAsync()
    {
        var files = new List<FileStruct>();
        var lines = await Lines(AtCommands.FileList + "?");
        foreach (var line in lines ?? [])
        {
            var fields = After(line, AtCommands.ReplyOf(AtCommands.FileList))?.Split(',', 2);
            if (fields is { Length: 2 } && long.TryParse(fields[0], out var size))
                files.Add(new FileStruct(fields[1], size));
        }

        if (lines != null)
        {
            lock (_files)
            {
                _files.Clear();
                foreach (var file in files)
                    _files[file.Name] = file;
            }
        }
        return files;
    }

    public async Task<bool> FileExistsInDeviceStorageAsync(string name) =>
        (await GetFileListAsync()).Any(f => f.Name == name);

    /// <summary>The file as last seen in the file list or uploaded; null when not known.</summary>
    public FileStruct? GetFileInfo(string name)
    {
        lock (_files)
            return _files.GetValueOrDefault(name);
    }

    public async Task<bool> DeleteFile(string name)
    {
        if (await Lines($"{AtCommands.DeleteFile}={name}") == null)
            return false;
        lock (_files) _files.Remove(name);
        return true;
    }

    /// <summary>Shows a stored picture; the device confirms with ReceivedShowingPicture.</summary>
    public async Task<bool> ShowPictureAsync(string name) =>
        await Lines($"{AtCommands.ShowPicture}={name}") != null;

    /// <summary>
    /// Rescans the device's storage (firmware 0.8 and later); a firmware file found there is applied.
    /// </summary>
    public async Task<bool> ActivateFileStorageScanAsync() =>
        await Lines(AtCommands.ActivateFileStorageScan) != null;

    #endregion

    #region LEDs

    /// <summary>
    /// Sets the LEDs to one colour: a colour name ("blue") or hex ("#0000ff", "0000ff"), dimmed to
    /// brightness percent, on the LEDs of ledBits.
    /// </summary>
    public async Task<bool> SetSolidColorAsync(string color, int brightness, int ledBits)
    {
        bool bareHex = color.Length == 6 && color.All(char.IsAsciiHexDigit);
        var c = ColorTranslator.FromHtml(bareHex ? "#" + color : color);
        int Dim(int channel) => channel * brightness / 100;
        return await Lines($"{AtCommands.SolidColor}={ledBits},{Dim(c.R):x2}{Dim(c.G):x2}{Dim(c.B):x2}") != null;
    }

    /// <summary>Asks for the LEDs' colour; it comes with ReceivedSolidColor.</summary>
    public void GetSolidColor()
    {
        _ = Lines(AtCommands.SolidColor + "?");
    }

    /// <summary>Sends a custom pattern; when pushing, plays it 5 times, or forever with loop.</summary>
    public async Task<bool> SetNewCustomPattern(List<PatternLine> lines, bool pushing = false, bool loop = false)
    {
        var steps = lines.Select(l => $"+CP:{l.LedBits},{l.Color},{l.Speed},{l.Delay}");
        if (await Lines(AtCommands.CustomPattern + "=" + string.Join("\\r\\n", steps)) == null)
            return false;
        return !pushing || await Lines($"{AtCommands.PlayPattern}=1,{(loop ? 255 : 5)}") != null;
    }

    #endregion

    #region Wi-Fi

    public async Task<WifiMode?> GetWifiModeAsync() =>
        int.TryParse(Value(await Lines(AtCommands.WifiMode + "?"), AtCommands.WifiMode), out var mode) ? (WifiMode)mode : null;

    public async Task<bool> SetWifiModeAsync(WifiMode mode) =>
        await Lines($"{AtCommands.WifiMode}={(int)mode}") != null;

    public async Task<WifiStationStatus?> GetWifiStationStatusAsync()
    {
        var fields = Value(await Lines(AtCommands.WifiStationStatus + "?"), AtCommands.WifiStationStatus)?.Split(',', 5);
        if (fields is not { Length: 5 })
            return null;
        return new WifiStationStatus
        {
            Enabled = fields[0] == "1",
            Connected = fields[1] == "1",
            Rssi = int.TryParse(fields[2], out var rssi) ? rssi : 0,
            IpAddress = fields[3].Length > 0 ? fields[3] : null,
            Ssid = fields[4].Length > 0 ? fields[4] : null,
        };
    }

    /// <summary>Stores the station credentials; the connect result comes with WifiConnectionChanged.</summary>
    public async Task<bool> SetWifiStationCredentialsAsync(string ssid, string password) =>
        await Lines($"{AtCommands.WifiCredentials}={AtCommands.Quote(ssid)},{AtCommands.Quote(password)}") != null;

    public async Task<bool> DisconnectWifiStationAsync() =>
        await Lines(AtCommands.WifiDisconnect) != null;

    public async Task<bool> StartWifiScanAsync() =>
        await Lines(AtCommands.WifiScan) != null;

    /// <summary>The networks of the last scan; empty while it runs or when the device doesn't answer.</summary>
    public async Task<List<WifiAccessPoint>> GetWifiScanResultsAsync()
    {
        var result = new List<WifiAccessPoint>();
        foreach (var line in await Lines(AtCommands.WifiScanResults + "?") ?? [])
        {
            var fields = After(line, AtCommands.ReplyOf(AtCommands.WifiScanResults))?.Split(',', 3);
            if (fields is { Length: 3 } && int.TryParse(fields[0], out var rssi))
                result.Add(new WifiAccessPoint(fields[2], fields[1], rssi));
        }
        return result;
    }

    /// <summary>
    /// With Wi-Fi on the device's own toolbar shows the status; with Wi-Fi off the status messages
    /// overlay does.
    /// </summary>
    public async Task ApplyToolbarForWifiModeAsync(WifiMode mode)
    {
        await SetTopToolbarEnabledAsync(mode != WifiMode.Off);
        await SetStatusMessagesEnabledAsync(mode == WifiMode.Off);
    }

    #endregion

    #region Status overlay and toolbar

    public Task<bool> SetStatusMessagesEnabledAsync(bool enabled) => SetAsync(AtCommands.StatusMessages, enabled ? 1 : 0);
    public async Task<bool?> GetStatusMessagesEnabledAsync() => await GetIntAsync(AtCommands.StatusMessages) is { } v ? v != 0 : null;
    public Task<bool> SetTopToolbarEnabledAsync(bool enabled) => SetAsync(AtCommands.TopToolbar, enabled ? 1 : 0);
    public async Task<bool?> GetTopToolbarEnabledAsync() => await GetIntAsync(AtCommands.TopToolbar) is { } v ? v != 0 : null;
    public Task<bool> SetToolbarRssiEnabledAsync(bool enabled) => SetAsync(AtCommands.ToolbarRssi, enabled ? 1 : 0);
    public async Task<bool?> GetToolbarRssiEnabledAsync() => await GetIntAsync(AtCommands.ToolbarRssi) is { } v ? v != 0 : null;
    public Task<bool> SetBarOpacityAsync(int opacity) => SetAsync(AtCommands.BarOpacity, opacity);
    public Task<int?> GetBarOpacityAsync() => GetIntAsync(AtCommands.BarOpacity);

    public async Task<bool> SetToolbarItemAsync(int id, bool enabled, int side) =>
        await Lines($"{AtCommands.ToolbarItem}={id},{(enabled ? 1 : 0)},{side}") != null;

    public async Task<IReadOnlyList<ToolbarItem>?> GetToolbarItemsAsync()
    {
        var lines = await Lines(AtCommands.ToolbarItem + "?");
        if (lines == null)
            return null;
        var items = new List<ToolbarItem>();
        foreach (var line in lines)
        {
            var fields = After(line, AtCommands.ReplyOf(AtCommands.ToolbarItem))?.Split(',');
            if (fields is { Length: 3 } && int.TryParse(fields[0], out var id) &&
                int.TryParse(fields[1], out var enabled) && int.TryParse(fields[2], out var side))
                items.Add(new ToolbarItem(id, enabled != 0, side));
        }
        return items;
    }

    private async Task<bool> SetAsync(string command, int value) => await Lines($"{command}={value}") != null;

    private async Task<int?> GetIntAsync(string command) =>
        int.TryParse(Value(await Lines(command + "?"), command), out var value) ? value : null;

    #endregion

    #region Device

    public async Task<bool> FactoryResetAsync() => await Lines(AtCommands.FactoryReset) != null;

    /// <summary>
    /// Sends a raw AT command and returns the reply text, ending with its OK or ERROR line. Without
    /// waitForResponse the command is only sent (empty reply); with expectOk an ERROR reply gives null.
    /// </summary>
    public async Task<string?> SendCustomCommandAsync(string command, int timeoutMs, bool waitForResponse, bool expectOk)
    {
        var reply = await SendAsync(command, default, waitForResponse ? timeoutMs : 0);
        if (reply == null)
            return waitForResponse ? null : string.Empty;
        if (expectOk && !reply.Ok)
            return null;
        return string.Join("\r\n", reply.Lines.Append(reply.Ok ? AtCommands.Ok : AtCommands.Error));
    }

    #endregion

    #region Transport

    private async Task<List<string>?> Lines(string command, ReadOnlyMemory<byte> data = default) =>
        await SendAsync(command, data, CommandTimeoutMs) is { Ok: true } reply ? reply.Lines : null;

    private async Task<Reply?> SendAsync(string command, ReadOnlyMemory<byte> data, int timeoutMs)
    {
        await _gate.WaitAsync();
        var pending = new TaskCompletionSource<Reply?>(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            SerialPort? port;
            lock (_sync)
            {
                port = _port;
                if (port == null)
                    return null;
                _pending = pending;
                _replyLines = [];
            }

            byte[] head = Encoding.UTF8.GetBytes(command + "\r\n");
            byte[] message = new byte[head.Length + data.Length];
            head.CopyTo(message, 0);
            data.CopyTo(message.AsMemory(head.Length));
            try
            {
                await port.BaseStream.WriteAsync(message).AsTask().WaitAsync(TimeSpan.FromMilliseconds(WriteTimeoutMs));
            }
            catch (Exception)
            {
                Lose(port, raise: true);
                return null;
            }

            try
            {
                return await pending.Task.WaitAsync(TimeSpan.FromMilliseconds(timeoutMs));
            }
            catch (TimeoutException)
            {
                return null;
            }
        }
        finally
        {
            lock (_sync)
            {
                if (_pending == pending)
                    _pending = null;
            }
            _gate.Release();
        }
    }

    private void ReadLoop(SerialPort port)
    {
        var buffer = new byte[1024];
        var line = new List<byte>();
        try
        {
            int count;
            while ((count = port.BaseStream.Read(buffer, 0, buffer.Length)) > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    if (buffer[i] != '\n')
                    {
                        line.Add(buffer[i]);
                        continue;
                    }
                    HandleLine(Encoding.UTF8.GetString(line.ToArray()).TrimEnd('\r'));
                    line.Clear();
                }
            }
        }
        catch (Exception)
        {
            // The port was closed or lost.
        }
        Lose(port, raise: true);
    }

    private void HandleLine(string line)
    {
        if (line.Length == 0)
            return;

        if (line == AtCommands.Ok || line == AtCommands.Error)
        {
            TaskCompletionSource<Reply?>? pending;
            List<string> lines;
            lock (_sync)
            {
                pending = _pending;
                _pending = null;
                lines = _replyLines;
            }
            pending?.TrySetResult(new Reply(line == AtCommands.Ok, lines));
            return;
        }

        lock (_sync)
        {
            if (_pending != null)
                _replyLines.Add(line);
        }

        if (After(line, AtCommands.PushWritingInStorage) is { } writing)
        {
            IsWritingToStorage = writing == "1";
            WritingInStorage?.Invoke(this, IsWritingToStorage);
        }
        else if (After(line, AtCommands.PushFirmwareUpdateStatus) is { } percent &&
                 float.TryParse(percent, CultureInfo.InvariantCulture, out var value))
        {
            FirmwareUpdateStatus?.Invoke(this, value);
        }
        else if (After(line, AtCommands.PushFirmwareUpdateError) is { } message)
        {
            FirmwareUpdateError?.Invoke(this, message);
        }
        else if (After(line, AtCommands.PushWifiConnection)?.Split(',', 3) is { Length: 3 } wifi)
        {
            WifiConnectionChanged?.Invoke(this, new WifiConnectionEventArgs(wifi[0] == "1",
                wifi[2].Length > 0 ? wifi[2] : null, wifi[1].Length > 0 ? wifi[1] : null));
        }
        else if (After(line, AtCommands.ReplyOf(AtCommands.ShowPicture)) is { } picture)
        {
            CurrentImageName = picture.Length > 0 ? picture : null;
            if (picture.Length > 0)
                ReceivedShowingPicture?.Invoke(this, picture);
        }
        else if (After(line, AtCommands.ReplyOf(AtCommands.SolidColor))?.Split(',') is { Length: 2 } led &&
                 int.TryParse(led[0], out var bits))
        {
            ReceivedSolidColor?.Invoke(this, new LedArgs("#" + led[1], bits));
        }
    }

    /// <summary>
    /// Ends the link: fails the pending call, frees the port for the scan and raises
    /// ConnectionStateChanged(false). The port is closed in the background, as closing a port lost with
    /// a write in flight does not return.
    /// </summary>
    private void Lose(SerialPort port, bool raise)
    {
        TaskCompletionSource<Reply?>? pending;
        lock (_sync)
        {
            if (_port != port)
                return;
            _port = null;
            pending = _pending;
            _pending = null;
        }

        OpenPorts.TryRemove(new KeyValuePair<string, ObnoZaDevice>(PortName, this));
        pending?.TrySetResult(null);
        IsWritingToStorage = false;
        _ = Task.Run(() =>
        {
            try { port.Close(); }
            catch (Exception) { }
        });
        if (raise)
            ConnectionStateChanged?.Invoke(this, false);
    }

    /// <summary>The value after a reply prefix ("+SM: 1" → "1"), or null when the line has another prefix.</summary>
    private static string? After(string line, string prefix)
    {
        if (!line.StartsWith(prefix, StringComparison.Ordinal))
            return null;
        var value = line[prefix.Length..];
        return value.StartsWith(' ') ? value[1..] : value;
    }

    private static string? Value(List<string>? lines, string command) =>
        lines?.Select(l => After(l, AtCommands.ReplyOf(command))).FirstOrDefault(v => v != null);

    #endregion
}
