using ObnoZa.Utils.Analytics;
using ObnoZa.Utils;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Networking;
using System.Threading;
using ObnoZa.Helpers;
using ObnoZa.Plugins;
using ObnoZa.Services;

namespace ObnoZa;

public partial class App : Application
{
	private DateTime? _sessionStartedAt;

	public static bool IsShuttingDown { get; set; }

	public static event Action ShellRecreated;

	public static void RecreateShell()
	{
		if (Application.Current == null)
			return;

		MainThread.BeginInvokeOnMainThread(() =>
		{
			// No window exists yet, or all are closed, so there is no page to replace.
			if (Application.Current.Windows.Count == 0) return;
			var window = Application.Current.Windows[0];
			window.Page = new AppShell();

			// Notify listeners that the Shell instance was replaced.
			ShellRecreated?.Invoke();
		});
	}

	public App()
	{
		var initSw = System.Diagnostics.Stopwatch.StartNew();

		AppDomain.CurrentDomain.UnhandledException += (_, args) =>
		{
			if (args.ExceptionObject is Exception ex)
				StartupCrashLogger.Log("AppDomain-Unhandled", ex);
		};

		TaskScheduler.UnobservedTaskException += (_, args) =>
		{
			StartupCrashLogger.Log("UnobservedTask", args.Exception);
			// Marking the exception observed means it is only logged and is not escalated by the
			// runtime.
			args.SetObserved();
		};

		try
		{
			var sw = System.Diagnostics.Stopwatch.StartNew();

			StartupCrashLogger.LogInfo("App", "InitializeComponent...");
			InitializeComponent();
			sw.Restart();

			StartupCrashLogger.LogInfo("App", "GetAppTheme...");
			UserAppTheme = UserSettings.GetAppTheme();

			// A transport that was already assigned is kept.
			if (ObnoZa.Services.DesignShareTransport.Current == null)
				ObnoZa.Services.DesignShareTransport.Current = new ObnoZa.Services.ObnoZaShareClient(ApiConfig.SharedDesignsBaseUrl);

			// Offload the I/O-heavy startup work to a background thread so the main
			// thread can proceed to CreateWindow/Shell rendering immediately.
			_ = Task.Run(async () =>
			{
				// Each step has its own catch, so a failure in one is swallowed and the later
				// steps still run in order.
				try { await BundledFileHelper.CopyBundledFiles().ConfigureAwait(false); } catch (Exception) { }

				try { UserSettings.Instance.ConvertTemplatesToDesigns(); } catch (Exception) { }

				try { await Task.Run(DefaultPluginsHelper.CopyDefaultPlugins).ConfigureAwait(false); } catch (Exception) { }
			});

			StartupCrashLogger.LogInfo("App", $"Constructor completed in {initSw.ElapsedMilliseconds}ms");
		}
		catch (Exception ex)
		{
			StartupCrashLogger.Log("App constructor", ex);
			// The exception is logged and then rethrown, so a failed constructor still stops
			// startup.
			throw;
		}

	}

	protected override Window CreateWindow(IActivationState activationState)
	{
        // Later activations reuse the existing window instead of opening another main window.
        if (Windows.Count > 0)
	        return Windows.First();

        var shellSw = System.Diagnostics.Stopwatch.StartNew();
        StartupCrashLogger.LogInfo("App", "Creating AppShell...");
		var window = new Window(new AppShell());

        if (DeviceInfo.Idiom == DeviceIdiom.Desktop)
        {
	        // Minimum size (prevents clipping)
	        window.MinimumWidth = 720;
	        window.MinimumHeight = 600;
        }

		window.Destroying += (_, _) =>
		{
			IsShuttingDown = true;
			// Close the floating preview window explicitly so it goes away
			// together with the main window.
			FloatingDevicePreviewService.Close();
			// Give the floating window a short moment to finish its own teardown.
			Thread.Sleep(1000);
		};

        return window;
	}

	protected override void OnSleep()
	{
		base.OnSleep();
		UserSettings.Instance.SaveAllSettings();
		EndSession();
        AnalyticsClient.Instance.FireAndForgetSendEvent("/", "application-sleeping");
	}

