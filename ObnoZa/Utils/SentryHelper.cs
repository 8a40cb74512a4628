using Sentry;
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ObnoZa.Popups;

namespace ObnoZa.Utils;

public static class SentryHelper
{
    private const string ManualCaptureTag = "manual_capture";
    private const string UserCommentTag = "user_comment";

    public static bool IsNetworkUnavailableException(Exception e)
    {
        // --- Broad Chain Inspection ---
        while (e != null)
        {
            // 1. Structural check (The "OS Truth") - Highest priority.
            if (e is System.Net.Sockets.SocketException socketEx)
            {
                // Socket error codes are checked before any message text, so a matching code
                // returns true whatever the message says.
                switch (socketEx.SocketErrorCode)
                {
                    case System.Net.Sockets.SocketError.NetworkDown:
                    case System.Net.Sockets.SocketError.NetworkUnreachable:
                    case System.Net.Sockets.SocketError.ConnectionAborted:
                    case System.Net.Sockets.SocketError.ConnectionReset:
                    case System.Net.Sockets.SocketError.TimedOut:
                    case System.Net.Sockets.SocketError.ConnectionRefused:
                    case System.Net.Sockets.SocketError.HostDown:
                    case System.Net.Sockets.SocketError.HostUnreachable:
                    case System.Net.Sockets.SocketError.HostNotFound:    // DNS / Name Resolution
                    case System.Net.Sockets.SocketError.TryAgain:        // DNS timeouts
                    case System.Net.Sockets.SocketError.NoData:          // DNS returning empty
                        return true;
                }
            }

            // Message matching runs on every exception in the chain, so a wrapper with an
            // unrelated message is still caught through its inner exceptions.
            var msg = e.Message;

            // 2. Semantic check for network exceptions (SocketExceptions, HttpRequestExceptions)
            if (e is System.Net.Http.HttpRequestException 
                 || e is System.Net.WebException
                 || e is System.Net.Sockets.SocketException)
            {
                // Matching is case-insensitive and mostly by substring, so any message containing
                // "network" counts. "Connection failure" alone must match the whole message.
                if (msg.Contains("offline", StringComparison.OrdinalIgnoreCase) ||
                    msg.Contains("internet connection", StringComparison.OrdinalIgnoreCase) ||
                    msg.Contains("network", StringComparison.OrdinalIgnoreCase) ||
                    msg.Contains("unreachable", StringComparison.OrdinalIgnoreCase) ||
                    msg.Contains("no route", StringComparison.OrdinalIgnoreCase) ||
                    msg.Contains("connection refused", StringComparison.OrdinalIgnoreCase) ||
                    msg.Contains("Name or service not known", StringComparison.OrdinalIgnoreCase) || // Linux DNS
                    msg.Contains("Failed to connect to", StringComparison.OrdinalIgnoreCase) ||      // Linux/Android
                    msg.Equals("Connection failure", StringComparison.OrdinalIgnoreCase) ||         // Android generic network error
                    msg.Contains("Socket closed", StringComparison.OrdinalIgnoreCase) ||            // Android/Linux socket closed natively
                    msg.Contains("Connection reset", StringComparison.OrdinalIgnoreCase) ||
                    msg.Contains("Software caused connection abort", StringComparison.OrdinalIgnoreCase)) // Android
                {
                    return true;
                }
            }

            // 3. Explicit iOS OS Constants fallback (in case OS fails to wrap it in standard Exceptions)
            if (msg.Contains("Code=-1009") || msg.Contains("NSURLErrorDomain"))
                return true;

            // 4. Explicit Android DNS fallback
            if (msg.Contains("Unable to resolve host", StringComparison.OrdinalIgnoreCase) ||
                msg.Contains("No address associated with hostname", StringComparison.OrdinalIgnoreCase) ||
                msg.Contains("android_getaddrinfo failed", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Walks down one inner exception per pass, so an exception nested at any depth is
            // found. A null starting exception returns false at once.
            e = e.InnerException;
        }

        return false;
    }

    public static async void CaptureManualException(Exception exception, string? additionalInfo = null, bool showPopup = true, string defaultAction = "continue")
    {
        // Connectivity-only failures are dropped before any popup or capture, so no report and no
        // quit happens for them, even when defaultAction is "exit".
        if (IsNetworkUnavailableException(exception)) return;

        try
        {
            // This is the stack of this call, not of the exception, so the report shows how the
            // manual capture was reached, not only where the exception was thrown.
            string fullStackTrace = Environment.StackTrace;

            CrashReportResult? result = null;

            // Show popup if requested
            if (showPopup)
            {
                // Awaited before the scope is configured, so the user's comment and e-mail are
                // known when the scope is filled. Manual captures always allow ignore.
                result = await CrashReportPopup.ShowCrashReportAsync(exception, canIgnore: true);
            }

            SentrySdk.CaptureException(exception, scope =>
            {
                scope.SetTag(ManualCaptureTag, "true");

                // Add additional context if provided
                if (!string.IsNullOrEmpty(additionalInfo))
                {
                    scope.SetExtra("additional_info", additionalInfo);
                }

                scope.SetExtra("full_call_stack", fullStackTrace);

                // Add user feedback from popup
                if (result != null)
                {
                    if (!string.IsNullOrEmpty(result.UserComment))
                    {
                        scope.SetTag(UserCommentTag, result.UserComment);
                        scope.SetExtra("user_comment_full", result.UserComment);
                    }

                    if (!string.IsNullOrEmpty(result.UserEmail))
                    {
                        scope.User.Email = result.UserEmail;
                    }
                }
                else
                {
                    // Popup was not shown
                    scope.SetTag("popup_shown", "false");
                    // A null result here also covers showPopup being false, so "unsafe_context" is
                    // recorded for every skipped popup whatever the caller's reason.
                    scope.SetExtra("popup_skip_reason", "unsafe_context");
                    scope.SetExtra("default_action", defaultAction);
                }
            });

            // Handle user action from popup
            if (result != null && result.ShouldExit)
            {
                // User clicked X (exit)
                Application.Current?.Quit();
            }
            else if (result == null && defaultAction == "exit")
            {
                // Popup was skipped, use default action
                Application.Current?.Quit();
            }
            // Otherwise: user chose ignore or popup was skipped with continue default, continue normal execution
        }
        catch (Exception)
        {
            // If the popup or scope setup throws, the exception is still sent once, without
            // comment, e-mail or quit. A failure from the first capture itself sends it a second
            // time.
            SentrySdk.CaptureException(exception);
        }
    }

    /// <summary>
    /// Checks if a Sentry event was manually captured by our application
    /// </summary>
    public static bool IsManuallyCapturedException(SentryEvent sentryEvent)
    {
        // Both the key and the exact value "true" are required. Other values, such as "True", do
        // not count.
        return sentryEvent.Tags.ContainsKey(ManualCaptureTag) && 
               sentryEvent.Tags[ManualCaptureTag] == "true";
    }

    /// <summary>
    /// Checks if exception is a known recoverable exception type that we can safely ignore
    /// </summary>
    public static bool IsRecoverableExceptionType(Exception exception)
    {
        if (exception == null) return false;

        // Subclasses match too, so every IOException subtype and ArgumentNullException are covered
        // by the broader entries.
        return exception is IndexOutOfRangeException or
                            ArgumentOutOfRangeException or
                            KeyNotFoundException or
                            NullReferenceException or
                            InvalidOperationException or
                            ArgumentException or
                            FormatException or
                            InvalidCastException or
                            OverflowException or
                            System.IO.FileNotFoundException or
                            System.IO.DirectoryNotFoundException or
                            UnauthorizedAccessException or
                            System.IO.IOException or
                            System.Net.Http.HttpRequestException or
                            TimeoutException or
                            System.Threading.Tasks.TaskCanceledException or
                            NotSupportedException or
                            NotImplementedException;
    }

    /// <summary>
    /// Handles a Sentry event for crash reporting with whitelist userfeedback popup
    /// Allows users to optionally ignore recoverable exceptions
    /// </summary>
    public static async Task<SentryEvent> HandleCrashWithDialog(SentryEvent sentryEvent)
    {
        try
        {
            var app = Application.Current;
            // Only the first window's page is checked. With no app or no page, the event is
            // returned unchanged and no popup is shown.
            var mainPage = app?.Windows.FirstOrDefault()?.Page;

            if (mainPage == null)
            {
                return sentryEvent;
            }

            // Check if this is a manually captured exception or a known recoverable type
            var canIgnore = IsManuallyCapturedException(sentryEvent) || IsRecoverableExceptionType(GetExceptionFromEvent(sentryEvent));

            // Show popup on main thread with ignore button if applicable
            var result = await MainThread.InvokeOnMainThreadAsync<CrashReportResult>(async () =>
                await CrashReportPopup.ShowCrashReportAsync(GetExceptionFromEvent(sentryEvent) ?? new Exception("Unknown error"), canIgnore));

            // Add user feedback to the Sentry event
            if (!string.IsNullOrEmpty(result.UserComment))
            {
                sentryEvent.SetTag(UserCommentTag, result.UserComment);
                sentryEvent.SetExtra("user_comment_full", result.UserComment);
            }

            if (!string.IsNullOrEmpty(result.UserEmail))
            {
                sentryEvent.User.Email = result.UserEmail;
            }

            // If user chose ignore, tag the event accordingly
            if (!result.ShouldExit)
            {
                // Ignoring only adds a tag, and the event is still returned and sent.
                sentryEvent.SetTag("user_action", "ignored");
                return sentryEvent;
            }

            // Exiting quits on the main thread once the event is returned, so it is still sent
            // on the way out.
            MainThread.BeginInvokeOnMainThread(() => Application.Current?.Quit());
            return sentryEvent;
        }
        catch (Exception)
        {
            // If popup fails, just send the event
        }

        return sentryEvent;
    }

    /// <summary>
    /// Extracts the exception from a Sentry event
    /// </summary>
    private static Exception? GetExceptionFromEvent(SentryEvent sentryEvent)
    {
        return sentryEvent.Exception;
    }
}
