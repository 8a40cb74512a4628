#if WINDOWS
using Windows.ApplicationModel;
using Windows.Services.Store;
using WinRT.Interop;
using Window = Microsoft.UI.Xaml.Window;
#endif

namespace ObnoZa.Services;

/// <summary>
/// Prompts for a Store rating and review on Windows through StoreContext.
/// </summary>
public static class AppStoreReview
{
#if WINDOWS
    public static bool IsSupported => IsStoreInstall();

    public static Task RequestReviewAsync() =>
        MainThread.InvokeOnMainThreadAsync(async () =>
        {
            try
            {
                // A WinUI window handle is required so the Store dialog has an owner; without a
                // window nothing is shown.
                if (Application.Current?.Windows.FirstOrDefault()?.Handler?.PlatformView is not Window window)
                    return;

                var context = StoreContext.GetDefault();
                InitializeWithWindow.Initialize(
                    context,
                    WindowNative.GetWindowHandle(window));
                _ = await context.RequestRateAndReviewAppAsync();
            }
            catch (Exception)
            {
                // Best effort.
            }
        });

    private static bool IsStoreInstall()
    {
        try
        {
            // Package.Current throws for unpackaged runs, which the catch treats as not a Store
            // install.
            return Package.Current.SignatureKind == PackageSignatureKind.Store;
        }
        catch
        {
            return false;
        }
    }
#else
    // Without the Store there is no review prompt.
    public static bool IsSupported => false;

    public static Task RequestReviewAsync() => Task.CompletedTask;
#endif
}