	protected override void OnResume()
	{
		base.OnResume();
		BeginSession();
		AppReviewService.RecordAppActive();
		AnalyticsClient.Instance.FireAndForgetSendEvent("/", "application-resumed");
	}

	protected override void OnStart()
	{
		base.OnStart();
		BeginSession();
		AppReviewService.RecordAppActive();

		AnalyticsClient.Instance.FireAndForgetSendProperty("/", new AppInitializedDto
		{
			AppVersion = AppInfo.VersionString,
			OsVersion = DeviceInfo.VersionString,
			Platform = DeviceInfo.Platform.ToString(),
			DeviceModel = DeviceInfo.Model,
			Manufacturer = DeviceInfo.Manufacturer
		});
		AnalyticsClient.Instance.FireAndForgetSendProperty("/", new DeveloperModeDto
		{
			DeveloperModeActive = UserSettings.IsDeveloperMode
		});
		AnalyticsClient.Instance.FireAndForgetSendEvent("/", "application-opened");
	}

	private void BeginSession()
	{
		_sessionStartedAt = DateTime.UtcNow;
	}

	private void EndSession()
	{
		if (_sessionStartedAt is not { } start)
			return;

		// Clearing the start makes a second EndSession without a BeginSession in between return
		// early, so one session is never reported twice.
		_sessionStartedAt = null;

		var lengthSeconds = (DateTime.UtcNow - start).TotalSeconds;
		// A zero or negative length, such as after the clock was set back, is dropped so it never
		// enters the retained lengths or the average.
		if (lengthSeconds <= 0)
			return;

		// Append this session; the average is computed over the retained
		// session lengths.
		var retained = UserSettings.AppendRecentSessionLength(lengthSeconds);
		var avgSeconds = retained.Average();

		AnalyticsClient.Instance.FireAndForgetSendProperty("/", new SessionInformationDto
		{
			AverageSessionLength = FormatThirtyMinBucket(avgSeconds),
			LastSessionLength = FormatExact(lengthSeconds),
		});
	}

	// Buckets the total-seconds value into the half-hour interval that
	// contains it, formatted as "X-Y" (e.g. "0-30min", "1h30min-2h") so the
	// dashboard doesn't accumulate a unique label per average value.
	private static string FormatThirtyMinBucket(double totalSeconds)
	{
		int totalMinutes = (int)(totalSeconds / 60.0);
		// Integer division floors to the half-hour start, so 95 minutes gives 90 and the label
		// "1h30min-2h". Exactly 30 minutes starts a new bucket: "30min-1h".
		int bucketLow = (totalMinutes / 30) * 30;
		int bucketHigh = bucketLow + 30;

		return FormatBoundary(bucketLow) + "-" + FormatBoundary(bucketHigh);
	}

	// Renders a half-hour boundary in the same Xh+Ymin scheme the rest of
	// the session timer uses, dropping either part when it's zero: 0 → "0",
	// 30 → "30min", 60 → "1h", 90 → "1h30min".
	private static string FormatBoundary(int totalMinutes)
	{
		if (totalMinutes == 0)
			return "0";

		int hours = totalMinutes / 60;
		int minutes = totalMinutes % 60;

		if (hours == 0) return $"{minutes}min";
		if (minutes == 0) return $"{hours}h";
		return $"{hours}h{minutes}min";
	}

	// Same formatting rules as the bucketed version above but without the
	// bucketing; a zero-length session is rendered as "0min".
	private static string FormatExact(double totalSeconds)
	{
		// This rounds to the nearest minute instead of truncating. Math.Round defaults to banker's
		// rounding, so 150 seconds (2.5) gives 2 and 90 seconds (1.5) gives 2. Anything under 30
		// seconds shows "0min".
		int totalMinutes = (int)Math.Round(totalSeconds / 60.0);
		if (totalMinutes == 0) return "0min";

		int hours = totalMinutes / 60;
		int minutes = totalMinutes % 60;

		if (hours == 0) return $"{minutes}min";
		if (minutes == 0) return $"{hours}h";
		return $"{hours}h{minutes}min";
	}
}
