// Stands in for the ObnoZa device's firmware: it answers the AT commands of ObnoZa.Lib.AtCommands on
// the pseudo-terminal and from the soft-AP (SoftAp.cs), storing uploaded files in the state folder and keeping the shown picture, LEDs,
// brightness, status overlay and Wi-Fi in DeviceState; on a home network it reports itself online to the cloud
// at --cloud-url. A firmware image found by AT+AFSS (or uploaded
// after AT+SAD=1) is "flashed": progress pushes, then a restart on a new pseudo-terminal.
using System.Net.Http.Json;
using System.Text;
using ObnoZa.Lib;

namespace ObnoZa.Stubs.Device;

internal sealed class Firmware
{
    /// <summary>
    /// A connected station always reports this loopback address. A real station on a Wi-Fi network
    /// is given its address by that network.
    /// </summary>
    private const string StationIp = "127.0.0.1";
    /// <summary>
    /// A scan here ends after this fixed time and then lists the Networks saved in state.json. The
    /// device's radio instead scans the air and finds whatever is in range.
    /// </summary>
    private static readonly TimeSpan ScanDuration = TimeSpan.FromMilliseconds(800);

    private readonly string _statePath, _files, _uploadPart, _link;
    private DeviceState _state;
    private Pty _pty = null!;
    private readonly List<byte> _line = [];
    private bool _attached;
    private bool _applyAfterDownload;
    private DateTime? _scanDone;
    // The serial loop and the soft-AP's requests take turns; a soft-AP command's reply is caught here.
    private readonly object _gate = new();
    private StringBuilder? _capture;

    // The upload in progress: its file, announced size, and the bytes of the current AT+UFD chunk
    // still to come.
    private FileStream? _upload;
    private string _uploadName = "";
    private long _uploadSize;
    private int _chunkLeft;

    public Firmware(string stateDir)
    {
        _statePath = Path.Combine(stateDir, "state.json");
        _files = Directory.CreateDirectory(Path.Combine(stateDir, "files")).FullName;
        _uploadPart = Path.Combine(stateDir, "upload.part");
        _link = Path.Combine(Path.GetFullPath(stateDir), "tty");
        _state = DeviceState.Load(_statePath);
        _state.Save(_statePath);
    }

    public void Run()
    {
        Console.WriteLine($"DEVICE {_state.Name} id {_state.Id} firmware {_state.Firmware}");
        Console.WriteLine($"LINK {_link}");
        lock (_gate)
            ReportPresence();
        Open();
        var buffer = new byte[8192];
        while (true)
        {
            int count = _pty.Read(buffer);
            if (count <= 0)
            {
                // No program has the port open (EIO): forget the half-read command and wait.
                if (_attached)
                    Detach();
                Thread.Sleep(100);
                continue;
            }
            _attached = true;
            lock (_gate)
                Feed(buffer.AsSpan(0, count));
        }
    }

    private void Open()
    {
        _pty = Pty.Open();
        File.Delete(_link);
        File.CreateSymbolicLink(_link, _pty.SlavePath);
        Console.WriteLine($"PTY {_pty.SlavePath}");
    }

    private void Detach()
    {
        _attached = false;
        _line.Clear();
        _chunkLeft = 0;
        EndUpload(keepPart: false);
    }

    /// <summary>Restarts: the port vanishes, and the device comes back on a new pseudo-terminal.</summary>
    private void Restart()
    {
        Console.WriteLine("RESTART");
        _pty.Dispose();
        Detach();
        _applyAfterDownload = false;
        Thread.Sleep(1000);
        Open();
    }

    private void Feed(ReadOnlySpan<byte> data)
    {
        while (data.Length > 0)
        {
            if (_chunkLeft > 0)
            {
                int take = Math.Min(_chunkLeft, data.Length);
                _upload?.Write(data[..take]);
                _chunkLeft -= take;
                data = data[take..];
                if (_chunkLeft == 0)
                    ChunkReceived();
                continue;
            }

            byte b = data[0];
            data = data[1..];
            if (b != '\n')
            {
                _line.Add(b);
                continue;
            }
            var line = Encoding.UTF8.GetString(_line.ToArray()).TrimEnd('\r');
            _line.Clear();
            if (line.Length > 0)
                Command(line);
        }
    }

    private void Send(params string[] lines)
    {
        var text = string.Concat(lines.Select(l => l + "\r\n"));
        if (_capture != null)
            _capture.Append(text);
        else
            _pty.Write(Encoding.UTF8.GetBytes(text));
    }

    /// <summary>Runs one AT command from the soft-AP as if it came over serial; returns its reply lines.</summary>
    public string[] Execute(string line)
    {
        lock (_gate)
        {
            _capture = new StringBuilder();
            try
            {
                Command(line);
                return _capture.ToString().Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
            }
            finally
            {
                _capture = null;
            }
        }
    }

