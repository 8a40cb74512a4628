using ObnoZa.Cloud.Bridge;
using ObnoZa.Cloud.Proto;
using ObnoZa.Lib;
using ObnoZa.Lib.Util;
using ObnoZa.Model.DataModel;
using ObnoZa.Model.Enum;
using ObnoZa.Utils;
namespace ObnoZa.Services;

public class DeviceStatusService : IDisposable
{
	private readonly TimeSpan _checkInterval = TimeSpan.FromSeconds(5);
	/// <summary>
	/// One process-wide instance, created on first use of Instance.
	/// </summary>
	private static readonly Lazy<DeviceStatusService> _instance = new(() => new DeviceStatusService());
	private Timer? _statusCheckTimer;
	private bool _isRunning;
	private bool _isChecking;
	private static readonly string CloudBaseUrl = ApiConfig.CloudApiBaseUrl;
	private ObnoZaBridgeClient? _bridgeClient;
	/// <summary>
	/// Device ids the bridge has accepted a subscription for. Ids are compared without case, and
	/// the set is cleared on every Ready and on restart.
	/// </summary>
	private readonly HashSet<string> _bridgeSubscribed = new(StringComparer.OrdinalIgnoreCase);
	private volatile bool _bridgeReady;
	/// <summary>
	/// Replaced with a fresh signal whenever the bridge closes or restarts, so a waiter only wakes
	/// for a Ready that comes after it took its snapshot.
	/// </summary>
	private TaskCompletionSource<bool> _bridgeReadySignal = NewSignal();
	private readonly object _bridgeReadySignalLock = new();

	/// <summary>
	/// Continuations run asynchronously so TrySetResult, called while holding
	/// _bridgeReadySignalLock, never runs an awaiting sender's code inline under that lock.
	/// </summary>
	private static TaskCompletionSource<bool> NewSignal() =>
		new(TaskCreationOptions.RunContinuationsAsynchronously);

	// Prevents concurrent downloads for the same device — WebSocket and poll loop can
	// both detect a hash change simultaneously before either in-flight download completes.
	private readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte>
		_imageDownloadInFlight = new();

	// Most-recent reliable-image request per device. A dispatch whose entry has
	// been replaced by a newer request is abandoned.
	private readonly System.Collections.Concurrent.ConcurrentDictionary<string, string>
		_latestImageRequest = new(StringComparer.OrdinalIgnoreCase);

	// Same latest-wins guard for solid-color sends.
	private readonly System.Collections.Concurrent.ConcurrentDictionary<string, string>
		_latestLedRequest = new(StringComparer.OrdinalIgnoreCase);

	// Events
	public event EventHandler<DeviceStatusChangedEventArgs>? DeviceStatusChanged;
	public event EventHandler<WebSocketConnectionStateEventArgs>? WebSocketConnectionChanged;
	public event EventHandler<DeviceDownloadStateEventArgs>? DeviceDownloadStateChanged;
	public event EventHandler<DevicePictureShownEventArgs>? DevicePictureShown;
	public event EventHandler<CommandCreatedEventArgs>? CommandCreated;
	public event EventHandler<ImageUploadedEventArgs>? ImageUploaded;

	// Properties
	public bool IsWebSocketConnected => _bridgeReady;
	public static bool IsPlatformSupported => true;
	public static DeviceStatusService Instance => _instance.Value;

	public void Start()
	{
		if (_isRunning)
		{
			DeviceLog.WriteLine("DeviceStatusService already running");
			return;
		}

		if (!IsPlatformSupported)
		{
			DeviceLog.WriteLine("DeviceStatusService: Platform not supported (Windows/macOS use USB) - skipping start");
			return;
		}

		DeviceLog.WriteLine("DeviceStatusService starting...");
		_isRunning = true;

		Microsoft.Maui.Networking.Connectivity.Current.ConnectivityChanged += OnConnectivityChanged;

		// Start the realtime-bridge connection off the main thread
		_ = Task.Run(async () => await ConnectWebSocketAsync());

		// Polling is the fallback for when the bridge is down. Each tick is
		// skipped while _bridgeReady is set, so the healthy case does no polling.
		_statusCheckTimer = new Timer(CheckAllDevicesStatus, null, TimeSpan.Zero, _checkInterval);
		DeviceLog.WriteLine($"DeviceStatusService started (WebSocket primary, polling fallback every {_checkInterval.TotalSeconds} seconds)");
	}

	/// <summary>
	/// Opens the realtime bridge connection as a controller, using the controller
	/// key held in the secure key store.
	/// </summary>
	private async Task ConnectWebSocketAsync()
	{
		// An existing client is kept, so repeated calls do not open a second connection.
		// RestartBridgeAsync clears the field first.
		if (_bridgeClient != null) return;

		try
		{
			var store = new SecureBridgeKeyStore();
			var (controllerIdHex, signer) = await store.GetOrCreateControllerKeyAsync().ConfigureAwait(false);
			var label = Microsoft.Maui.Devices.DeviceInfo.Current.Name;

			var bridgeClient = ObnoZaBridgeClient.ForController(
				new Uri(ApiConfig.BridgeWsUrl),
				controllerIdHex,
				signer,
				label
			);

			bridgeClient.ConnectionChanged += OnBridgeConnectionChanged;
			bridgeClient.CommandUpdated += OnBridgeCommandUpdated;
			bridgeClient.DeviceStatusChanged += OnBridgeDeviceStatusChanged;
			bridgeClient.DeviceUpdated += OnBridgeDeviceUpdated;
			bridgeClient.EventReceived += OnBridgeEventReceived;

			_bridgeClient = bridgeClient;
			await bridgeClient.StartAsync().ConfigureAwait(false);
			// Substring(0, 8) needs an id of at least 8 characters; a shorter one throws and is
			// logged by the catch.
			DeviceLog.WriteLine($"Realtime bridge starting (controller {controllerIdHex.Substring(0, 8)}…)");
		}
		catch (Exception ex)
		{
			DeviceLog.WriteLine($"Realtime bridge setup failed: {ex.Message}");
		}
	}

	/// <summary>
	/// Tear down and rebuild the realtime bridge connection.
	/// Must not be called from inside a bridge event handler.
	/// </summary>
	public async Task RestartBridgeAsync()
	{
		if (!_isRunning)
		{
			DeviceLog.WriteLine("RestartBridge: service not running, skipping");
			return;
		}

		var oldClient = _bridgeClient;
		_bridgeClient = null;
		_bridgeReady = false;
		_bridgeSubscribed.Clear();
		// A new signal means senders that wait from now on need the rebuilt client's Ready, not an
		// old result that has already completed.
		lock (_bridgeReadySignalLock) { _bridgeReadySignal = NewSignal(); }

		if (oldClient != null)
		{
			try { await oldClient.DisposeAsync().ConfigureAwait(false); }
			catch (Exception ex) { DeviceLog.WriteLine($"RestartBridge: dispose failed: {ex.Message}"); }
		}

		DeviceLog.WriteLine("RestartBridge: reconnecting controller bridge");
		await ConnectWebSocketAsync().ConfigureAwait(false);
	}

