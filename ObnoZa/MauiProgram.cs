using CommunityToolkit.Maui;
using ObnoZa.Services;
using ObnoZa.Utils;
using ObnoZa.Utils.Diagnostics;
using SkiaSharp.Views.Maui.Controls.Hosting;

namespace ObnoZa;

public static class MauiProgram
{
	public static IServiceProvider Services { get; private set; } = null!;

	public static MauiApp CreateMauiApp()
	{
		// Sentry and Application Insights send only when they have an address (ApiConfig).
		if (ApiConfig.SentryDsn is { } dsn)
			SentrySdk.Init(options =>
			{
				options.Dsn = dsn;
				// The dialog waits for the main thread, so an event raised there is sent without it. So is
				// an unobserved task's: it crashed nothing, and the finalizer thread that raises it must not
				// wait, since the runtime needs that thread to end the process.
				options.SetBeforeSend((sentryEvent, _) =>
					MainThread.IsMainThread || sentryEvent.SentryExceptions?.Any(e => e.Mechanism?.Type == "UnobservedTaskException") == true
						? sentryEvent : SentryHelper.HandleCrashWithDialog(sentryEvent).GetAwaiter().GetResult());
			});

		var builder = MauiApp.CreateBuilder();
		builder
			.UseMauiApp<App>()
			.UseMauiCommunityToolkit()
			.UseSkiaSharp()
			.ConfigureFonts(fonts =>
			{
				fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
				fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemiBold");
				fonts.AddFont("OpenSans-Bold.ttf", "OpenSansBold");
			});
		if (ApiConfig.AppInsightsConnectionString is { } connectionString)
			builder.AddCrashLoggingWithAppInsights(connectionString);
		else
			builder.AddCrashLogging();
		// Created here, so the saved language applies before the first page is built.
		builder.Services.AddSingleton<ILocalizationService>(new LocalizationService());

		var app = builder.Build();
		Services = app.Services;
		return app;
	}
}