    /// <summary>The soft-AP's auth token; null when none is set.</summary>
    public string? HttpToken
    {
        get { lock (_gate) return _state.HttpToken; }
    }

    /// <summary>When the running Wi-Fi scan ends; null or past when none runs.</summary>
    public DateTime? ScanDone
    {
        get { lock (_gate) return _scanDone; }
    }

    private void Ok(params string[] lines) => Send([.. lines, AtCommands.Ok]);

    private void Fail() => Send(AtCommands.Error);

    private void Save()
    {
        _state.Save(_statePath);
        ReportPresence();
    }

    /// <summary>The cloud the device reaches once it is on a home network (--cloud-url); null for none.</summary>
    public string? CloudUrl { get; init; }

    private bool _reportedOnline;

    /// <summary>Tells the cloud when the device comes onto a home network or leaves it, as its cloud link does.</summary>
    private void ReportPresence()
    {
        var online = ConnectedNetwork() != null;
        if (CloudUrl == null || online == _reportedOnline)
            return;
        _reportedOnline = online;
        var url = $"{CloudUrl.TrimEnd('/')}/api/v1/device/{Uri.EscapeDataString(_state.Id)}/presence";
        var body = JsonContent.Create(new { online, name = _state.Name, firmware_version = _state.Firmware });
        new HttpClient().PostAsync(url, body).ContinueWith(t =>
        {
            Console.WriteLine($"CLOUD {(t.IsCompletedSuccessfully && t.Result.IsSuccessStatusCode ? online ? "online" : "offline" : "unreachable")}");
            if (!t.IsCompletedSuccessfully || !t.Result.IsSuccessStatusCode)
                lock (_gate) _reportedOnline = !online; // told again at the next change
        });
    }

