/*
 * Hooks the Apple application delegate into the MAUI app and handles incoming URLs and launch. A
 * URL that is a file is passed to the file activation handler, and any other URL with a non-empty
 * string goes to the deep link handler; the base implementation runs in both cases. At launch, the
 * base call is logged before and after, and a failure is logged and rethrown. After that, a queued
 * main-thread step hides the title text and adds a dark strip and a separator above the window's
 * safe area.
 */
using System.Linq;
using CoreFoundation;
using UIKit;
using Foundation;
using ObnoZa.Services;
using ObnoZa.Utils;

namespace ObnoZa
{
    [Register("AppDelegate")]
    public class AppDelegate : MauiUIApplicationDelegate
    {
        protected override global::Microsoft.Maui.Hosting.MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();

        public override bool OpenUrl(UIApplication application, NSUrl? url, NSDictionary options)
        {
            // A null URL skips both handlers but is still passed to the base implementation below.
            if (url is not null)
            {
                // Handle file URLs (e.g. from "Open With" in Finder)
                if (url.IsFileUrl)
                {
                    FileActivationHandler.HandleAppleFileUrl(url);
                }
                // Handle deep links
                else
                {
                    var urlString = url.AbsoluteString;
                    // AbsoluteString can be null, so null and empty strings are filtered out
                    // before reaching the deep link handler.
                    if (!string.IsNullOrEmpty(urlString))
                    {
                        DeepLinkHandler.HandleDeepLink(urlString!);
                    }
                }
            }

            // Whatever the handlers did, the value returned to the system comes from the base
            // implementation.
            return base.OpenUrl(application, url!, options);
        }

        public override bool FinishedLaunching(UIApplication app, NSDictionary? options)
        {
            bool result;
            // The log lines on each side of the base call show whether a launch crash happened
            // inside MAUI's own startup; rethrowing keeps the failure fatal rather than hiding it.
            try
            {
                StartupCrashLogger.LogInfo("AppDelegate", "Calling base.FinishedLaunching...");
                result = base.FinishedLaunching(app, options);
                StartupCrashLogger.LogInfo("AppDelegate", "base.FinishedLaunching completed successfully");
            }
            catch (Exception ex)
            {
                StartupCrashLogger.Log("AppDelegate.FinishedLaunching", ex);
                throw;
            }

            // Make the title bar match the dark UI: no title text, a dark background, and a subtle separator.
            DispatchQueue.MainQueue.DispatchAsync(() =>
            {
                // This block runs on a later main-queue turn, after FinishedLaunching has
                // returned, and each null check skips only its own step.
                try
                {
                    var window = UIApplication.SharedApplication.Delegate?.GetWindow();
                    var titlebar = window?.WindowScene?.Titlebar;
                    if (titlebar is not null)
                        titlebar.TitleVisibility = UITitlebarTitleVisibility.Hidden;
                    if (window is not null)
                        AddTitleBarChrome(window);
                }
                catch
                {
                    // Titlebar styling is purely cosmetic; ignore platforms/builds where it is unavailable.
                }
            });

            return result;
        }

        private static void AddTitleBarChrome(UIWindow window)
        {
            // The accessibility identifier marks the added chrome, so running this again on the
            // same window adds no second set of views.
            if (window.Subviews.Any(view => view.AccessibilityIdentifier == "ObnoZaTitleBarChrome"))
                return;

            var backgroundView = new UIView
            {
                AccessibilityIdentifier = "ObnoZaTitleBarChrome",
                BackgroundColor = UIColor.FromRGB(19, 17, 20),
                TranslatesAutoresizingMaskIntoConstraints = false
            };
            window.AddSubview(backgroundView);

            var separatorView = new UIView
            {
                BackgroundColor = UIColor.FromRGB(157, 150, 163),
                TranslatesAutoresizingMaskIntoConstraints = false
            };
            window.AddSubview(separatorView);

            // The background fills from the window top down to the safe-area top, which is the
            // title bar region; the separator is a 0.5-point line starting right at the safe-area
            // top.
            NSLayoutConstraint.ActivateConstraints(new[]
            {
                backgroundView.LeadingAnchor.ConstraintEqualTo(window.LeadingAnchor),
                backgroundView.TrailingAnchor.ConstraintEqualTo(window.TrailingAnchor),
                backgroundView.TopAnchor.ConstraintEqualTo(window.TopAnchor),
                backgroundView.BottomAnchor.ConstraintEqualTo(window.SafeAreaLayoutGuide.TopAnchor),

                separatorView.LeadingAnchor.ConstraintEqualTo(window.LeadingAnchor),
                separatorView.TrailingAnchor.ConstraintEqualTo(window.TrailingAnchor),
                separatorView.TopAnchor.ConstraintEqualTo(window.SafeAreaLayoutGuide.TopAnchor),
                separatorView.HeightAnchor.ConstraintEqualTo(0.5f)
            });
        }
    }
}
