using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace ObnoZa.Tests.Device;

/// <summary>Runs stubs/Device as a child process with a state folder of its own.</summary>
internal sealed class StandIn : IDisposable
{
    private const int SigStop = 19;
    private readonly Process _process;

    public StandIn(params string[] options)
    {
        StateDir = Directory.CreateTempSubdirectory("obnoza-device-").FullName;
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            ArgumentList = { Path.Combine(AppContext.BaseDirectory, "Device.dll"), "--state", StateDir },
            RedirectStandardOutput = true,
        };
        foreach (var option in options)
            start.ArgumentList.Add(option);
        _process = Process.Start(start)!;
        var port = Task.Run(() =>
        {
            string? line;
            while ((line = _process.StandardOutput.ReadLine()) != null && !line.StartsWith("PTY "))
            {
            }
            return line?[4..];
        });
        Port = port.Wait(TimeSpan.FromSeconds(20)) ? port.Result! : throw new TimeoutException("stubs/Device printed no PTY line");
        // Keep reading its output so that it never blocks on a full pipe.
        _ = Task.Run(() => _process.StandardOutput.ReadToEnd());
    }

    public string StateDir { get; }
    public string Port { get; }

    public JsonElement State => JsonDocument.Parse(File.ReadAllText(Path.Combine(StateDir, "state.json"))).RootElement;

    /// <summary>Stops the process without ending it: the port stays, but nothing answers.</summary>
    public void Freeze() => kill(_process.Id, SigStop);

    public void Kill()
    {
        _process.Kill();
        _process.WaitForExit();
    }

    public void Dispose()
    {
        if (!_process.HasExited)
            Kill();
        Directory.Delete(StateDir, recursive: true);
    }

    [DllImport("libc")]
    private static extern int kill(int pid, int signal);
}
