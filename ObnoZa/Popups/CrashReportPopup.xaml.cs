/*
 * Shows a crash popup with an exception's formatted details, where the user can copy them, add a
 * comment and email, and choose to continue or exit. ShowCrashReportAsync builds the popup, shows
 * it on the first window's page and waits for it to close. The Ignore and Exit handlers store a
 * CrashReportResult in Result before closing, and the caller gets that value back. If no choice is
 * recorded or showing fails, the result asks to exit.
 */
using CommunityToolkit.Maui.Views;
using Color = Microsoft.Maui.Graphics.Color;

namespace ObnoZa.Popups;

public partial class CrashReportPopup : Popup
    {
        /// <summary>
        /// Stays null until Ignore or Exit is clicked; ShowCrashReportAsync treats null as exit.
        /// </summary>
        public CrashReportResult? Result { get; private set; }

        public CrashReportPopup(Exception exception, bool canIgnore = false)
        {
            InitializeComponent();
            ErrorDetailsEditor.Text = FormatExceptionDetails(exception);
            // Without canIgnore, Exit is the only way to leave with a recorded choice.
            IgnoreButton.IsVisible = canIgnore;
            UserCommentEditor.Focus();
        }

        private string FormatExceptionDetails(Exception exception)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"Error: {exception.GetType().Name}");
            sb.AppendLine($"Message: {exception.Message}");
            sb.AppendLine();
            sb.AppendLine("Exception Stack Trace:");
            sb.AppendLine(exception.StackTrace ?? "No stack trace available");

            // Only one level of inner exception is written; deeper ones are left out.
            if (exception.InnerException != null)
            {
                sb.AppendLine();
                sb.AppendLine("Inner Exception:");
                sb.AppendLine($"{exception.InnerException.GetType().Name}: {exception.InnerException.Message}");
                if (!string.IsNullOrEmpty(exception.InnerException.StackTrace))
                {
                    sb.AppendLine(exception.InnerException.StackTrace);
                }
            }

            sb.AppendLine();
            sb.AppendLine("========================================");
            sb.AppendLine("Full Call Stack (shows event trigger):");
            // This stack is captured while formatting, so it shows the path that built the popup
            // rather than where the exception was thrown.
            sb.AppendLine(Environment.StackTrace);

            return sb.ToString();
        }

        private async void OnCopyErrorClicked(object? sender, EventArgs e)
        {
            await Clipboard.SetTextAsync(ErrorDetailsEditor.Text);
        }

        private async void OnIgnoreClicked(object? sender, EventArgs e)
        {
            Result = new CrashReportResult
            {
                ShouldExit = false,
                UserComment = UserCommentEditor.Text?.Trim() ?? "",
                UserEmail = EmailEntry.Text?.Trim() ?? ""
            };
            await CloseAsync();
        }

        private async void OnExitClicked(object? sender, EventArgs e)
        {
            Result = new CrashReportResult
            {
                ShouldExit = true,
                UserComment = UserCommentEditor.Text?.Trim() ?? "",
                UserEmail = EmailEntry.Text?.Trim() ?? ""
            };
            await CloseAsync();
        }

    public static async Task<CrashReportResult> ShowCrashReportAsync(Exception exception, bool canIgnore = false)
    {
        try
        {
            var popup = new CrashReportPopup(exception, canIgnore);

            // Get the main window's page to show the popup
            var mainPage = Application.Current?.Windows.FirstOrDefault()?.Page;
            if (mainPage != null)
            {
                await mainPage.ShowPopupAsync(popup);
                // Closing without pressing a button leaves Result null, which is reported as exit.
                return popup.Result ?? new CrashReportResult { ShouldExit = true };
            }
        }
        catch (Exception)
        {
            // If popup fails, default to exit
        }

        return new CrashReportResult { ShouldExit = true };
    }
}