	private void OnBridgeConnectionChanged(object? sender, BridgeConnectionEvent e)
	{
		// Written before the signal so a sender woken by TrySetResult already sees _bridgeReady
		// set.
		_bridgeReady = e.Ready;
		DeviceLog.WriteLine($"Realtime bridge: {(e.Ready ? "Ready" : $"Closed ({e.Reason})")}");

		// Wake any senders waiting for the bridge to finish its handshake.
		// Lock orders this against EnsureBridgeReadyAsync's snapshot
		// so the latest signal always observes the latest bridge state.
		lock (_bridgeReadySignalLock)
		{
			// On close the signal is swapped rather than left alone: a completed signal would let
			// later waiters through while the bridge is down.
			if (e.Ready) _bridgeReadySignal.TrySetResult(true);
			else _bridgeReadySignal = NewSignal();
		}

		if (e.Ready)
		{
			// Cleared so every device is subscribed again on the new session, not skipped as
			// already subscribed.
			_bridgeSubscribed.Clear();
			_ = Task.Run(SubscribeToAllDevicesAsync);
		}

		// Bubble up to UI subscribers on the main thread
		MainThread.BeginInvokeOnMainThread(() =>
			WebSocketConnectionChanged?.Invoke(this, new WebSocketConnectionStateEventArgs
			{
				IsConnected = e.Ready,
				Reason = e.Reason
			})
		);
	}

	private void OnBridgeCommandUpdated(object? sender, CommandUpdatedEvent e)
	{
		// Translate to the same shape OnCommandUpdated handles for the legacy WS path.
		OnCommandUpdated(this, new CommandUpdatedEventArgs(new CommandUpdatedData
		{
			CommandId = e.CommandId,
			DeviceId = e.DeviceId,
			Status = e.Status,
			Response = e.Response,
			Success = string.Equals(e.Status, "completed", StringComparison.OrdinalIgnoreCase)
		}));
	}

	private void OnBridgeDeviceStatusChanged(object? sender, DeviceStatusEvent e)
	{
		// Refresh local view of just that device.
		var device = UserSettings.Instance.DeviceList.FirstOrDefault(d => d.DeviceId == e.DeviceId);
		if (device == null) return;
		// Runs off the event thread because the status check makes an HTTP call.
		_ = Task.Run(async () => await CheckDeviceStatusAsync(device));
	}

	private void OnBridgeDeviceUpdated(object? sender, DeviceUpdatedEvent e)
	{
		var device = UserSettings.Instance.DeviceList.FirstOrDefault(d => d.DeviceId == e.DeviceId);
		if (device == null) return;
		MainThread.BeginInvokeOnMainThread(() =>
		{
			device.CloudTemperature = e.Temperature;
			_ = Task.Run(async () => await CheckDeviceStatusAsync(device));
		});
	}

	private void OnBridgeEventReceived(object? sender, DeviceEventCreatedEvent e)
	{
		DeviceLog.WriteLine($"Bridge event: {e.DeviceId} {e.EventType} {e.EventData}");
		OnDeviceEventCreated(this, new DeviceEventCreatedEventArgs(new DeviceEventData
		{
			DeviceId = e.DeviceId,
			EventType = e.EventType,
			EventData = e.EventData
		}));
	}

	/// <summary>
	/// Subscribe the controller to every cloud device on the bridge currently in
	/// our local UserSettings.DeviceList. Called after Ready:true.
	/// </summary>
	private async Task SubscribeToAllDevicesAsync()
	{
		// Only devices with an id that are cloud-connected or have cloud sync enabled are
		// subscribed. A failure for one device is logged and the rest still go ahead.
		if (_bridgeClient == null || !_bridgeReady) return;

		var ids = UserSettings.Instance.DeviceList
			.Where(d => !string.IsNullOrEmpty(d.DeviceId) && (d.ConnectionType == ConnectionTypeEnum.Cloud || d.CloudSyncEnabled))
			.ToList();

		foreach (var device in ids)
		{
			try
			{
				await _bridgeClient.SubscribeToDeviceAsync(device.DeviceId!).ConfigureAwait(false);
				_bridgeSubscribed.Add(device.DeviceId!);
				DeviceLog.WriteLine($"Bridge subscribed to device: {device.DeviceId}");
			}
			catch (Exception ex)
			{
				DeviceLog.WriteLine($"Bridge subscribe failed for {device.DeviceId}: {ex.Message}");
			}
		}
	}

	/// <summary>
	/// Subscribe the bridge to one device that was just registered.
	/// No-op if the bridge client doesn't exist yet or the device is already subscribed.
	/// </summary>
	public async Task SubscribeToDeviceAsync(string deviceId)
	{
		if (string.IsNullOrEmpty(deviceId)) return;
		if (_bridgeClient == null) return;
		// Skips ids already accepted on this session; a failed attempt is not recorded, so a later
		// call tries again.
		if (_bridgeSubscribed.Contains(deviceId)) return;

		try
		{
			await _bridgeClient.SubscribeToDeviceAsync(deviceId).ConfigureAwait(false);
			_bridgeSubscribed.Add(deviceId);
		}
		catch (Exception ex)
		{
			DeviceLog.WriteLine($"Bridge subscribe failed for {deviceId}: {ex.Message}");
		}
	}

	public bool IsBridgeReady => _bridgeClient != null && _bridgeReady;

	/// <summary>
	/// Wait up to <paramref name="timeout"/> for the bridge to finish its handshake
	/// (Ready signal).
	///
	/// We grab a TaskCompletionSource snapshot under _bridgeReadySignalLock and
	/// await its Task - OnBridgeConnectionChanged sets the signal on Ready:true.
	/// </summary>
	private async Task<ObnoZaBridgeClient> EnsureBridgeReadyAsync(TimeSpan timeout, System.Threading.CancellationToken ct)
	{
		// Fast path: no waiting needed if the bridge is already Ready.
		var current = _bridgeClient;
		if (current != null && _bridgeReady) return current;

		// Snapshot of the signal, taken under the same lock the
		// connection-changed handler uses to swap signals.
		TaskCompletionSource<bool> signal;
		ObnoZaBridgeClient? snapshot;
		lock (_bridgeReadySignalLock)
		{
			snapshot = _bridgeClient;
			// Checked again under the lock because a Ready can land between the fast path and
			// here; without this the snapshot could be a signal that is already stale.
			if (snapshot != null && _bridgeReady) return snapshot;
			signal = _bridgeReadySignal;
		}

		DeviceLog.WriteLine($"EnsureBridgeReady: waiting up to {timeout.TotalSeconds:0.#}s " +
			$"(client={(snapshot == null ? "null" : "set")}, flag={_bridgeReady})");

		// Linked to the caller's token so either the timeout or the caller can end the wait.
		using var cts = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(ct);
		cts.CancelAfter(timeout);
		try
		{
			// Only a timeout becomes InvalidOperationException. A cancel from the caller's own
			// token is not caught, so it reaches the caller as OperationCanceledException.
			await signal.Task.WaitAsync(cts.Token).ConfigureAwait(false);
		}
		catch (OperationCanceledException) when (cts.IsCancellationRequested && !ct.IsCancellationRequested)
		{
			throw new InvalidOperationException(
				$"Controller bridge did not become ready within {timeout.TotalSeconds:0.#}s. " +
				"Confirm DeviceStatusService.Start() was called and the device is paired as a controller for the target device.");
		}

		// The client is read again after the wait because RestartBridgeAsync or Stop can clear it
		// while the signal is pending.
		var bridge = _bridgeClient;
		if (bridge != null) return bridge;
		throw new InvalidOperationException("Bridge client disappeared while waiting for Ready signal.");
	}

