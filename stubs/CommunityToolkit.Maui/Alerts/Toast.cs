// Stands in for CommunityToolkit.Maui.Alerts.Toast. The host has no screen, so a toast reaches the user
// on standard output as "TOAST: <text>".
using CommunityToolkit.Maui.Core;

namespace CommunityToolkit.Maui.Alerts;

public class Toast : IToast
{
    string text = "";

    public static IToast Make(string message, ToastDuration duration = ToastDuration.Short, double textSize = 14)
        => new Toast { text = message };

    public Task Show(CancellationToken token = default)
    {
        Console.WriteLine($"TOAST: {text}");
        return Task.CompletedTask;
    }
}
