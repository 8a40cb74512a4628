// Stands in for the ObnoZa device's USB serial link: a Linux pseudo-terminal whose slave side
// (/dev/pts/N) the app opens as its serial port, while the stand-in firmware works the master side.
using System.Runtime.InteropServices;

namespace ObnoZa.Stubs.Device;

internal sealed class Pty : IDisposable
{
    private const int ReadWrite = 2, NoControllingTerminal = 0x100, SetNow = 0;
    private readonly int _fd;

    private Pty(int fd, string slavePath)
    {
        _fd = fd;
        SlavePath = slavePath;
    }

    public string SlavePath { get; }

    /// <summary>A new pseudo-terminal in raw mode, so that uploaded bytes pass unchanged.</summary>
    public static Pty Open()
    {
        int fd = posix_openpt(ReadWrite | NoControllingTerminal);
        if (fd < 0 || grantpt(fd) != 0 || unlockpt(fd) != 0)
            throw new IOException($"No pseudo-terminal (errno {Marshal.GetLastPInvokeError()})");
        var termios = new byte[256];
        tcgetattr(fd, termios);
        cfmakeraw(termios);
        tcsetattr(fd, SetNow, termios);
        return new Pty(fd, Marshal.PtrToStringAnsi(ptsname(fd))!);
    }

    /// <summary>Bytes read, or -1 while no program has the slave side open (EIO).</summary>
    public int Read(byte[] buffer) => (int)read(_fd, buffer, buffer.Length);

    public void Write(byte[] data)
    {
        for (int done = 0; done < data.Length;)
        {
            var count = write(_fd, ref data[done], data.Length - done);
            if (count < 0)
                return;
            done += (int)count;
        }
    }

    public void Dispose() => close(_fd);

    [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
    [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
    [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
    [DllImport("libc")] private static extern IntPtr ptsname(int fd);
    [DllImport("libc")] private static extern int tcgetattr(int fd, byte[] termios);
    [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);
    [DllImport("libc")] private static extern int tcsetattr(int fd, int action, byte[] termios);
    [DllImport("libc", SetLastError = true)] private static extern nint read(int fd, byte[] buffer, nint count);
    [DllImport("libc", SetLastError = true)] private static extern nint write(int fd, ref byte buffer, nint count);
    [DllImport("libc")] private static extern int close(int fd);
}