	/// <summary>
	/// Send a DeviceCommand to a device through the cloud bridge.
	/// Returns the bridge's command id.
	/// </summary>
	public async Task<string> SendCommandAsync(string deviceId, DeviceCommand intent, System.Threading.CancellationToken ct = default)
	{
		var bridge = await EnsureBridgeReadyAsync(TimeSpan.FromSeconds(10), ct).ConfigureAwait(false);
		DeviceLog.WriteLine($"Bridge send → {deviceId} intent={intent.IntentCase}");
		var commandId = await bridge.RequestCommandAsync(deviceId, intent, ct: ct).ConfigureAwait(false);
		DeviceLog.WriteLine($"Bridge sent → {deviceId} cmd={commandId}");
		return commandId;
	}

	/// <summary>
	/// Convenience: send a raw AT command (wrapped as the `raw_at` intent).
	/// </summary>
	public Task<string> SendRawCommandAsync(string deviceId, string atText, System.Threading.CancellationToken ct = default)
	{
		// The text is sent as given; the device's reply comes back later as the command's
		// response.
		return SendCommandAsync(deviceId, new DeviceCommand { RawAtCommand = new RawAtCommand { Text = atText } }, ct);
	}

	/// <summary>
	/// Ask the device to display an image — routes through the cloud bridge.
	/// </summary>
	public Task<string> ShowPictureAsync(string deviceId, string fileName, System.Threading.CancellationToken ct = default)
	{
		return SendCommandAsync(deviceId, new DeviceCommand
		{
			SetImage = new SetImage { Image = new ImageRef { FileName = fileName } }
		}, ct);
	}

	/// <summary>
	/// Send an already-uploaded image to the device, wait for the bridge's
	/// per-command ack, and retry once when no ack arrives.
	///
	/// Each call registers itself under the per-device key in
	/// <see cref="_latestImageRequest"/> before dispatching; if a newer request
	/// replaces it, this call abandons and returns false.
	///
	/// Returns true only when the command was acked as completed.
	/// </summary>
	public async Task<bool> ShowPictureReliablyAsync(
		string deviceId,
		string fileName,
		TimeSpan? ackTimeout = null,
		System.Threading.CancellationToken ct = default)
	{
		// Empty input returns false without sending anything. The default wait for an ack is 12 s
		// per attempt.
		if (string.IsNullOrEmpty(deviceId) || string.IsNullOrEmpty(fileName)) return false;
		var timeout = ackTimeout ?? TimeSpan.FromSeconds(12);

		// Register as the latest active request for this device.
		_latestImageRequest[deviceId] = fileName;

		for (var attempt = 1; attempt <= 2; attempt++)
		{
			// Bail if a newer send has already taken over.
			if (!_latestImageRequest.TryGetValue(deviceId, out var current) ||
				!string.Equals(current, fileName, StringComparison.OrdinalIgnoreCase))
			{
				DeviceLog.WriteLine($"ShowPictureReliably: {fileName} superseded for {deviceId}, abandoning");
				return false;
			}

			string cmdId;
			try
			{
				cmdId = await ShowPictureAsync(deviceId, fileName, ct).ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				DeviceLog.WriteLine($"ShowPictureReliably: dispatch attempt {attempt} failed: {ex.Message}");
				if (attempt == 2) return false;
				continue;
			}

			// Wait for the bridge's per-command ack.
			var ack = await WaitForCommandAsync(cmdId, timeout, ct).ConfigureAwait(false);
			// Any ack ends the loop. A status other than "completed" returns false at once with no
			// retry; only a missing ack (null) leads to the second attempt.
			if (ack is { } result)
			{
				return string.Equals(result.status, "completed", StringComparison.OrdinalIgnoreCase);
			}

			DeviceLog.WriteLine($"ShowPictureReliably: {fileName} cmd {cmdId} unacknowledged within {timeout.TotalSeconds:0}s; {(attempt == 1 ? "retrying" : "giving up")}");
		}

		return false;
	}

	/// <summary>
	/// Solid-color analog of <see cref="ShowPictureReliablyAsync"/>.
	/// Same latest-wins / single-retry / await-ack pattern as the image path.
	/// </summary>
	public async Task<bool> SetSolidColorReliablyAsync(
		string deviceId,
		string colorHex,
		uint ledBits = 127,
		TimeSpan? ackTimeout = null,
		System.Threading.CancellationToken ct = default)
	{
		if (string.IsNullOrEmpty(deviceId) || string.IsNullOrEmpty(colorHex)) return false;
		var timeout = ackTimeout ?? TimeSpan.FromSeconds(12);

		// The LED mask is part of the key, so the same colour on other LEDs is a separate request.
		// For example, (127, "#FF0000") gives "127:FF0000", which matches "127:ff0000" because the
		// compare ignores case.
		var token = $"{ledBits}:{colorHex.TrimStart('#')}";
		_latestLedRequest[deviceId] = token;

		for (var attempt = 1; attempt <= 2; attempt++)
		{
			if (!_latestLedRequest.TryGetValue(deviceId, out var current) ||
				!string.Equals(current, token, StringComparison.OrdinalIgnoreCase))
			{
				DeviceLog.WriteLine($"SetSolidColorReliably: {token} superseded for {deviceId}, abandoning");
				return false;
			}

			string cmdId;
			try
			{
				cmdId = await SetSolidColorAsync(deviceId, colorHex, ledBits, ct).ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				DeviceLog.WriteLine($"SetSolidColorReliably: dispatch attempt {attempt} failed: {ex.Message}");
				if (attempt == 2) return false;
				continue;
			}

			var ack = await WaitForCommandAsync(cmdId, timeout, ct).ConfigureAwait(false);
			if (ack is { } result)
			{
				return string.Equals(result.status, "completed", StringComparison.OrdinalIgnoreCase);
			}

			DeviceLog.WriteLine($"SetSolidColorReliably: {token} cmd {cmdId} unacknowledged within {timeout.TotalSeconds:0}s; {(attempt == 1 ? "retrying" : "giving up")}");
		}

		return false;
	}

