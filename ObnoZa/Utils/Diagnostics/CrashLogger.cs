/*
 * Writes exceptions as JSON .crashlog files into a CrashLogs folder, reads them back and deletes
 * them. An instance fixes one session id and its folder at construction; LogException writes one
 * file per exception, GetCrashLogsAsync loads every readable file, and ClearCrashLogs removes
 * them. Two static entry points serve code that has no instance: LogExceptionStatic looks up the
 * registered logger through the running app's services and otherwise falls back to
 * LogEarlyExceptionStatic, which writes to a CrashLogs folder directly. Each method swallows its
 * own failures, so logging never throws to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;

namespace ObnoZa.Utils.Diagnostics;

public class CrashLogger
{
    private readonly string _crashLogDirectory;
    private const string CrashLogExtension = ".crashlog";
    
    public string SessionId { get; }

    public CrashLogger(string cacheDirectory)
    {
        // A new GUID per instance, so every record written by one logger carries the same session
        // id.
        SessionId = Guid.NewGuid().ToString();
        _crashLogDirectory = Path.Combine(cacheDirectory, "CrashLogs");
        
        EnsureDirectoryExists();
    }

    private void EnsureDirectoryExists()
    {
        if (!Directory.Exists(_crashLogDirectory))
        {
            Directory.CreateDirectory(_crashLogDirectory);
        }
    }

    public void LogException(Exception ex)
    {
        try
        {
            var crashInfo = new CrashInfo
            {
                Message = ex.Message,
                StackTrace = ex.StackTrace,
                TypeName = ex.GetType().FullName,
                InnerException = ex.InnerException?.Message,
                Timestamp = DateTimeOffset.UtcNow,
                SessionId = SessionId
            };

            // A fresh GUID file name per record means records never overwrite each other, even for
            // several crashes in the same instant.
            var logFilePath = Path.Combine(_crashLogDirectory, $"{Guid.NewGuid()}{CrashLogExtension}");
            // The JsonPropertyName names on CrashInfo are used both here and when
            // GetCrashLogsAsync reads the file back.
            var json = JsonSerializer.Serialize(crashInfo, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(logFilePath, json);
        }
        catch
        {
            // Ignore exceptions in the crash logger
        }
    }

    public async Task<List<CrashInfo>> GetCrashLogsAsync()
    {
        var logs = new List<CrashInfo>();
        try
        {
            // Only files ending in .crashlog are read. If the folder is missing, GetFiles throws
            // and the outer catch returns the empty list.
            var logFiles = Directory.GetFiles(_crashLogDirectory, $"*{CrashLogExtension}");
            foreach (var logFile in logFiles)
            {
                try
                {
                    var json = await File.ReadAllTextAsync(logFile);
                    // A file holding the JSON literal null yields null and is skipped; unreadable
                    // or malformed files throw into the inner catch, so one bad file does not drop
                    // the rest.
                    var crashInfo = JsonSerializer.Deserialize<CrashInfo>(json);
                    if (crashInfo != null)
                    {
                        logs.Add(crashInfo);
                    }
                }
                catch
                {
                    // Skip corrupt log files
                }
            }
        }
        catch
        {
            // Return empty list if cannot read directory
        }
        return logs;
    }

    public void ClearCrashLogs()
    {
        try
        {
            // Each delete runs in its own try, so one locked file does not stop removal of the
            // others.
            var logFiles = Directory.GetFiles(_crashLogDirectory, $"*{CrashLogExtension}");
            foreach (var logFile in logFiles)
            {
                try
                {
                    File.Delete(logFile);
                }
                catch
                {
                    // Ignore errors for individual files
                }
            }
        }
        catch
        {
            // Ignore if directory doesn't exist or can't be accessed
        }
    }

    // Статический метод для логирования ошибок на ранней стадии 
    public static void LogEarlyExceptionStatic(Exception ex, string fallbackDirectory = null)
    {
        // Works with no instance and no DI container. The folder is the given directory if one is
        // passed, else CrashLogs under MAUI's cache directory, else CrashLogs under
        // LocalApplicationData when reading the cache path throws.
        try
        {
            string crashLogDir;
            if (!string.IsNullOrEmpty(fallbackDirectory))
            {
                crashLogDir = fallbackDirectory;
            }
            else
            {
                try 
                {
                    crashLogDir = Path.Combine(FileSystem.CacheDirectory, "CrashLogs");
                }
                catch
                {
                    crashLogDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CrashLogs");
                }
            }

            if (!Directory.Exists(crashLogDir))
            {
                // Created here because no constructor has run to create it.
                Directory.CreateDirectory(crashLogDir);
            }

            // The session id gets an early_ prefix and a new GUID per call, so each early record
            // has its own session and is told apart from records written by an instance.
            var crashInfo = new CrashInfo
            {
                Message = ex.Message,
                StackTrace = ex.StackTrace,
                TypeName = ex.GetType().FullName,
                InnerException = ex.InnerException?.Message,
                Timestamp = DateTimeOffset.UtcNow,
                SessionId = "early_" + Guid.NewGuid().ToString()
            };

            var logFilePath = Path.Combine(crashLogDir, $"{Guid.NewGuid()}{CrashLogExtension}");
            var json = JsonSerializer.Serialize(crashInfo, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(logFilePath, json);
        }
        catch
        {
            // Last resort - ignore if we can't log the early crash
        }
    }

    // Статический метод для логирования исключений из любого места в коде
    public static void LogExceptionStatic(Exception ex)
    {
        try
        {
            // Попытка получить глобальный экземпляр CrashLogger через DI
            if (Application.Current?.Handler?.MauiContext != null)
            {
                // Resolving through the app's services works only once the application has a
                // handler with a MAUI context; before that the code falls through to the direct
                // file write.
                var services = Application.Current.Handler.MauiContext.Services;
                var crashLogger = services.GetService<CrashLogger>();
                
                if (crashLogger != null)
                {
                    crashLogger.LogException(ex);
                    
                    // Пытаемся также сразу отправить ошибки, если возможно
                    var appInsightsReporter = services.GetService<AppInsightsCrashReporter>();
                    // When a reporter is registered, the exception is also tracked at once, while
                    // its file stays on disk for a later batch send.
                    appInsightsReporter?.LogExceptionDirectly(ex);
                    
                    return;
                }
            }
            
            // Если не удалось получить через DI, пишем напрямую в файл
            LogEarlyExceptionStatic(ex);
        }
        catch
        {
            // В случае ошибки, пробуем записать напрямую
            try
            {
                // Any throw above, including one from the service lookup, ends here, so the
                // exception still gets a file.
                LogEarlyExceptionStatic(ex);
            }
            catch
            {
                // Игнорируем ошибки при логировании ошибок
            }
        }
    }
}
