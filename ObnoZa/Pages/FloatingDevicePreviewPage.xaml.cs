using System;
using System.Linq;
using ObnoZa.Resources.Strings;
using Microsoft.Maui.Controls;

namespace ObnoZa.Pages;

public partial class FloatingDevicePreviewPage : ContentPage
{
    /// <summary>
    /// Tracks the static subscription so repeated Loaded/Unloaded cycles add and remove the handler
    /// at most once each.
    /// </summary>
    private bool _shellRecreatedSubscribed = false;

    // Natural pixel width of the display.
    private const double DisplayNaturalWidth = 310;

    public FloatingDevicePreviewPage()
    {
        InitializeComponent();
        BindToCurrentShell();
        SizeChanged += OnPageSizeChanged;
        Loaded += (_, _) =>
        {
            if (_shellRecreatedSubscribed)
                return;
            // App.ShellRecreated is static, so the page must unsubscribe on Unloaded or the event
            // keeps it alive and keeps rebinding it.
            App.ShellRecreated += BindToCurrentShell;
            _shellRecreatedSubscribed = true;
            // Re-bind in case the shell was recreated between construction and loading.
            BindToCurrentShell();
        };
        Unloaded += (_, _) =>
        {
            if (!_shellRecreatedSubscribed)
                return;
            App.ShellRecreated -= BindToCurrentShell;
            _shellRecreatedSubscribed = false;
        };
    }

    /// <summary>
    /// Resolves the current AppShell via the Application's first window so that
    /// data is still bound correctly after the shell has been recreated.
    /// </summary>
    private void BindToCurrentShell()
    {
        // The reference check avoids reassigning the same shell, which would re-evaluate every
        // binding on the page.
        if (Application.Current?.Windows.FirstOrDefault()?.Page is AppShell shell && BindingContext != shell)
            BindingContext = shell;
    }

    /// <summary>
    /// Hides the name label and status row when the window is too small to fit all three rows,
    /// leaving more room for the display.
    /// </summary>
    private void OnPageSizeChanged(object sender, EventArgs e)
    {
        // Ignore zero-size calls that occur before the window has been sized
        if (Width <= 0 || Height <= 0) return;

        // Only show name and status rows when the window is large enough to fit all three rows
        bool compact = Width < 280 || Height < 400;
        // Hiding the Auto rows collapses them to zero height, giving their space to the star row
        // that holds the display.
        NameLabel.IsVisible = !compact;
        StatusRow.IsVisible = !compact;
        RootGrid.Padding = compact
            ? new Thickness(4, 32, 4, 4)
            : new Thickness(16, 40, 16, 12);
    }

    /// <summary>
    /// Recalculates the display scale whenever the display host is resized (e.g. floating-window resize or compact-mode toggle),
    /// and pushes the new value into the display via SetScale so the display fills its available space.
    /// </summary>
    private void OnDisplayHostSizeChanged(object sender, EventArgs e)
    {
        // Ignore zero-size calls that occur during layout initialisation before the grid has been sized
        if (DisplayHost.Width <= 0 || DisplayHost.Height <= 0) return;

        // Vertical budget is the image height plus 35% for the parts drawn around it: with the
        // desired height of 280 this is 378 units.
        double contentHeight = DeviceDisplay.DesiredImageHeight * 1.35;
        // Taking the smaller ratio keeps the whole display inside the host on both axes; a 155x378
        // host gives min(0.5, 1.0) = 0.5.
        double scale = Math.Min(DisplayHost.Width / DisplayNaturalWidth, DisplayHost.Height / contentHeight);
        if (scale > 0)
            DeviceDisplay.SetScale(scale);
    }
}