	/// <summary>
	/// Set a solid color on the device using the SetLedColor command.
	/// ledBits: bitmask for which LEDs to light (1-127; default 127 = all 7).
	/// colorHex: hex string without '#', e.g. "ff0000".
	/// </summary>
	public Task<string> SetSolidColorAsync(string deviceId, string colorHex, uint ledBits = 127, System.Threading.CancellationToken ct = default)
	{
		// Parsed as base 16: "ff0000" becomes 16711680. Non-hex text throws FormatException and
		// more than 8 hex digits throws OverflowException, both before anything is sent.
		var rgb = Convert.ToUInt32(colorHex.TrimStart('#'), 16);
		return SendCommandAsync(deviceId, new DeviceCommand
		{
			SetLedColor = new SetLedColor { LedBits = ledBits, Rgb = rgb }
		}, ct);
	}

	/// <summary>
	/// Set the device display brightness (0-100). Routes through the cloud bridge
	/// using the SetBrightness intent.
	/// </summary>
	public Task<string> SetDisplayBrightnessAsync(string deviceId, uint brightness, System.Threading.CancellationToken ct = default)
	{
		return SendCommandAsync(deviceId, new DeviceCommand
		{
			SetBrightness = new SetBrightness { Value = brightness }
		}, ct);
	}

	/// <summary>
	/// Query the device's current display brightness via the cloud bridge raw_at path.
	/// Sends "AT+DB?" and parses "+DB:NN" out of the response. Returns null if no ack
	/// arrives in time or the response can't be parsed.
	/// </summary>
	public async Task<int?> GetDisplayBrightnessAsync(string deviceId, TimeSpan? timeout = null, System.Threading.CancellationToken ct = default)
	{
		var cmdId = await SendRawCommandAsync(deviceId, "AT+DB?", ct).ConfigureAwait(false);
		var ack = await WaitForCommandAsync(cmdId, timeout ?? TimeSpan.FromSeconds(10), ct).ConfigureAwait(false);
		if (ack is not { } result) return null;
		return ParseDisplayBrightness(result.response);
	}

	private static int? ParseDisplayBrightness(string? response)
	{
		if (string.IsNullOrEmpty(response)) return null;
		// For example "+DB: 75\r\nOK" gives 75: whitespace after the tag is skipped and the digits
		// up to the first non-digit are read. No digits, or a number too large for int, gives
		// null.
		var idx = response.IndexOf("+DB:", StringComparison.OrdinalIgnoreCase);
		if (idx < 0) return null;
		var i = idx + 4;
		while (i < response.Length && char.IsWhiteSpace(response[i])) i++;
		var start = i;
		while (i < response.Length && char.IsDigit(response[i])) i++;
		if (i > start && int.TryParse(response.Substring(start, i - start), out var value))
			return value;
		return null;
	}

	/// <summary>
	/// Reboot the device via the cloud bridge.
	/// </summary>
	public Task<string> RestartDeviceViaCloudAsync(string deviceId, System.Threading.CancellationToken ct = default)
	{
		return SendCommandAsync(deviceId, new DeviceCommand { RestartDevice = new RestartDevice() }, ct);
	}

	/// <summary>
	/// Trigger an on-device factory reset (AT+FR) via cloud bridge raw AT command.
	/// </summary>
	public Task<string> FactoryResetViaCloudAsync(string deviceId, System.Threading.CancellationToken ct = default)
	{
		return SendRawCommandAsync(deviceId, "AT+FR", ct);
	}

	/// <summary>
	/// Send the host's current POSIX timezone to the device via cloud bridge.
	/// </summary>
	public Task<string> SetTimezoneViaCloudAsync(string deviceId, System.Threading.CancellationToken ct = default)
	{
		return SendRawCommandAsync(deviceId, "AT+TZ=" + PosixTimeZone.GetLocalPosixTz(), ct);
	}

	/// <summary>
	/// Push an ordered pattern of CP lines to the device in one call and (optionally)
	/// trigger playback.
	/// </summary>
	public async Task<string> SendPatternAsync(string deviceId, IReadOnlyList<PatternLine> lines, bool playAfterSending = true, int loopCount = 255, System.Threading.CancellationToken ct = default)
	{
		if (lines == null || lines.Count == 0) throw new ArgumentException("Pattern lines required", nameof(lines));

		var parts = new List<string>(lines.Count);
		foreach (var line in lines)
			parts.Add($"+CP:{line.LedBits},{line.Color},{line.Speed},{line.Delay}");

		// "\\r\\n" is the four literal characters backslash, r, backslash, n, not a real line
		// break. Two lines give "AT+CPD=+CP:1,ff0000,5,10\r\n+CP:2,00ff00,5,10" with those escapes
		// written out as text.
		var cpdCommand = "AT+CPD=" + string.Join("\\r\\n", parts);
		var cpdCommandId = await SendRawCommandAsync(deviceId, cpdCommand, ct).ConfigureAwait(false);

		if (playAfterSending)
		{
			// Wait for the CPD ack before sending PP; send PP anyway on timeout.
			var ack = await WaitForCommandAsync(cpdCommandId, TimeSpan.FromSeconds(10), ct).ConfigureAwait(false);
			if (ack == null)
				DeviceLog.WriteLine($"SendPatternAsync: CPD {cpdCommandId} unacknowledged within 10s; sending PP anyway");

			await SendRawCommandAsync(deviceId, $"AT+PP=1,{loopCount}", ct).ConfigureAwait(false);
		}

		return cpdCommandId;
	}

	/// <summary>
	/// Toggle pattern playback on/off on the device.
	/// </summary>
	public Task<string> PlayPatternAsync(string deviceId, bool play, int loopCount = 5, System.Threading.CancellationToken ct = default)
	{
		// loopCount is passed as given; the defaults differ between here (5) and SendPatternAsync
		// (255).
		return SendRawCommandAsync(deviceId, $"AT+PP={(play ? 1 : 0)},{loopCount}", ct);
	}

