// Stands in for the chip's ROM bootloader (download mode), which stubs/Device --bootloader starts in
// instead of the firmware: on the same pseudo-terminal and DIR/tty link, it answers the SLIP-framed
// SYNC request (command 0x08) with the eight replies the ROM gives, which is how the app's port scan
// tells a device in download mode. It goes no further: every other request (chip detection, erase,
// write) gets the ROM's "invalid message" failure, since esptool, the tool that speaks the rest, can't
// be had on this machine to check a fuller stand-in against.
namespace ObnoZa.Stubs.Device;

internal sealed class Bootloader(string stateDir)
{
    private const byte End = 0xC0, Esc = 0xDB, EscEnd = 0xDC, EscEsc = 0xDD, Sync = 0x08;

    public void Run()
    {
        var link = Path.Combine(Path.GetFullPath(stateDir), "tty");
        using var pty = Pty.Open();
        File.Delete(link);
        File.CreateSymbolicLink(link, pty.SlavePath);
        Console.WriteLine("BOOTLOADER");
        Console.WriteLine($"LINK {link}");
        Console.WriteLine($"PTY {pty.SlavePath}");
        // Bytes between two END bytes make a frame; a request starts with direction 0 and its command.
        var frame = new List<byte>();
        var escaped = false;
        var buffer = new byte[4096];
        while (true)
        {
            int count = pty.Read(buffer);
            if (count <= 0)
            {
                Thread.Sleep(100);
                continue;
            }
            foreach (var b in buffer.AsSpan(0, count))
            {
                if (b == End)
                {
                    if (frame.Count >= 8 && frame[0] == 0)
                        Answer(pty, frame[1]);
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

    /// <summary>A reply: direction 1, the command, data length, value, then status and error bytes.</summary>
    private static void Answer(Pty pty, byte command)
    {
        Console.WriteLine($"< ROM command 0x{command:x2}");
        byte[] reply = command == Sync
            ? [1, command, 4, 0, 0x07, 0x07, 0x12, 0x20, 0, 0, 0, 0]
            : [1, command, 4, 0, 0, 0, 0, 0, 1, 5, 0, 0];
        var framed = new List<byte> { End };
        foreach (var b in reply)
            framed.AddRange(b == End ? [Esc, EscEnd] : b == Esc ? [Esc, EscEsc] : [b]);
        framed.Add(End);
        for (int i = 0; i < (command == Sync ? 8 : 1); i++)
            pty.Write(framed.ToArray());
    }
}
