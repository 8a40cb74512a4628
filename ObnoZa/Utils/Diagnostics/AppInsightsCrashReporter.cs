/*
 * Sends crash records saved on disk to Application Insights and also reports single exceptions
 * straight away. The constructor builds one TelemetryClient from the connection string and stamps
 * it with the logger's session id, the device and the app version. CheckAndSendCrashLogsAsync
 * checks connectivity, loads the saved records from CrashLogger, turns each into exception
 * telemetry and clears the files only when sending reports success. LogExceptionDirectly skips the
 * file step and tracks a live exception.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;

namespace ObnoZa.Utils.Diagnostics;

public class AppInsightsCrashReporter
{
    private readonly CrashLogger _crashLogger;
    private readonly IConnectivityService _connectivityService;
    private readonly TelemetryClient _telemetryClient;
    /// <summary>
    /// Guard flag that makes CheckAndSendCrashLogsAsync return at once while an earlier call is
    /// still running; the finally block resets it on every exit path.
    /// </summary>
    private bool _isSendingCrashLogs = false;

    public AppInsightsCrashReporter(
        CrashLogger crashLogger,
        IConnectivityService connectivityService,
        string connectionString)
    {
        _crashLogger = crashLogger;
        _connectivityService = connectivityService;

        var telemetryConfig = new TelemetryConfiguration
        {
            ConnectionString = connectionString
        };

        _telemetryClient = new TelemetryClient(telemetryConfig);
        // Context values apply to every item this client tracks, including records from an earlier
        // run, so each record's own session, device and version travel separately as properties in
        // SendCrashLogsAsync.
        _telemetryClient.Context.Session.Id = crashLogger.SessionId;
        _telemetryClient.Context.Device.OperatingSystem = DeviceInfo.Platform.ToString();
        _telemetryClient.Context.Device.Model = DeviceInfo.Model;
        _telemetryClient.Context.Component.Version = AppInfo.VersionString;
    }

    public async Task CheckAndSendCrashLogsAsync()
    {
        if (_isSendingCrashLogs) return;
        _isSendingCrashLogs = true;

        try
        {
            // With no internet the records stay on disk for a later call.
            if (!await _connectivityService.HasInternetConnectionAsync())
            {
                return;
            }

            var crashLogs = await _crashLogger.GetCrashLogsAsync();
            if (crashLogs.Count == 0)
            {
                return;
            }

            // Files are cleared only after a true result, so a throw while building or tracking
            // telemetry leaves them for the next attempt.
            var success = await SendCrashLogsAsync(crashLogs);
            if (success)
            {
                _crashLogger.ClearCrashLogs();
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            _isSendingCrashLogs = false;
        }
    }

    /// <summary>
    /// Builds the telemetry from the stored strings rather than from an Exception object, since
    /// only text is kept on disk; returns a completed task, true once every record is tracked and
    /// the client flushed, false if any step throws.
    /// </summary>
    private Task<bool> SendCrashLogsAsync(List<CrashInfo> crashLogs)
    {
        try
        {
            foreach (var log in crashLogs)
            {
                // Создаем стандартный exception информацию
                var exceptionInfo = new ExceptionDetailsInfo(
                    id: 1,
                    outerId: 0,
                    typeName: log.TypeName ?? "Unknown Exception Type",
                    message: log.Message ?? "Unknown Exception",
                    hasFullStack: !string.IsNullOrEmpty(log.StackTrace),
                    stack: log.StackTrace ?? string.Empty,
                    parsedStack: new List<StackFrame>()
                );

                // Создаем exception telemetry c правильным конструктором
                var telemetry = new ExceptionTelemetry(
                    new List<ExceptionDetailsInfo> { exceptionInfo },
                    SeverityLevel.Critical,
                    null,
                    new Dictionary<string, string>
                    {
                        ["SessionId"] = log.SessionId ?? "unknown-session",
                        ["DeviceModel"] = log.DeviceModel ?? "unknown-device",
                        ["Platform"] = log.Platform ?? "unknown-platform",
                        ["AppVersion"] = log.AppVersion ?? "unknown-version"
                    },
                    new Dictionary<string, double>()
                )
                {
                    // Keeps the crash time from the record instead of the time of sending.
                    Timestamp = log.Timestamp
                };

                // Отправляем напрямую
                _telemetryClient.TrackException(telemetry);
            }

            // Flush сразу после отправки всех логов
            _telemetryClient.Flush();

            return Task.FromResult(true);
        }
        catch (Exception)
        {
            return Task.FromResult(false);
        }
    }

    // Метод для прямого логирования ошибок без CrashLogger
    public void LogExceptionDirectly(Exception ex)
    {
        try
        {
            // Flushing after each exception sends it at once rather than leaving it in the
            // client's buffer.
            _telemetryClient.TrackException(ex);
            _telemetryClient.Flush();
        }
        catch (Exception)
        {
            // Игнорируем ошибки
        }
    }
}
