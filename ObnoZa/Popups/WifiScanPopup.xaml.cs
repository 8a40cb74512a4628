/*
 * Runs a Wi-Fi scan on the device when the popup opens and lists the networks it finds, strongest
 * first. RunScanAsync starts the scan, polls for results and switches the popup between scanning,
 * empty and results states. A rescan runs the same scan again. The cancellation source is shared
 * by open and rescan, and closing cancels it. Tapping a network raises NetworkSelected with its
 * access point and then closes the popup.
 */
using ObnoZa.Lib;
using ObnoZa.Lib.Util;
using ObnoZa.Model.DataModel;
using ObnoZa.Utils;
using ObnoZa.Resources.Strings;
using CommunityToolkit.Maui.Views;
using System.Collections.ObjectModel;

namespace ObnoZa.Popups;

public partial class WifiScanPopup : Popup
{
    private readonly ObnoZaDevice _device;
    private readonly ObservableCollection<WiFiNetworkItem> _networks = new();
    /// <summary>
    /// Null until the popup opens or Rescan is clicked, and set back to null on close.
    /// </summary>
    private CancellationTokenSource _cts;

    public event EventHandler<WifiAccessPoint> NetworkSelected;

    public WifiScanPopup(ObnoZaDevice device)
    {
        InitializeComponent();
        _device = device;
        BindableLayout.SetItemsSource(ResultsStack, _networks);
        Opened += OnOpened;
        Closed += OnClosed;
    }

    private async void OnOpened(object sender, EventArgs e)
    {
        // This reuses a source a rescan may already have made, so both scans share one token.
        _cts ??= new CancellationTokenSource();
        await RunScanAsync(_cts.Token);
    }

    private void OnClosed(object sender, EventArgs e)
    {
        // Cancelling before disposing makes a pending Task.Delay throw, so the running scan stops
        // without touching the closed popup.
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
    }

    private async Task RunScanAsync(CancellationToken token)
    {
        try
        {
            ShowScanningState();

            if (!await _device.StartWifiScanAsync())
            {
                ShowEmpty();
                return;
            }

            // Poll a few times while the scan completes, replacing results each attempt.
            List<WifiAccessPoint> results = new();
            // There are at most 6 polls one second apart, about six seconds in all, and the loop
            // stops at the first non-empty result.
            for (int attempt = 0; attempt < 6 && !token.IsCancellationRequested; attempt++)
            {
                await Task.Delay(1000, token);
                results = await _device.GetWifiScanResultsAsync();
                if (results.Count > 0)
                    break;
            }

            // Cancellation can end the loop without throwing, so this check keeps a closed popup's
            // list from being rewritten.
            if (token.IsCancellationRequested)
                return;

            _networks.Clear();
            // Largest Rssi comes first; for example, -40 is listed before -70.
            foreach (WifiAccessPoint ap in results.OrderByDescending(a => a.Rssi))
                _networks.Add(new WiFiNetworkItem(ap));

            if (_networks.Count == 0)
                ShowEmpty();
            else
                ShowResults();
        }
        catch (TaskCanceledException)
        {
            // Popup closed mid-scan.
        }
        catch (Exception ex)
        {
            // Other failures are reported and shown as an empty list, which turns Rescan back on.
            SentryHelper.CaptureManualException(ex, "WiFi scan failed", false, "continue");
            ShowEmpty();
        }
    }

    private void ShowScanningState()
    {
        ScanningState.IsVisible = true;
        ScanningIndicator.IsRunning = true;
        EmptyLabel.IsVisible = false;
        ResultsView.IsVisible = false;
        RescanButton.IsEnabled = false;
    }

    private void ShowEmpty()
    {
        ScanningState.IsVisible = false;
        ScanningIndicator.IsRunning = false;
        EmptyLabel.IsVisible = true;
        ResultsView.IsVisible = false;
        RescanButton.IsEnabled = true;
    }

    private void ShowResults()
    {
        ScanningState.IsVisible = false;
        ScanningIndicator.IsRunning = false;
        EmptyLabel.IsVisible = false;
        ResultsView.IsVisible = true;
        RescanButton.IsEnabled = true;
    }

    private async void OnRescanClicked(object sender, EventArgs e)
    {
        _cts ??= new CancellationTokenSource();
        // A cancelled token would stop the new scan at once, so that source is replaced with a
        // fresh one.
        if (_cts.IsCancellationRequested)
        {
            _cts.Dispose();
            _cts = new CancellationTokenSource();
        }

        await RunScanAsync(_cts.Token);
    }

    private void OnNetworkTapped(object sender, TappedEventArgs e)
    {
        // Taps on anything not bound to a WiFiNetworkItem are ignored.
        if (sender is not BindableObject b || b.BindingContext is not WiFiNetworkItem item)
            return;

        NetworkSelected?.Invoke(this, item.AccessPoint);
        // Subscribers get the access point before closing starts, and the close task is not
        // awaited.
        _ = CloseAsync();
    }

    private void OnCloseClicked(object sender, EventArgs e)
    {
        _ = CloseAsync();
    }
}
