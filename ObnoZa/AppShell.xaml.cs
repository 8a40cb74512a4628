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

public partial class AppShell : Shell, IQueryAttributable
{
	// One USB scan for the whole run: a recreated shell takes over the same one.
	private static readonly ObnoZaManager SharedManager = new();
	private static readonly HashSet<string> Connecting = [];
	private static bool _started;

	private DeviceModel? _selectedDevice;
	private bool _portGiven;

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
		foreach (var content in Items.SelectMany(i => i.Items).SelectMany(s => s.Items))
			content.Appearing += OnContentAppearing;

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
			HandPort(value);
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

	protected override void OnNavigating(ShellNavigatingEventArgs args)
	{
		base.OnNavigating(args);
		_portGiven = args.Target.Location.OriginalString.Contains("port=");
	}

	/// <summary>
	/// Shell hands each ShellContent's query to its BindingContext, this shell, before the page:
	/// a port passed with GoToAsync(route, parameters) comes as one-time parameters. The menu
	/// instead hands a page the query it was last opened with again.
	/// </summary>
	void IQueryAttributable.ApplyQueryAttributes(IDictionary<string, object> query) =>
		_portGiven |= query is ShellNavigationQueryParameters && query.ContainsKey("port");

	protected override void OnNavigated(ShellNavigatedEventArgs args)
	{
		base.OnNavigated(args);
		AnalyticsClient.Instance.FireAndForgetVisitRoute(args.Current.Location.OriginalString);
		// Gone to again without a port while it shows, the page acts on the header's device too.
		if (!_portGiven)
			HandPort(SelectedDevice);
	}

	/// <summary>
	/// A page gone to without a port takes the header's device as its port before it appears, so
	/// that it appears once, as when it is opened with one.
	/// </summary>
	private void OnContentAppearing(object? sender, EventArgs e)
	{
		var page = ((IShellContentController)sender!).Page;
		var port = PortOf(page);
		if (!_portGiven && SelectedDevice != null && port != null && !Equals(port.GetValue(page), SelectedDevice.Key))
			port.SetValue(page, SelectedDevice.Key);
	}

	/// <summary>The page's port, when the page acts on one device.</summary>
	private static System.Reflection.PropertyInfo? PortOf(Page? page) =>
		page is OnlineGalleryPage or LedPage or AffirmationsOverviewPage or DesignsOverviewPage or PluginsPage
			? page.GetType().GetProperty("Port")
			: null;

	/// <summary>
	/// Gives the open page, when it acts on one device, this device's key as its port. The page
	/// disappears and appears again around it, so that it lets go of its old device and takes up
	/// the new one as when it is opened.
	/// </summary>
	private void HandPort(DeviceModel? device)
	{
		var port = PortOf(CurrentPage);
		if (device == null || port == null || Equals(port.GetValue(CurrentPage), device.Key))
			return;
		((IPageController)CurrentPage).SendDisappearing();
		port.SetValue(CurrentPage, device.Key);
		((IPageController)CurrentPage).SendAppearing();
	}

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
