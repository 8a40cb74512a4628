using ObnoZa.Pages;

namespace ObnoZa.Services;

/// <summary>
/// Opens and closes the floating device preview in a second window beside the main one.
/// </summary>
public static class FloatingDevicePreviewService
{
    private static Window? _window;

    public static bool IsOpen => _window != null;

    public static event Action StateChanged;

    public static void Toggle()
    {
        if (IsOpen)
            Close();
        else
            Open();
    }

    public static void Close()
    {
        if (_window is not { } window)
            return;

        _window = null;
        Application.Current?.CloseWindow(window);
        StateChanged?.Invoke();
    }

    private static void Open()
    {
        var window = new Window(new FloatingDevicePreviewPage())
        {
            Width = 320,
            Height = 460
        };
        // Closing the window by hand ends the preview as well.
        window.Destroying += (_, _) =>
        {
            if (_window != window)
                return;
            _window = null;
            StateChanged?.Invoke();
        };
        _window = window;
        Application.Current?.OpenWindow(window);
        StateChanged?.Invoke();
    }
}