	/// <summary>
	/// Wait for the next update of a specific bridge command_id. Returns its status
	/// and response, or null on timeout.
	/// </summary>
	public async Task<(string status, string response)?> WaitForCommandAsync(string commandId, TimeSpan timeout, System.Threading.CancellationToken ct = default)
	{
		var bridge = _bridgeClient;
		if (bridge == null || string.IsNullOrEmpty(commandId)) return null;

		var tcs = new TaskCompletionSource<(string status, string response)>(
			TaskCreationOptions.RunContinuationsAsynchronously);

		// The first update for this id completes the wait, even if its status is not final. Later
		// updates for the same id are ignored by TrySetResult.
		void OnUpdated(object? sender, CommandUpdatedEvent e)
		{
			if (e.CommandId != commandId) return;
			tcs.TrySetResult((e.Status ?? "unknown", e.Response ?? string.Empty));
		}

		bridge.CommandUpdated += OnUpdated;
		try
		{
			using var cts = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(ct);
			cts.CancelAfter(timeout);
			// Timeout and caller cancellation both end up as a null return here; this method never
			// throws for either one.
			using var reg = cts.Token.Register(() => tcs.TrySetCanceled());
			try
			{
				return await tcs.Task.ConfigureAwait(false);
			}
			catch (OperationCanceledException)
			{
				return null;
			}
		}
		finally
		{
			// Always detached, so a handler is not left on the client after each wait.
			bridge.CommandUpdated -= OnUpdated;
		}
	}

	/// <summary>
	/// Handle device status updates broadcast by WebSocket
	/// </summary>
	private void OnDeviceUpdated(object? sender, DeviceUpdateEventArgs e)
	{
		var data = e.Data;
		DeviceLog.WriteLine($"WebSocket device:update - DeviceId={data.DeviceId}, Online={data.Online}");

		var device = UserSettings.Instance.DeviceList
			.FirstOrDefault(d => d.DeviceId == data.DeviceId);

		if (device == null)
		{
			DeviceLog.WriteLine($"WebSocket: Device {data.DeviceId} not found in device list");
			return;
		}

		// Read before the dispatch so the change check compares against the value from before this
		// update.
		var wasOnline = device.Connected;
		var isOnline = data.Online;
		// Brightness, LED color and current image are applied regardless of connection type.
		// Only the cloud-derived `Connected` flag is gated on the device's own ConnectionType.
		var cloudOwnsConnectedState = device.ConnectionType == ConnectionTypeEnum.Cloud;

		MainThread.BeginInvokeOnMainThread(() =>
		{
			if (cloudOwnsConnectedState)
			{
				device.Connected = isOnline;
			}

			// A brightness of 0 is taken to mean "not reported" and leaves the current value in
			// place.
			if (data.Brightness > 0)
			{
				device.DisplayBrightness = data.Brightness;
			}

			device.LedBits = data.LedBits;

			// Only the first six characters are read as RRGGBB: "00ff80" gives 0, 255, 128. Bad
			// hex throws inside the try and the colour is left unchanged.
			if (!string.IsNullOrEmpty(data.LedColor) && data.LedColor.Length >= 6)
			{
				try
				{
					var r = Convert.ToInt32(data.LedColor[..2], 16);
					var g = Convert.ToInt32(data.LedColor[2..4], 16);
					var b = Convert.ToInt32(data.LedColor[4..6], 16);
					device.Color = Microsoft.Maui.Graphics.Color.FromRgb(r, g, b);
				}
				catch { }
			}

			if (!string.IsNullOrEmpty(data.CurrentImage))
			{
				_ = Task.Run(async () =>
				{
					await UpdateDeviceImageAsync(device, data.CurrentImage);
				});
			}

			// Status events and saves happen only for cloud devices whose online state has
			// actually changed.
			if (cloudOwnsConnectedState && wasOnline != isOnline)
			{
				DeviceLog.WriteLine($"WebSocket: Device {data.DeviceId} status changed: {(wasOnline ? "Online" : "Offline")} -> {(isOnline ? "Online" : "Offline")}");
				DeviceStatusChanged?.Invoke(this, new DeviceStatusChangedEventArgs
				{
					DeviceId = data.DeviceId,
					DeviceName = device.Name,
					WasOnline = wasOnline,
					IsOnline = isOnline,
					LastSeen = data.LastSeen
				});

				UserSettings.Instance.SaveDeviceList();
			}
		});
	}

	/// <summary>
	/// Handle command created events broadcast by WebSocket
	/// </summary>
	private void OnCommandCreated(object? sender, CommandCreatedEventArgs e)
	{
		var data = e.Data;
		DeviceLog.WriteLine($"WebSocket command:created - CommandId={data.CommandId}, DeviceId={data.DeviceId}");
		CommandCreated?.Invoke(this, e);
	}

	/// <summary>
	/// Handle command updated events broadcast by WebSocket
	/// </summary>
	private void OnCommandUpdated(object? sender, CommandUpdatedEventArgs e)
	{
		var data = e.Data;
		DeviceLog.WriteLine($"WebSocket command:updated - CommandId={data.CommandId}, Status={data.Status}");
	}