    private void Command(string line)
    {
        bool query = line.EndsWith('?');
        int eq = line.IndexOf('=');
        string name = query ? line[..^1] : eq > 0 ? line[..eq] : line;
        string arg = !query && eq > 0 ? line[(eq + 1)..] : "";
        if (name != AtCommands.UploadData)
            Console.WriteLine("< " + line);

        switch (name)
        {
            case AtCommands.Attention: Ok(); break;
            case AtCommands.GetDeviceName: Ok(Reply(name, _state.Name)); break;
            case AtCommands.GetDeviceId: Ok(Reply(name, _state.Id)); break;
            case AtCommands.GetFirmwareVersion: Ok(Reply(name, _state.Firmware)); break;
            case AtCommands.GetHardwareVersion: Ok(Reply(name, _state.Hardware)); break;
            case AtCommands.GetTotalStorage: Ok(Reply(name, _state.Capacity.ToString())); break;
            case AtCommands.GetFreeStorage: Ok(Reply(name, FreeBytes().ToString())); break;
            case AtCommands.FileList:
                Ok(Directory.GetFiles(_files).Order().Select(f => Reply(name, $"{new FileInfo(f).Length},{Path.GetFileName(f)}")).ToArray());
                break;
            case AtCommands.DeleteFile: DeleteFile(arg); break;
            case AtCommands.Format:
                foreach (var file in Directory.GetFiles(_files))
                    File.Delete(file);
                _state.ShownPicture = null;
                Save();
                Ok();
                break;
            case AtCommands.UploadStart: StartUpload(arg); break;
            case AtCommands.UploadData when int.TryParse(arg, out var count) && count > 0:
                _chunkLeft = count;
                break;
            case AtCommands.UploadCancel when _upload != null:
                EndUpload(keepPart: arg == "0");
                Ok();
                break;
            case AtCommands.ShowPicture when query: Ok(Reply(name, _state.ShownPicture ?? "")); break;
            case AtCommands.ShowPicture when File.Exists(FilePath(arg)):
                _state.ShownPicture = arg;
                Save();
                Ok(Reply(name, arg));
                break;
            case AtCommands.SolidColor when query: Ok(Reply(name, $"{_state.LedBits},{_state.LedColor}")); break;
            case AtCommands.SolidColor when ParseLed(arg) is { } led:
                (_state.LedBits, _state.LedColor, _state.PatternPlaying) = (led.Bits, led.Color, false);
                Save();
                Ok();
                break;
            case AtCommands.CustomPattern when arg.Split("\\r\\n") is var steps && steps.All(s => s.StartsWith("+CP:") && ParseStep(s[4..])):
                _state.Pattern = steps.ToList();
                _state.PatternPlaying = false;
                Save();
                Ok();
                break;
            case AtCommands.PlayPattern when arg.Split(',') is [var play, var loops] && int.TryParse(loops, out var n) &&
                                             (play == "0" || _state.Pattern.Count > 0):
                (_state.PatternPlaying, _state.PatternLoops) = (play == "1", n);
                Save();
                Ok();
                break;
            case AtCommands.DisplayBrightness: Setting(name, query, arg, () => _state.Brightness, v => _state.Brightness = v, 100); break;
            case AtCommands.StatusMessages: Setting(name, query, arg, () => _state.StatusMessages, v => _state.StatusMessages = v, 1); break;
            case AtCommands.TopToolbar: Setting(name, query, arg, () => _state.TopToolbar, v => _state.TopToolbar = v, 1); break;
            case AtCommands.ToolbarRssi: Setting(name, query, arg, () => _state.ToolbarRssi, v => _state.ToolbarRssi = v, 1); break;
            case AtCommands.BarOpacity: Setting(name, query, arg, () => _state.BarOpacity, v => _state.BarOpacity = v, 100); break;
            case AtCommands.ToolbarItem when query:
                Ok(_state.ToolbarItems.Select((item, id) => Reply(name, $"{id}, {item[0]}, {item[1]}")).ToArray());
                break;
            case AtCommands.ToolbarItem when arg.Split(',').Select(s => int.TryParse(s, out var v) ? v : -1).ToArray() is [>= 0 and <= 2 and var id, >= 0 and <= 1 and var on, >= 0 and <= 1 and var side]:
                _state.ToolbarItems[id] = [on, side];
                Save();
                Ok();
                break;
            case AtCommands.ApplyAfterDownload when arg is "0" or "1":
                _applyAfterDownload = arg == "1";
                Ok();
                break;
            case AtCommands.ActivateFileStorageScan:
                Ok();
                if (Directory.GetFiles(_files, "*.bin").FirstOrDefault() is { } image)
                    Flash(image);
                break;
            case AtCommands.FactoryReset:
                _state = _state.FactoryReset();
                Save();
                Ok();
                break;
            case AtCommands.Restart:
                Ok();
                Restart();
                break;
            case AtCommands.WifiMode: Setting(name, query, arg, () => _state.WifiMode, v => _state.WifiMode = v, 3); break;
            case AtCommands.WifiStationStatus when query:
                // The connection is worked out afresh on each query from the stored SSID and
                // password and the Networks list. There is no association or handshake with an
                // access point, as a real station goes through.
                var network = ConnectedNetwork();
                Ok(Reply(name, $"{(StationOn ? 1 : 0)},{(network != null ? 1 : 0)},{network?.Rssi ?? 0},{(network != null ? StationIp : "")},{network?.Ssid ?? ""}"));
                break;
            case AtCommands.WifiCredentials when ParseQuoted(arg) is [var ssid, var password]:
                (_state.WifiSsid, _state.WifiPassword) = (ssid, password);
                Save();
                Ok();
                if (StationOn)
                    Send(AtCommands.PushWifiConnection + (ConnectedNetwork() != null ? $" 1,{StationIp},{ssid}" : $" 0,,{ssid}"));
                break;
            case AtCommands.WifiDisconnect:
                (_state.WifiSsid, _state.WifiPassword) = (null, null);
                Save();
                Ok();
                break;
            case AtCommands.WifiScan:
                _scanDone = DateTime.UtcNow + ScanDuration;
                Ok();
                break;
            case AtCommands.WifiScanResults when query:
                Ok(_scanDone <= DateTime.UtcNow
                    ? _state.Networks.Select(w => Reply(name, $"{w.Rssi},{w.Auth},{w.Ssid}")).ToArray()
                    : []);
                break;
            default:
                Fail();
                break;
        }
    }

    private static string Reply(string command, string value) => AtCommands.ReplyOf(command) + " " + value;

    /// <summary>An integer setting: "AT+XX?" reports it, "AT+XX=n" sets it when 0 ≤ n ≤ max.</summary>
    private void Setting(string name, bool query, string arg, Func<int> get, Action<int> set, int max)
    {
        if (query)
        {
            Ok(Reply(name, get().ToString()));
        }
        else if (int.TryParse(arg, out var value) && value >= 0 && value <= max)
        {
            set(value);
            Save();
            Ok();
        }
        else
        {
            Fail();
        }
    }

    #region Storage

    private string FilePath(string name) => Path.Combine(_files, Path.GetFileName(name));

    private long FreeBytes() => _state.Capacity - Directory.GetFiles(_files).Sum(f => new FileInfo(f).Length);

    private void DeleteFile(string name)
    {
        if (!File.Exists(FilePath(name)))
        {
            Fail();
            return;
        }
        File.Delete(FilePath(name));
        if (_state.ShownPicture == name)
            _state.ShownPicture = null;
        Save();
        Ok();
    }

