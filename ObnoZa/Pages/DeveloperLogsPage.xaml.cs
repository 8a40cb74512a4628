using System.Diagnostics.CodeAnalysis;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using ObnoZa.Lib.Util;
using ObnoZa.Resources.Strings;
using ObnoZa.Utils;

namespace ObnoZa.Pages;

/// <summary>
/// Debug log viewer. Shows the device log or the startup log in a scroll view
/// and lets the user refresh, copy or clear the selected log.
/// </summary>
public partial class DeveloperLogsPage : ContentPage
{
    private LogSource _currentSource = LogSource.Device;

    public DeveloperLogsPage()
    {
        InitializeComponent();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // This reloads on every appearance and keeps the last selected tab.
        SelectSource(_currentSource);
    }

    /// <summary>
    /// Any source other than Startup maps to the device log.
    /// </summary>
    private string CurrentLogPath => _currentSource switch
    {
        LogSource.Startup => StartupCrashLogger.GetLogPath(),
        _ => FileLogger.LogFilePath
    };

    private void SelectSource(LogSource source)
    {
        _currentSource = source;

        // Visually mark the selected tab via opacity (there's no stock segmented-control element)
        DeviceLogTab.Opacity = source == LogSource.Device ? 1.0 : 0.5;
        StartupLogTab.Opacity = source == LogSource.Startup ? 1.0 : 0.5;

        // Clear is meaningful for both logs: rubbish entries make debugging harder.
        ClearButton.IsEnabled = true;

        LoadCurrentLog();
    }

    private void LoadCurrentLog()
    {
        var path = CurrentLogPath;
        LogPathLabel.Text = path;

        string content;
        try
        {
            // A missing log file is not an error. It reads as empty and shows the localized empty
            // placeholder.
            content = File.Exists(path) ? File.ReadAllText(path) : string.Empty;
        }
        catch (Exception ex)
        {
            // This text is not whitespace, so it replaces the log in the label and is what Copy
            // puts on the clipboard.
            content = $"<failed to read log: {ex.Message}>";
        }

        LogContentLabel.Text = string.IsNullOrWhiteSpace(content)
            ? AppResources.DevLogs_Empty
            : content;

        // Scroll to bottom - newest logs are at the end of the file
        Dispatcher.Dispatch(async () =>
        {
            // Dispatching defers the scroll until the label has been laid out with the new text.
            // Scrolling straight away would use the old content height.
            await LogScrollView.ScrollToAsync(LogContentLabel, ScrollToPosition.End, false);
        });
    }

    private void OnDeviceLogTabClicked(object sender, EventArgs e) => SelectSource(LogSource.Device);
    private void OnStartupLogTabClicked(object sender, EventArgs e) => SelectSource(LogSource.Startup);
    private void OnRefreshClicked(object sender, EventArgs e) => LoadCurrentLog();

    private async void OnCopyClicked(object sender, EventArgs e)
    {
        // This copies what the label shows, which may be the empty placeholder or the read error
        // rather than the file contents.
        await Clipboard.Default.SetTextAsync(LogContentLabel.Text ?? string.Empty);
        await DisplayAlertAsync(AppResources.Common_Success, AppResources.DevLogs_Copied, AppResources.Button_OK);
    }

    private void OnClearClicked(object sender, EventArgs e)
    {
        if (_currentSource == LogSource.Startup)
        {
            StartupCrashLogger.Clear();
        }
        else
        {
            FileLogger.Clear();
        }
        // Reload so the label reflects the cleared file.
        LoadCurrentLog();
    }

    private void BackImageButtonOnPressed(object sender, EventArgs e)
    {
        if (sender is ImageButton button)
        {
            // The handler runs on Pressed, so releasing the button here resets its pressed state
            // before navigating away.
            button.SendReleased();
        }
        Shell.Current.GoToAsync("..");
    }

    private enum LogSource
    {
        Device,
        Startup
    }
}