	/// <summary>
	/// Handle device event created events broadcast by WebSocket
	/// </summary>
	private void OnDeviceEventCreated(object? sender, DeviceEventCreatedEventArgs e)
	{
		var data = e.Data;
		
		if (string.IsNullOrEmpty(data.EventType)) return;

		if (data.EventType == "DL_START")
		{
			var filename = data.EventData;
			MainThread.BeginInvokeOnMainThread(() =>
			{
				Instance.DeviceDownloadStateChanged?.Invoke(Instance, new DeviceDownloadStateEventArgs 
				{ 
					DeviceId = data.DeviceId, 
					IsDownloading = true, 
					Filename = filename 
				});
			});
		}
		else if (data.EventType == "DL_COMPLETE")
		{
			// The payload is "name,size", for example "logo.png,5120". A missing or non-numeric
			// size is reported as 0.
			var parts = (data.EventData ?? string.Empty).Split(',');
			var filename = parts.Length >= 1 ? parts[0] : null;
			var size = parts.Length >= 2 && int.TryParse(parts[1], out var s) ? s : 0;
			
			MainThread.BeginInvokeOnMainThread(() =>
			{
				Instance.DeviceDownloadStateChanged?.Invoke(Instance, new DeviceDownloadStateEventArgs 
				{ 
					DeviceId = data.DeviceId, 
					IsDownloading = false, 
					Filename = filename ?? string.Empty, 
					Size = size
				});
			});
		}
		else if (data.EventType == "image:uploaded")
		{
			try
			{
				var uploaded = System.Text.Json.JsonSerializer.Deserialize<ImageUploadedData>(data.EventData ?? "{}");
				if (uploaded != null)
				{
					if (string.IsNullOrEmpty(uploaded.DeviceId))
						uploaded.DeviceId = data.DeviceId;
					OnImageUploaded(this, new ImageUploadedEventArgs(uploaded));
				}
			}
			catch (Exception ex)
			{
				DeviceLog.WriteLine($"image:uploaded JSON parse failed: {ex.Message}");
			}
		}
		else if (data.EventType == "device:status")
		{
			try
			{
				var update = System.Text.Json.JsonSerializer.Deserialize<DeviceUpdateData>(data.EventData ?? "{}");
				if (update != null)
				{
					if (string.IsNullOrEmpty(update.DeviceId))
						update.DeviceId = data.DeviceId;
					OnDeviceUpdated(this, new DeviceUpdateEventArgs(update));
				}
			}
			catch (Exception ex)
			{
				DeviceLog.WriteLine($"device:status JSON parse failed: {ex.Message}");
			}
		}
		else if (data.EventType == "SP")
		{
			var pictureName = (data.EventData ?? string.Empty).Trim();
			if (!string.IsNullOrEmpty(pictureName))
			{
				var device = UserSettings.Instance.DeviceList
					.FirstOrDefault(d => d.DeviceId == data.DeviceId);
				if (device != null)
				{
					_ = Task.Run(async () => await UpdateDeviceImageAsync(device, pictureName));
				}

				// Let any waiting sender know the device has shown the picture.
				MainThread.BeginInvokeOnMainThread(() =>
				{
					Instance.DevicePictureShown?.Invoke(
						Instance,
						new DevicePictureShownEventArgs { DeviceId = data.DeviceId, Filename = pictureName });
				});
			}
		}
		else if (data.EventType == "SC")
		{
			// Split into two parts at most, so the colour part keeps any further commas. For
			// example "127,ff0000" gives mask 127 and colour 255, 0, 0.
			var parts = (data.EventData ?? string.Empty).Trim().Split(',', 2);
			if (parts.Length == 2 &&
				int.TryParse(parts[0], out var ledBits) &&
				parts[1].Length >= 6)
			{
				var hex = parts[1];
				if (int.TryParse(hex[..2], System.Globalization.NumberStyles.HexNumber, null, out var r) &&
					int.TryParse(hex[2..4], System.Globalization.NumberStyles.HexNumber, null, out var g) &&
					int.TryParse(hex[4..6], System.Globalization.NumberStyles.HexNumber, null, out var b))
				{
					var device = UserSettings.Instance.DeviceList
						.FirstOrDefault(d => d.DeviceId == data.DeviceId);
					if (device != null)
					{
						// Both writes land on the UI thread together.
						MainThread.BeginInvokeOnMainThread(() =>
						{
							device.LedBits = ledBits;
							device.Color = Microsoft.Maui.Graphics.Color.FromRgb(r, g, b);
						});
					}
				}
			}
		}
	}

	/// <summary>
	/// Handle image:uploaded event
	/// </summary>
	private void OnImageUploaded(object? sender, ImageUploadedEventArgs e)
	{
		var data = e.Data;
		DeviceLog.WriteLine($"WebSocket image:uploaded - DeviceId={data.DeviceId}, Filename={data.Filename}");
		ImageUploaded?.Invoke(this, e);

		var device = UserSettings.Instance.DeviceList
			.FirstOrDefault(d => d.DeviceId == data.DeviceId);
		if (device != null)
		{
			// Skip re-download if this hash is already active
			if (!string.IsNullOrEmpty(data.Hash) && data.Hash == device.ActiveImageHash)
			{
				DeviceLog.WriteLine($"OnImageUploaded: skipping — hash already active for {device.DeviceId} ({data.Filename})");
				return;
			}
			// CheckAndDownloadImageAsync asks the cloud for the latest image itself; it does not
			// use this event's file name.
			_ = Task.Run(async () => { await CheckAndDownloadImageAsync(device); });
		}
	}

	public void Stop()
	{
		if (!_isRunning)
			return;

		DeviceLog.WriteLine("DeviceStatusService stopping...");
		_isRunning = false;

		Microsoft.Maui.Networking.Connectivity.Current.ConnectivityChanged -= OnConnectivityChanged;

		// Stop polling timer
		_statusCheckTimer?.Change(Timeout.Infinite, Timeout.Infinite);
		_statusCheckTimer?.Dispose();
		_statusCheckTimer = null;

		// Dispose realtime bridge connection
		var oldClient = _bridgeClient;
		_bridgeClient = null;
		_bridgeSubscribed.Clear();
		_ = Task.Run(async () =>
		{
			try
			{
				if (oldClient != null)
				{
					await oldClient.DisposeAsync();
				}
			}
			catch (Exception ex)
			{
				DeviceLog.WriteLine($"Error disconnecting bridge: {ex.Message}");
			}
		});

		// Cleared at once, while the bridge itself is disposed in the background.
		_bridgeReady = false;
		DeviceLog.WriteLine("DeviceStatusService stopped");
	}

	public void CheckNow()
	{
		// A check that is already running makes this a no-op instead of starting a second pass.
		if (_isChecking)
		{
			return;
		}

		_ = Task.Run(async () =>
		{
			await CheckAllDevicesStatusAsync();
		});
	}

	// Fires whenever connectivity changes. clear stale online flags on cloud
	// devices the moment the network drops, so the UI doesn't show "online"
	// indefinitely and the next reconnect drives a real status refresh.
	private void OnConnectivityChanged(object? sender, Microsoft.Maui.Networking.ConnectivityChangedEventArgs e)
	{
		if (e.NetworkAccess == Microsoft.Maui.Networking.NetworkAccess.Internet)
		{
			DeviceLog.WriteLine("Connectivity restored — triggering immediate status check");
			CheckNow();
		}
		else
		{
			DeviceLog.WriteLine("Connectivity lost — marking cloud devices offline");
			MarkAllCloudDevicesOffline();
		}
	}

	private void MarkAllCloudDevicesOffline()
	{
		// Snapshot the device list on the caller's thread before hopping to main.
		var cloudDevices = UserSettings.Instance.DeviceList
			.Where(d => d.ConnectionType == ConnectionTypeEnum.Cloud && d.Connected)
			.ToList();

		// Nothing is raised or saved when no cloud device is marked online.
		if (cloudDevices.Count == 0) return;

		MainThread.BeginInvokeOnMainThread(() =>
		{
			foreach (var device in cloudDevices)
			{
				device.Connected = false;
			}
		});

		foreach (var device in cloudDevices)
		{
			DeviceStatusChanged?.Invoke(this, new DeviceStatusChangedEventArgs
			{
				DeviceId = device.DeviceId ?? string.Empty,
				DeviceName = device.Name,
				WasOnline = true,
				IsOnline = false,
				LastSeen = null,
			});
		}

		UserSettings.Instance.SaveDeviceList();
	}

	private void CheckAllDevicesStatus(object? state)
	{
		if (!_isRunning || _isChecking)
			return;

		// The poll timer keeps ticking, but each tick does nothing while the bridge is Ready.
		if (_bridgeReady)
		{
			// Pure-WebSocket mode — the bridge keeps device status flowing via events.
			return;
		}

		DeviceLog.WriteLine("Polling active (bridge offline)");
		_ = Task.Run(async () => await CheckAllDevicesStatusAsync());
	}

