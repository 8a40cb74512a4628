// Stand-in for the platform entry point (Program.cs/AppDelegate.cs on macOS, the WinUI app on
// Windows): starts the app on Linux under HostRunner and feeds it standard input.
using MauiHost;

var host = HostRunner.Start();
host.Quit += () => Environment.Exit(0);
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    host.Stop();
    Environment.Exit(0);
};
if (args.Length > 0)
    host.OpenUrl(args[0]);

string? line;
while ((line = Console.ReadLine()) != null)
    host.HandleLine(line);
host.Stop();
