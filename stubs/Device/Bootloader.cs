// Stands in for the chip's ROM bootloader (download mode) that stubs/Device --bootloader starts in
// instead of the firmware, on the same pseudo-terminal and DIR/tty link: the SLIP-framed serial
// protocol that esptool speaks, far enough for chip detection, erase and write. It is an ESP32-S3
// (chip id 9) with 4 MB of flash, kept in DIR/flash.bin, and with embedded PSRAM when state.json's
// Hardware is V3. esptool's flasher stub is "loaded" by acknowledging it and answering "OHAI" as the
// stub does; then the stub's commands (erase, compressed write, MD5) work on the flash file.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace ObnoZa.Stubs.Device;

internal sealed class Bootloader(string stateDir)
{
    private const byte End = 0xC0, Esc = 0xDB, EscEnd = 0xDC, EscEsc = 0xDD;
    private const int FlashSize = 4 * 1024 * 1024;

    // What chip detection reads: SPI_W0 after a flash-ID command (manufacturer 0x20, 4 MB), and the
    // eFuse word holding the PSRAM capacity (bits 3-4, 1 = 8 MB).
    private const uint SpiW0 = 0x60002058, EfusePsram = 0x60007054;
    private readonly Dictionary<uint, uint> _registers = new() { [SpiW0] = 0x164020 };
    private readonly string _flashPath = Path.Combine(stateDir, "flash.bin");
    private byte[] _flash = null!;
    private Pty _pty = null!;
    private bool _stub;
    private uint _writeOffset, _blockSize;
    private MemoryStream? _compressed;

    public void Run()
    {
        var link = Path.Combine(Path.GetFullPath(stateDir), "tty");
        var state = Path.Combine(stateDir, "state.json");
        if (File.Exists(state) && JsonDocument.Parse(File.ReadAllText(state)).RootElement.GetProperty("Hardware").GetString() == "V3")
            _registers[EfusePsram] = 1 << 3;
        _flash = File.Exists(_flashPath) ? File.ReadAllBytes(_flashPath) : Enumerable.Repeat((byte)0xFF, FlashSize).ToArray();
        _pty = Pty.Open();
        File.Delete(link);
        File.CreateSymbolicLink(link, _pty.SlavePath);
        Console.WriteLine("BOOTLOADER");
        Console.WriteLine($"LINK {link}");
        Console.WriteLine($"PTY {_pty.SlavePath}");
        // Bytes between two END bytes make a frame; a request is direction 0, command, length,
        // checksum, data.
        var frame = new List<byte>();
        var escaped = false;
        var buffer = new byte[8192];
        while (true)
        {
            int count = _pty.Read(buffer);
            if (count <= 0)
            {
                // The port was closed: a new connection meets the ROM again.
                _stub = false;
                Thread.Sleep(100);
                continue;
            }
            foreach (var b in buffer.AsSpan(0, count))
            {
                if (b == End)
                {
                    if (frame.Count >= 8 && frame[0] == 0)
                        Command(frame[1], frame.ToArray().AsSpan(8));
                    frame.Clear();
                }
                else if (escaped)
                {
                    frame.Add(b == EscEnd ? End : b == EscEsc ? Esc : b);
                }
                else if (b != Esc)
                {
                    frame.Add(b);
                }
                escaped = b == Esc && !escaped;
            }
        }
    }

    private static uint Arg(ReadOnlySpan<byte> data, int index) => BitConverter.ToUInt32(data[(index * 4)..]);

