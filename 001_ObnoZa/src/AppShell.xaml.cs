using ObnoZa.Pages;
using ObnoZa.Utils.Analytics;

namespace ObnoZa;

public partial class AppShell : Shell
{
	public AppShell()
	{
		InitializeComponent();

		Routing.RegisterRoute("DeviceSetup", typeof(DeviceSetupPage));
		Routing.RegisterRoute("DeveloperLogs", typeof(DeveloperLogsPage));
	}

	protected override void OnNavigated(ShellNavigatedEventArgs args)
	{
		base.OnNavigated(args);
		AnalyticsClient.Instance.FireAndForgetVisitRoute(args.Current.Location.OriginalString);
	}
}