	private async Task CheckAllDevicesStatusAsync()
	{
		if (_isChecking)
			return;

		// Set here as well as in the timer tick, so CheckNow and the timer do not run overlapping
		// passes. It is reset in finally, even after an error.
		_isChecking = true;

		try
		{
			var devices = UserSettings.Instance.DeviceList;
			var cloudDevices = devices.Where(d =>
				d.ConnectionType == ConnectionTypeEnum.Cloud
				&& !string.IsNullOrEmpty(d.DeviceId)).ToList();

			if (cloudDevices.Count == 0)
			{
				return;
			}

			foreach (var device in cloudDevices)
			{
				try
				{
					await CheckDeviceStatusAsync(device);
				}
				catch (Exception ex)
				{
					DeviceLog.WriteLine($"Error checking status for device {device.DeviceId}: {ex.Message}");
				}
			}
		}
		catch (Exception)
		{
		}
		finally
		{
			_isChecking = false;
		}
	}

	private async Task CheckDeviceStatusAsync(DeviceModel device)
	{
		if (string.IsNullOrEmpty(device.DeviceId))
		{
			DeviceLog.WriteLine($"CheckDeviceStatusAsync: Device {device.Name} has no DeviceId, skipping");
			return;
		}

		// Only poll cloud devices.
		if (device.ConnectionType != ConnectionTypeEnum.Cloud)
		{
			return;
		}

		DeviceLog.WriteLine($"CheckDeviceStatusAsync: Checking device {device.DeviceId} ({device.Name})");

		try
		{
			using var cloudClient = new ObnoZaCloudClient(CloudBaseUrl, device.DeviceId);
			DeviceLog.WriteLine($"CheckDeviceStatusAsync: Calling GetDeviceStatusAsync for {device.DeviceId}");
			DeviceLog.WriteLine($"CheckDeviceStatusAsync: URL will be: {CloudBaseUrl}/device/{device.DeviceId}/status");

			var status = await cloudClient.GetDeviceStatusAsync();

			if (status != null)
			{
				DeviceLog.WriteLine($"CheckDeviceStatusAsync: SUCCESS - Online={status.Online}, DeviceId={status.DeviceId}, LastSeen={status.LastSeen}");
			}
			else
			{
				DeviceLog.WriteLine("CheckDeviceStatusAsync: GetDeviceStatusAsync returned NULL - possible network error or API failure");
			}

			if (status != null)
			{
				var wasOnline = device.Connected;
				var isOnline = status.Online;
				DeviceLog.WriteLine($"CheckDeviceStatusAsync: Device {device.DeviceId} - wasOnline={wasOnline}, isOnline={isOnline}");

				MainThread.BeginInvokeOnMainThread(() =>
				{
					// Checked again on the main thread because the connection type can change
					// between the HTTP reply and this dispatch, and a non-cloud device's Connected
					// flag is not set from cloud status.
					if (device.ConnectionType != ConnectionTypeEnum.Cloud)
					{
						return;
					}
					device.Connected = isOnline;
					if (status.Brightness is > 0) device.DisplayBrightness = status.Brightness.Value;
					if (status.LedBits is not null) device.LedBits = status.LedBits.Value;
					// If any channel is reported, the colour is applied and a missing channel
					// counts as 0.
					if (status.LedColorR is not null || status.LedColorG is not null || status.LedColorB is not null)
					{
						var r = status.LedColorR ?? 0;
						var g = status.LedColorG ?? 0;
						var b = status.LedColorB ?? 0;
						device.Color = Microsoft.Maui.Graphics.Color.FromRgb(r, g, b);
					}
					device.WifiRssi = status.Rssi;
					device.CloudTemperature = status.Temperature;
				});

				DeviceLog.WriteLine($"CheckDeviceStatusAsync: Dispatched device.Connected = {isOnline}");

				_ = Task.Run(async () =>
				{
					await CheckAndDownloadImageAsync(device);
				});

				if (wasOnline != isOnline)
				{
					DeviceLog.WriteLine($"Device {device.DeviceId} status changed: {(wasOnline ? "Online" : "Offline")} -> {(isOnline ? "Online" : "Offline")}");
					DeviceStatusChanged?.Invoke(this, new DeviceStatusChangedEventArgs
					{
						DeviceId = device.DeviceId,
						DeviceName = device.Name,
						WasOnline = wasOnline,
						IsOnline = isOnline,
						LastSeen = status.LastSeen
					});

					UserSettings.Instance.SaveDeviceList();
				}
				else
				{
					DeviceLog.WriteLine($"Device {device.DeviceId}: {(isOnline ? "Online" : "Offline")} (no change)");
				}
			}
			else
			{
				// A null status marks an online device offline once; a device already offline
				// causes no event and no save.
				if (device.Connected)
				{
					DeviceLog.WriteLine($"Device {device.DeviceId}: Could not get status, marking as offline");
					MainThread.BeginInvokeOnMainThread(() =>
					{
						device.Connected = false;
					});

					DeviceStatusChanged?.Invoke(this, new DeviceStatusChangedEventArgs
					{
						DeviceId = device.DeviceId,
						DeviceName = device.Name,
						WasOnline = true,
						IsOnline = false,
						LastSeen = null
					});

					UserSettings.Instance.SaveDeviceList();
				}
			}
		}
		catch (HttpRequestException httpEx)
		{
			DeviceLog.WriteLine($"HTTP error checking device {device.DeviceId}: {httpEx.Message}");
			if (device.Connected)
			{
				MainThread.BeginInvokeOnMainThread(() =>
				{
					device.Connected = false;
				});
				UserSettings.Instance.SaveDeviceList();
			}
		}
		catch (Exception ex)
		{
			DeviceLog.WriteLine($"Error checking device {device.DeviceId}: {ex.Message}");
		}
	}