    private void Command(byte command, ReadOnlySpan<byte> data)
    {
        switch (command)
        {
            case 0x08: // SYNC: the ROM answers eight times with a non-zero value, the stub once with 0
                for (int i = 0; i < (_stub ? 1 : 8); i++)
                    Reply(command, _stub ? 0u : 0x20120707u);
                break;
            case 0x0A: // READ_REG
                Reply(command, _registers.GetValueOrDefault(Arg(data, 0)));
                break;
            case 0x14 when !_stub: // GET_SECURITY_INFO: flags, flash crypt count, 7 key purposes, chip id, API version
                Reply(command, 0, [.. new byte[12], .. BitConverter.GetBytes(9u), .. new byte[4]], statusLength: 2);
                break;
            case 0x09 or 0x0B or 0x0D or 0x0F or 0x05 or 0x07: // WRITE_REG, SPI_SET_PARAMS, SPI_ATTACH, CHANGE_BAUDRATE, MEM_BEGIN, MEM_DATA
                Reply(command, 0);
                break;
            case 0x06: // MEM_END: the flasher stub starts and says so
                Reply(command, 0);
                _stub = true;
                Send("OHAI"u8);
                Console.WriteLine("STUB running");
                break;
            case 0xD0 when _stub: // ERASE_FLASH
                Array.Fill(_flash, (byte)0xFF);
                Save("ERASED flash");
                Reply(command, 0);
                break;
            case 0x02 or 0x10: // FLASH_BEGIN, FLASH_DEFL_BEGIN: erase size, blocks, block size, offset
                if (Arg(data, 3) + Arg(data, 0) > FlashSize)
                {
                    Fail(command);
                    break;
                }
                (_writeOffset, _blockSize) = (Arg(data, 3), Arg(data, 2));
                _compressed = command == 0x10 ? new MemoryStream() : null;
                Array.Fill(_flash, (byte)0xFF, (int)_writeOffset, (int)Arg(data, 0));
                Reply(command, 0);
                break;
            case 0x03: // FLASH_DATA: length, sequence, 0, 0, data
                var block = data[16..(16 + (int)Arg(data, 0))];
                block.CopyTo(_flash.AsSpan((int)(_writeOffset + Arg(data, 1) * _blockSize)));
                Reply(command, 0);
                break;
            case 0x11 when _compressed != null: // FLASH_DEFL_DATA: the image so far is inflated into the flash
                _compressed.Write(data[16..(16 + (int)Arg(data, 0))]);
                Inflate();
                Reply(command, 0);
                break;
            case 0x04 or 0x12: // FLASH_END, FLASH_DEFL_END
                Save($"FLASHED from 0x{_writeOffset:x}");
                Reply(command, 0);
                break;
            case 0x13: // SPI_FLASH_MD5: address, size; the ROM answers in hex, the stub in bytes
                var md5 = MD5.HashData(_flash.AsSpan((int)Arg(data, 0), (int)Arg(data, 1)));
                Reply(command, 0, _stub ? md5 : System.Text.Encoding.ASCII.GetBytes(Convert.ToHexStringLower(md5)));
                break;
            default:
                Fail(command);
                break;
        }
    }

    private void Inflate()
    {
        using var inflater = new ZLibStream(new MemoryStream(_compressed!.ToArray()), CompressionMode.Decompress);
        var output = new MemoryStream();
        try
        {
            inflater.CopyTo(output);
        }
        catch (InvalidDataException)
        {
            // The rest of the image is still to come.
        }
        output.ToArray().AsSpan(0, (int)Math.Min(output.Length, FlashSize - _writeOffset)).CopyTo(_flash.AsSpan((int)_writeOffset));
    }

    private void Save(string what)
    {
        File.WriteAllBytes(_flashPath, _flash);
        Console.WriteLine(what);
    }

    /// <summary>A reply: direction 1, command, data length, value, data, then status and error bytes (4 from the ROM, 2 from the stub).</summary>
    private void Reply(byte command, uint value, byte[]? data = null, int? statusLength = null, byte status = 0, byte error = 0)
    {
        var body = new byte[(data?.Length ?? 0) + (statusLength ?? (_stub ? 2 : 4))];
        data?.CopyTo(body, 0);
        (body[data?.Length ?? 0], body[(data?.Length ?? 0) + 1]) = (status, error);
        Send([1, command, .. BitConverter.GetBytes((ushort)body.Length), .. BitConverter.GetBytes(value), .. body]);
    }

    /// <summary>The ROM's failure for a request it can't carry out: status 1, error 5 (invalid message).</summary>
    private void Fail(byte command)
    {
        Console.WriteLine($"< ROM command 0x{command:x2} refused");
        Reply(command, 0, status: 1, error: 5);
    }

    private void Send(ReadOnlySpan<byte> packet)
    {
        var framed = new List<byte> { End };
        foreach (var b in packet)
            framed.AddRange(b == End ? [Esc, EscEnd] : b == Esc ? [Esc, EscEsc] : [b]);
        framed.Add(End);
        _pty.Write(framed.ToArray());
    }
}
