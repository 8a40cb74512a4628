/*
 * Registers crash logging in a MAUI app's services and hooks process-wide handlers for unhandled
 * exceptions and unobserved task exceptions. Both public methods share ConfigureBasicCrashLogging.
 * The Application Insights variant first rejects an empty connection string, then also registers
 * the reporter and starts a background send of saved crash files. The handlers route each
 * exception through LogException, which writes a file and, when a reporter exists, tracks it at
 * once.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.LifecycleEvents;
using Microsoft.Maui.Storage;

namespace ObnoZa.Utils.Diagnostics;

public static class MauiAppBuilderExtensions
{
    public static MauiAppBuilder AddCrashLogging(this MauiAppBuilder builder)
    {
        return ConfigureBasicCrashLogging(builder, null);
    }

    public static MauiAppBuilder AddCrashLoggingWithAppInsights(
        this MauiAppBuilder builder, string appInsightsConnectionString)
    {
        if (string.IsNullOrEmpty(appInsightsConnectionString))
        {
            throw new ArgumentException("Application Insights connection string cannot be null or empty", 
                nameof(appInsightsConnectionString));
        }
        
        return ConfigureBasicCrashLogging(builder, appInsightsConnectionString);
    }
    
    private static MauiAppBuilder ConfigureBasicCrashLogging(
        MauiAppBuilder builder, string appInsightsConnectionString)
    {
        // Register services
        builder.Services.AddSingleton<IConnectivityService, ConnectivityService>();
        // A singleton rooted at MAUI's cache directory, the same CrashLogs folder that
        // LogEarlyExceptionStatic uses by default.
        builder.Services.AddSingleton<CrashLogger>(sp => new CrashLogger(FileSystem.CacheDirectory));
        
        // The reporter is registered only when a connection string is given, so after
        // AddCrashLogging the GetService lookups for it return null.
        if (!string.IsNullOrEmpty(appInsightsConnectionString))
        {
            builder.Services.AddSingleton<AppInsightsCrashReporter>(sp => 
                new AppInsightsCrashReporter(
                    sp.GetRequiredService<CrashLogger>(),
                    sp.GetRequiredService<IConnectivityService>(),
                    appInsightsConnectionString
                )
            );
        }

        // This provider is built during setup and captured by the handlers below, which resolve
        // services from it.
        var serviceProvider = builder.Services.BuildServiceProvider();
        
        // Explicitly initialize CrashLogger to ensure it's available
        serviceProvider.GetRequiredService<CrashLogger>();

        // ExceptionObject is typed object, so a value that is not an Exception becomes null
        // through the as cast, and LogException ignores it.
        AppDomain.CurrentDomain.UnhandledException += (sender, e) => 
        {
            LogException(serviceProvider, e.ExceptionObject as Exception);
        };

        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (sender, e) => 
        {
            LogException(serviceProvider, e.Exception);
        };

        builder.ConfigureLifecycleEvents(events =>
        {
        });

        // Crash logs saved at an earlier run are sent now.
        CheckForCrashReports(serviceProvider, appInsightsConnectionString);

        return builder;
    }    
    private static void LogException(IServiceProvider services, Exception ex)
    {
        if (ex == null) return;

        var logger = services.GetRequiredService<CrashLogger>();
        logger.LogException(ex);

        // Also send immediately when a reporter is registered
        var appInsightsReporter = services.GetService<AppInsightsCrashReporter>();
        if (appInsightsReporter != null)
        {
            appInsightsReporter.LogExceptionDirectly(ex);
        }
    }

    private static void CheckForCrashReports(IServiceProvider services, string appInsightsConnectionString)
    {
        if (string.IsNullOrEmpty(appInsightsConnectionString)) return;

        // Runs on the thread pool and is not awaited, so setup returns without waiting on the
        // connectivity check or the network; every failure inside is swallowed.
        _ = System.Threading.Tasks.Task.Run(async () => 
        {
            try 
            {
                var appInsightsReporter = services.GetService<AppInsightsCrashReporter>();
                if (appInsightsReporter != null)
                {
                    await appInsightsReporter.CheckAndSendCrashLogsAsync();
                }
            }
            catch 
            {
                // Suppress startup exceptions in crash reporter
            }
        });
    }
}