	/// <summary>
	/// Update device image source - first check if local image exists, then download from cloud if needed
	/// </summary>
	private async Task UpdateDeviceImageAsync(DeviceModel device, string currentImageName)
	{
		if (string.IsNullOrEmpty(device.DeviceId) || string.IsNullOrEmpty(currentImageName))
			return;

		try
		{
			var appDataPath = Microsoft.Maui.Storage.FileSystem.AppDataDirectory;
			if (string.IsNullOrEmpty(appDataPath))
				return;

			// Each device has its own folder under app data, named by DeviceId.
			var imagesFolder = Path.Combine(appDataPath, "DeviceImages", device.DeviceId);

			if (Directory.Exists(imagesFolder))
			{
				var localImagePath = CombineWithinFolder(imagesFolder, currentImageName);
				if (localImagePath == null)
				{
					DeviceLog.WriteLine($"UpdateDeviceImageAsync: Ignoring image name outside image folder: {currentImageName}");
					return;
				}
				if (File.Exists(localImagePath))
				{
					// Update on main thread
					MainThread.BeginInvokeOnMainThread(() =>
					{
						if (device.ImageSource != localImagePath)
						{
							device.ImageSource = localImagePath;
							DeviceLog.WriteLine($"UpdateDeviceImageAsync: Using local image: {localImagePath}");
						}
					});
					return;
				}

				var filesWithoutExt = Path.GetFileNameWithoutExtension(currentImageName);
				// Falls back to the same base name with any extension. If "photo.png" is missing
				// but "photo.jpg" exists, the first match from GetFiles is used.
				var localFiles = Directory.GetFiles(imagesFolder, $"{filesWithoutExt}.*");
				if (localFiles.Length > 0)
				{
					var foundPath = localFiles[0];
					MainThread.BeginInvokeOnMainThread(() =>
					{
						if (device.ImageSource != foundPath)
						{
							device.ImageSource = foundPath;
							DeviceLog.WriteLine($"UpdateDeviceImageAsync: Using local image (matched): {foundPath}");
						}
					});
					return;
				}
			}

			// Image not found locally - try to download from cloud
			DeviceLog.WriteLine($"UpdateDeviceImageAsync: Image {currentImageName} not found locally, checking cloud...");
			await CheckAndDownloadImageAsync(device);
		}
		catch (Exception ex)
		{
			DeviceLog.WriteLine($"UpdateDeviceImageAsync: Error - {ex.Message}");
		}
	}

	/// <summary>
	/// Check for latest image and download if hash changed
	/// </summary>
	private async Task CheckAndDownloadImageAsync(DeviceModel device)
	{
		if (string.IsNullOrEmpty(device.DeviceId))
			return;

		// Prevent concurrent downloads for the same device
		if (!_imageDownloadInFlight.TryAdd(device.DeviceId, 0))
		{
			DeviceLog.WriteLine($"CheckAndDownloadImageAsync: skipping — already in flight for {device.DeviceId}");
			return;
		}

		try
		{
			using var cloudClient = new ObnoZaCloudClient(CloudBaseUrl, device.DeviceId);
			var imageInfo = await cloudClient.GetLatestImageAsync();

			if (imageInfo == null)
			{
				return;
			}

			if (device.ActiveImageHash == imageInfo.Hash)
			{
				return;
			}

			DeviceLog.WriteLine($"CheckAndDownloadImageAsync: New image detected! Hash changed from {device.ActiveImageHash} to {imageInfo.Hash}");
			DeviceLog.WriteLine($"CheckAndDownloadImageAsync: Filename={imageInfo.Filename}, Size={imageInfo.Size} bytes");
			DeviceLog.WriteLine($"CheckAndDownloadImageAsync: Download URL={imageInfo.Url}");

			// Retry with increasing backoff (500ms, 1s, 2s, 3s) so transient failures do not silently drop images
			byte[]? imageData = null;
			// There are 5 attempts in total (4 retries), with at most 6.5 s of delay between them.
			// Both null and zero-length replies count as failures.
			int[] backoffs = { 500, 1000, 2000, 3000 };
			for (int attempt = 0; attempt <= backoffs.Length; attempt++)
			{
				imageData = await cloudClient.DownloadImageAsync(imageInfo.Url);
				if (imageData != null && imageData.Length > 0)
					break;
				if (attempt < backoffs.Length)
				{
					DeviceLog.WriteLine($"CheckAndDownloadImageAsync: download attempt {attempt + 1} returned empty, retrying in {backoffs[attempt]}ms...");
					await Task.Delay(backoffs[attempt]);
				}
			}

			if (imageData == null || imageData.Length == 0)
			{
				DeviceLog.WriteLine($"CheckAndDownloadImageAsync: Failed to download image data from {imageInfo.Url} after {backoffs.Length + 1} attempts");
				return;
			}

			DeviceLog.WriteLine($"CheckAndDownloadImageAsync: Downloaded {imageData.Length} bytes from {imageInfo.Url}");

			var appDataPath = Microsoft.Maui.Storage.FileSystem.AppDataDirectory;
			if (string.IsNullOrEmpty(appDataPath))
			{
				DeviceLog.WriteLine("CheckAndDownloadImageAsync: Failed to get app data path");
				return;
			}

			var imagesFolder = Path.Combine(appDataPath, "DeviceImages", device.DeviceId);
			if (!Directory.Exists(imagesFolder))
				Directory.CreateDirectory(imagesFolder);

			// The name comes from the cloud reply; only a name that resolves inside this device's
			// folder gets written.
			var imagePath = CombineWithinFolder(imagesFolder, imageInfo.Filename);
			if (imagePath == null)
			{
				DeviceLog.WriteLine($"CheckAndDownloadImageAsync: Rejected filename outside image folder: {imageInfo.Filename}");
				return;
			}
			await File.WriteAllBytesAsync(imagePath, imageData);

			DeviceLog.WriteLine($"CheckAndDownloadImageAsync: Saved image to {imagePath}");

			// Update on main thread
			MainThread.BeginInvokeOnMainThread(() =>
			{
				// The hash is set only after the file is saved, so a failed write leaves the old
				// hash and a later check tries again.
				device.ActiveImageHash = imageInfo.Hash;
				device.ImageSource = imagePath;
				DeviceLog.WriteLine($"CheckAndDownloadImageAsync: Updated device - Hash={imageInfo.Hash}, Path={imagePath}");
			});

			// Save off main thread
			_ = Task.Run(() =>
			{
				UserSettings.Instance.SaveDeviceList();
			});
		}
		catch (Exception ex)
		{
			DeviceLog.WriteLine($"CheckAndDownloadImageAsync: Error - {ex.Message}");
		}
		finally
		{
			_imageDownloadInFlight.TryRemove(device.DeviceId, out _);
		}
	}

	/// <summary>
	/// Combines <paramref name="fileName"/> with <paramref name="folder"/> and returns the
	/// combined path only when it resolves to a location inside that folder; otherwise null.
	/// </summary>
	private static string? CombineWithinFolder(string folder, string? fileName)
	{
		if (string.IsNullOrEmpty(fileName)) return null;
		var combined = Path.Combine(folder, fileName);
		// A trailing separator is added so a sibling such as ".../dev12" cannot pass as being
		// inside ".../dev1".
		var baseFull = Path.GetFullPath(folder);
		if (!Path.EndsInDirectorySeparator(baseFull))
			baseFull += Path.DirectorySeparatorChar;
		var full = Path.GetFullPath(combined);
		// Ordinal comparison. "../x" or a rooted name resolves outside the folder and gives null,
		// and so does a name that resolves to the folder itself, because the length must be
		// greater.
		return full.StartsWith(baseFull, StringComparison.Ordinal) && full.Length > baseFull.Length
			? combined
			: null;
	}

	public void Dispose()
	{
		Stop();
	}
}