    private void StartUpload(string arg)
    {
        var fields = arg.Split(',', 2);
        if (fields.Length != 2 || !long.TryParse(fields[0], out var size) || fields[1].Length == 0 ||
            fields[1] != Path.GetFileName(fields[1]) ||
            size > FreeBytes() + (File.Exists(FilePath(fields[1])) ? new FileInfo(FilePath(fields[1])).Length : 0))
        {
            Fail();
            return;
        }
        EndUpload(keepPart: false);
        (_uploadName, _uploadSize, _upload) = (fields[1], size, File.Create(_uploadPart));
        Ok();
        if (size == 0)
            StoreUpload();
    }

    /// <summary>The end of an AT+UFD chunk; the file is stored once its announced size is reached.</summary>
    private void ChunkReceived()
    {
        if (_upload == null || _upload.Length > _uploadSize)
        {
            EndUpload(keepPart: false);
            Fail();
            return;
        }
        Ok();
        if (_upload.Length == _uploadSize)
            StoreUpload();
    }

    private void StoreUpload()
    {
        Send(AtCommands.PushWritingInStorage + " 1");
        string name = _uploadName;
        EndUpload(keepPart: true);
        Send(AtCommands.PushWritingInStorage + " 0");
        Console.WriteLine($"STORED {name}");
        if (_applyAfterDownload && name.EndsWith(".bin", StringComparison.OrdinalIgnoreCase))
            Flash(FilePath(name));
    }

    /// <summary>Closes the upload; its bytes become the stored file, or are dropped.</summary>
    private void EndUpload(bool keepPart)
    {
        if (_upload == null)
            return;
        _upload.Dispose();
        _upload = null;
        if (keepPart)
            File.Move(_uploadPart, FilePath(_uploadName), overwrite: true);
        else
            File.Delete(_uploadPart);
    }

    #endregion

    /// <summary>
    /// Applies a firmware image: an ESP32 image starts with 0xE9, and its app description (magic
    /// 0xABCD5432 at offset 32) holds the version at offset 48. The image is removed and the device
    /// restarts with that version.
    /// </summary>
    private void Flash(string path)
    {
        // The image is never run or written to flash: only its version string is kept. The
        // progress pushes are a fixed eleven steps, from 0 to 100 by ten, 150 ms apart, and are
        // not tied to any write.
        var image = File.ReadAllBytes(path);
        File.Delete(path);
        if (image.Length < 80 || image[0] != 0xE9)
        {
            Send($"{AtCommands.PushFirmwareUpdateError} {Path.GetFileName(path)} is not a firmware image");
            return;
        }
        for (int percent = 0; percent <= 100; percent += 10)
        {
            Send($"{AtCommands.PushFirmwareUpdateStatus} {percent}");
            Thread.Sleep(150);
        }
        if (BitConverter.ToUInt32(image, 32) == 0xABCD5432)
            _state.Firmware = Encoding.ASCII.GetString(image, 48, 32).TrimEnd('\0');
        Save();
        Restart();
    }

    #region LEDs and Wi-Fi

    private static (int Bits, string Color)? ParseLed(string arg) =>
        arg.Split(',') is [var bits, var color] && int.TryParse(bits, out var b) && b is >= 0 and <= 127 && IsHexColor(color)
            ? (b, color.ToLowerInvariant())
            : null;

    private static bool ParseStep(string step) =>
        step.Split(',') is [var bits, var color, var speed, var delay] && ParseLed($"{bits},{color}") != null &&
        int.TryParse(speed, out _) && int.TryParse(delay, out _);

    private static bool IsHexColor(string color) => color.Length == 6 && color.All(char.IsAsciiHexDigit);

    private bool StationOn => _state.WifiMode is 1 or 3;

    /// <summary>The network the station is on: one in range whose password matches.</summary>
    private Network? ConnectedNetwork() =>
        StationOn
            ? _state.Networks.FirstOrDefault(n => n.Ssid == _state.WifiSsid && (n.Auth == "OPEN" || n.Password == _state.WifiPassword))
            : null;

    /// <summary>The quoted strings of an argument ("a","b\"c"), with \ escapes undone.</summary>
    private static List<string> ParseQuoted(string arg)
    {
        var values = new List<string>();
        StringBuilder? value = null;
        for (int i = 0; i < arg.Length; i++)
        {
            char c = arg[i];
            if (value == null)
            {
                if (c == '"')
                    value = new StringBuilder();
            }
            else if (c == '\\' && i + 1 < arg.Length)
            {
                value.Append(arg[++i]);
            }
            else if (c == '"')
            {
                values.Add(value.ToString());
                value = null;
            }
            else
            {
                value.Append(c);
            }
        }
        return values;
    }

    #endregion
}
