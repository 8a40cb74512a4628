using System.IO.Ports;
using System.Text;

namespace ObnoZa.Lib;

/// <summary>
/// The USB port scan. Every two seconds while started it takes SerialPort.GetPortNames() plus the
/// ports listed in OBNOZA_SERIAL_PORTS (separated like PATH: ':' on Linux and macOS, ';' on Windows),
/// asks each port "AT" and, when nothing answers OK, sends the ESP ROM bootloader's SYNC request, and
/// reports the ports that answered with FoundObnoZaDevicesDetailed. Ports held by a connected
/// <see cref="ObnoZaDevice"/> are reported as Normal without being asked.
/// </summary>
public sealed class ObnoZaManager
{
    public const string PortsVariable = "OBNOZA_SERIAL_PORTS";

    private static readonly TimeSpan ScanInterval = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan AnswerTimeout = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(3);

    // SYNC (command 0x08) in a SLIP frame: direction 0, 36 data bytes, checksum 0, then 07 07 12 20
    // and 32 times 0x55.
    private static readonly byte[] SyncRequest =
        [0xC0, 0x00, 0x08, 0x24, 0x00, 0, 0, 0, 0, 0x07, 0x07, 0x12, 0x20, .. Enumerable.Repeat((byte)0x55, 32), 0xC0];
    // The bootloader's response (direction 1) to SYNC.
    private static readonly byte[] SyncResponse = [0xC0, 0x01, 0x08];
    private static readonly byte[] OkLine = Encoding.ASCII.GetBytes(AtCommands.Ok + "\r\n");

    private List<ObnoZaDeviceInfo> _last = [];
    private CancellationTokenSource? _scanning;

    /// <summary>Raised after every scan with all the devices found, off the UI thread.</summary>
    public event EventHandler<List<ObnoZaDeviceInfo>>? FoundObnoZaDevicesDetailed;

    public List<ObnoZaDeviceInfo> GetLastDetailedDevices() => _last;

    public void Start()
    {
        if (_scanning != null)
            return;
        var scanning = _scanning = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            while (!scanning.IsCancellationRequested)
            {
                var found = await ScanAsync();
                if (scanning.IsCancellationRequested)
                    break;
                _last = found;
                FoundObnoZaDevicesDetailed?.Invoke(this, found);
                await Task.Delay(ScanInterval, scanning.Token).ContinueWith(_ => { });
            }
        });
    }

    public void Stop()
    {
        _scanning?.Cancel();
        _scanning = null;
    }

    private static async Task<List<ObnoZaDeviceInfo>> ScanAsync()
    {
        var listed = Environment.GetEnvironmentVariable(PortsVariable)?
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) ?? [];
        var found = await Task.WhenAll(SerialPort.GetPortNames().Concat(listed).Distinct().Select(async port =>
        {
            if (ObnoZaDevice.OpenPorts.ContainsKey(port))
                return new ObnoZaDeviceInfo(port, ObnoZaDeviceMode.Normal);
            try
            {
                var mode = await Task.Run(() => Probe(port)).WaitAsync(ProbeTimeout);
                return mode == null ? null : new ObnoZaDeviceInfo(port, mode.Value);
            }
            catch (TimeoutException)
            {
                return null;
            }
        }));
        return found.OfType<ObnoZaDeviceInfo>().ToList();
    }

    private static ObnoZaDeviceMode? Probe(string portName)
    {
        try
        {
            using var port = new SerialPort(portName, 115200) { ReadTimeout = 50, WriteTimeout = 500 };
            port.Open();
            port.DiscardInBuffer();
            if (Ask(port, Encoding.ASCII.GetBytes(AtCommands.Attention + "\r\n"), OkLine))
                return ObnoZaDeviceMode.Normal;
            if (Ask(port, SyncRequest, SyncResponse))
                return ObnoZaDeviceMode.Bootloader;
        }
        catch (Exception)
        {
            // Not a port this process can use.
        }
        return null;
    }

    /// <summary>Writes the request and reads until the answer bytes come or AnswerTimeout passes.</summary>
    private static bool Ask(SerialPort port, byte[] request, byte[] answer)
    {
        port.Write(request, 0, request.Length);
        var received = new List<byte>();
        var buffer = new byte[256];
        var deadline = DateTime.UtcNow + AnswerTimeout;
        while (DateTime.UtcNow < deadline)
        {
            try
            {
                received.AddRange(buffer.AsSpan(0, port.Read(buffer, 0, buffer.Length)));
            }
            catch (TimeoutException)
            {
            }
            if (received.ToArray().AsSpan().IndexOf(answer) >= 0)
                return true;
        }
        return false;
    }
}
