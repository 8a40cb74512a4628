using CommunityToolkit.Maui.Extensions;
using ObnoZa.Lib;
using ObnoZa.Model.DataModel;
using ObnoZa.Model.Enum;
using ObnoZa.Pages;
using ObnoZa.Popups;
using ObnoZa.Services;
using ObnoZa.Utils;
using ObnoZa.Utils.Analytics;

namespace ObnoZa;

public partial class AppShell : Shell
{
	// One USB scan for the whole run: a recreated shell takes over the same one.
	private static readonly ObnoZaManager SharedManager = new();
	private static readonly HashSet<string> Connecting = [];
	private static bool _started;
	// The routes whose pages act on one device, taken from their "port" query.
	private static readonly string[] DeviceRoutes = ["OnlineGallery", "LED", "Affirmations", "Designs", "Integrations"];

	private DeviceModel? _selectedDevice;

	public AppShell()
	{
		InitializeComponent();
		BindingContext = this;

		Routing.RegisterRoute("DeviceSetup", typeof(DeviceSetupPage));
		Routing.RegisterRoute("DesignsEdit", typeof(DesignsEditPage));
		Routing.RegisterRoute("DeveloperLogs", typeof(DeveloperLogsPage));
		Routing.RegisterRoute("QrCodeSetup", typeof(QrCodeSetupPage));
		Routing.RegisterRoute("PluginConfig", typeof(PluginConfigPage));
		Routing.RegisterRoute("PluginInteraction", typeof(PluginInteractionPage));
		Routing.RegisterRoute("WifiSetup", typeof(WifiSetupPage));
		Routing.RegisterRoute("SharedDeviceSetup", typeof(SharedDeviceSetupPage));
		Routing.RegisterRoute("ManualDeviceSetup", typeof(ManualDeviceSetupPage));
		Routing.RegisterRoute("DeviceSettings", typeof(DeviceSettings));
		Routing.RegisterRoute("WiFiSettings", typeof(WiFiSettingsPage));

		SelectedDevice = UserSettings.Instance.DeviceList.FirstOrDefault(d => d.Connected) ?? UserSettings.Instance.DeviceList.FirstOrDefault();

		if (!_started)
		{
			_started = true;
			SharedManager.FoundObnoZaDevicesDetailed += OnFoundObnoZaDevices;
			SharedManager.Start();
			DeviceStatusService.Instance.Start();
		}
	}

	public ObnoZaManager ObnoZaManager => SharedManager;

	public DeviceModel? SelectedDevice
	{
		get => _selectedDevice;
		set
		{
			_selectedDevice = value;
			OnPropertyChanged();
			// The open page acts on the chosen device at once; the others lose their port and take
			// the chosen one when they are gone to again.
			foreach (var page in DevicePages())
				HandPort(page, page == CurrentPage ? value?.Key : null);
		}
	}

	/// <summary>Set by the set-up pages while the device's own Wi-Fi takes the network away.</summary>
	public bool SuppressOfflineBanner { get; set; }

	public async Task EnsureCloudSyncSubscriptionAsync(string deviceId)
	{
		DeviceStatusService.Instance.Start();
		await DeviceStatusService.Instance.SubscribeToDeviceAsync(deviceId);
	}

	public Task NavigateAfterDeviceAddedAsync(bool ownerCanManage) =>
		GoToAsync(SelectedDevice == null ? "//Designs" : $"//Designs?port={Uri.EscapeDataString(SelectedDevice.Key)}");

	public Task OpenDesignsForDeviceAsync(DeviceModel device)
	{
		SelectedDevice = device;
		return GoToAsync($"//Designs?port={Uri.EscapeDataString(device.Key)}");
	}

	/// <summary>Keeps the selection on a device that is still in the list.</summary>
	public void RefreshDeviceList()
	{
		if (SelectedDevice == null || !UserSettings.Instance.DeviceList.Contains(SelectedDevice))
			SelectedDevice = UserSettings.Instance.DeviceList.FirstOrDefault();
	}

	protected override void OnNavigated(ShellNavigatedEventArgs args)
	{
		base.OnNavigated(args);
		AnalyticsClient.Instance.FireAndForgetVisitRoute(args.Current.Location.OriginalString);
		// Gone to without a port (the menu, GoToAsync("//Designs")), a device page takes the header's device.
		if (SelectedDevice != null && DevicePages().Contains(CurrentPage) && CurrentPage.GetType().GetProperty("Port")!.GetValue(CurrentPage) == null)
			HandPort(CurrentPage, SelectedDevice.Key);
	}

	/// <summary>
	/// Sets a device page's port; a shown page disappears and appears again around it, so that it
	/// lets go of the old device and takes up the new one as when it is opened.
	/// </summary>
	private void HandPort(Page page, string? port)
	{
		var shown = page == CurrentPage;
		if (shown)
			((IPageController)page).SendDisappearing();
		page.GetType().GetProperty("Port")!.SetValue(page, port);
		if (shown)
			((IPageController)page).SendAppearing();
	}

	/// <summary>The pages made so far of the routes that act on one device.</summary>
	private IEnumerable<Page> DevicePages() =>
		Items.SelectMany(i => i.Items).SelectMany(s => s.Items).Where(c => DeviceRoutes.Contains(c.Route))
			.Select(c => ((IShellContentController)c).Page).OfType<Page>();

	/// <summary>
	/// A device the scan finds in normal mode is connected and listed as a USB device keyed by its
	/// port; a listed USB device whose port is gone is marked disconnected.
	/// </summary>
	private static void OnFoundObnoZaDevices(object? sender, List<ObnoZaDeviceInfo> found)
	{
		MainThread.BeginInvokeOnMainThread(async () =>
		{
			var settings = UserSettings.Instance;
			foreach (var model in settings.DeviceList.Where(d => d.ConnectionType == ConnectionTypeEnum.USB && d.IsDeviceConnected
				&& !found.Any(f => f.PortName == d.Key)).ToList())
			{
				model.SerialDevice = null;
				model.Connected = false;
			}

			foreach (var info in found.Where(f => f.Mode == ObnoZaDeviceMode.Normal))
			{
				var model = settings.GetDeviceModel(info.PortName);
				if (model?.IsDeviceConnected == true || !Connecting.Add(info.PortName))
					continue;
				var device = new ObnoZaDevice(info.PortName);
				var connected = await device.ConnectAsync();
				Connecting.Remove(info.PortName);
				if (!connected)
					continue;
				if (model == null)
				{
					model = new DeviceModel(info.PortName, DeviceEnum.ObnoZaDevice, device.DeviceName ?? info.PortName, null, ConnectionTypeEnum.USB, "obnoza_device.png");
					settings.DeviceList.Add(model);
				}
				model.SerialDevice = device;
				model.Connected = true;
				settings.SaveDeviceList();
				if (Current is AppShell shell && shell.SelectedDevice == null)
					shell.SelectedDevice = model;
			}
		});
	}

	private async void OnSelectDeviceTapped(object? sender, TappedEventArgs e)
	{
		var popup = new DeviceNavPopup(UserSettings.Instance.DeviceList);
		popup.SelectedDeviceModel += (_, device) => SelectedDevice = device;
		await CurrentPage.ShowPopupAsync(popup);
	}

	private async void OnPreviewDeviceClicked(object? sender, EventArgs e)
	{
		if (SelectedDevice != null)
			await CurrentPage.ShowPopupAsync(new DevicePreviewPopup(SelectedDevice));
	}
}
