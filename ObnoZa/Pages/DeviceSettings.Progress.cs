using CommunityToolkit.Maui.Converters;
using ObnoZa.Controls;
using ObnoZa.Lib.Util.DevEventArgs;
using ObnoZa.Popups;
using ObnoZa.Model.DataModel;
using SkiaSharp.Views.Maui;
using System;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Web;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using ObnoZa.Resources.Strings;
using CommunityToolkit.Maui.Extensions;
using System.Diagnostics.Tracing;
using CommunityToolkit.Maui.ApplicationModel;
using SkiaSharp;
using SkiaSharp.Views.Maui.Controls;
using ObnoZa.Lib;
using ObnoZa.Lib.Util;
using QRCoder;
#if IOS
using ObnoZa.PlatformCode.MessageCenter;
#endif
using Colors = Microsoft.Maui.Graphics.Colors;
using Microsoft.Maui.Platform;

namespace ObnoZa.Pages;

public partial class DeviceSettings : ContentPage
{
    private void OnFileUploadProgress(object s, UploadProgressArgs args)
    {
        if (args.FileName.EndsWith(".bin", StringComparison.OrdinalIgnoreCase))
        {
            FirmwareDropArea.SetUploadProgress(args.ProgressLevel / 100.0);
        }
    }

    private void OnFirmwareUpdateProgress(object s, float progress)
    {
        FirmwareDropArea.SetUploadProgress(progress / 100.0);
    }

    private void UpdateResponsiveLayout()
    {
        _isResizing = true;

        try
        {
            // Firmware section layout
            if (Width >= 500)
            {
                SetFirmwareLayoutHorizontal();
            }
            else
            {
                SetFirmwareLayoutVertical();
            }

            // Files section layout
            if (Width >= 1100)
            {
                SetFilesLayoutSideBySide(500);
            }
            else if (Width >= 900)
            {
                SetFilesLayoutSideBySide(500);
            }
            else if (Width >= 600)
            {
                SetFilesLayoutVertical();
            }
            else
            {
                SetFilesLayoutVertical();
            }
        }
        finally
        {
            _isResizing = false;
        }
    }

    private void OnFirmwareUploadFinished(object s, FileUploadFinishedArgs args)
    {
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            if (args.Success)
            {
                await ((ObnoZaDevice)s).ActivateFileStorageScanAsync();
                await DisplayAlertAsync(AppResources.Common_Success, AppResources.DeviceSettings_FirmwareSuccess, AppResources.Button_OK);
            }
            else
            {
                await DisplayAlertAsync(AppResources.Common_Error,
                    string.Format(AppResources.DeviceSettings_FirmwareUploadFailed, args.ErrorMessage), AppResources.Button_OK);
            }

            FirmwareDropArea.ResetState();
        });
    }

    private Task LoadStatusOverlaySettingsAsync() => SyncStatusOverlayToggles();

    private async Task SyncStatusOverlayToggles()
    {
        if (_deviceModel is not { FirmwareVersionFloat: >= 3.0f })
        {
            return;
        }

        if (_statusOverlaySynced || _statusOverlaySyncing)
        {
            return;
        }

        _statusOverlaySyncing = true;
        _suppressStatusOverlayEvents = true;

        try
        {
            var usb = UsbDeviceOrNull();

            bool? messagesEnabled;
            if (usb != null)
            {
                messagesEnabled = await RetryFlagAsync(() => usb.GetStatusMessagesEnabledAsync());
            }
            else
            {
                var smResponse = await SendOverlayGetWithRetryAsync("AT+SM?");
                messagesEnabled = ParseAtFlag(smResponse, "+SM:");
            }
            if (messagesEnabled.HasValue)
            {
                ShowMessagesSwitch.IsToggled = messagesEnabled.Value;
            }

            bool? topToolbarEnabled;
            if (usb != null)
            {
                topToolbarEnabled = await RetryFlagAsync(() => usb.GetTopToolbarEnabledAsync());
            }
            else
            {
                var tbResponse = await SendOverlayGetWithRetryAsync("AT+TB?");
                topToolbarEnabled = ParseAtFlag(tbResponse, "+TB:");
            }
            if (topToolbarEnabled.HasValue)
            {
                TopToolbarSwitch.IsToggled = topToolbarEnabled.Value;
            }

            bool toolbarItemsApplied = false;
            if (usb != null)
            {
                var items = await RetryClassAsync(() => usb.GetToolbarItemsAsync());
                ApplyToolbarItems(items);

                toolbarItemsApplied = items != null;
            }
            else
            {
                var tbItemsResponse = await SendOverlayGetWithRetryAsync("AT+TBI?");
                ApplyToolbarItemLayout(tbItemsResponse);
                toolbarItemsApplied = !string.IsNullOrEmpty(tbItemsResponse);
            }

            bool? toolbarRssiEnabled;
            if (usb != null)
            {
                toolbarRssiEnabled = await RetryFlagAsync(() => usb.GetToolbarRssiEnabledAsync());
            }
            else
            {
                var tbrResponse = await SendOverlayGetWithRetryAsync("AT+TBR?");
                toolbarRssiEnabled = ParseAtFlag(tbrResponse, "+TBR:");
            }
            if (toolbarRssiEnabled.HasValue)
            {
                ToolbarRssiSwitch.IsToggled = toolbarRssiEnabled.Value;
            }

            int? barOpacity;
            if (usb != null)
            {
                barOpacity = await RetryIntAsync(() => usb.GetBarOpacityAsync());
            }
            else
            {
                var boResponse = await SendOverlayGetWithRetryAsync("AT+BO?");
                barOpacity = ParseAtInt(boResponse, "+BO:");
            }
            if (barOpacity.HasValue)
            {
                BarOpacitySlider.Value = barOpacity.Value;
                BarOpacityLabel.Text = string.Format(AppResources.DeviceSettings_BarOpacity,
                    barOpacity.Value);
            }

            if (messagesEnabled.HasValue || topToolbarEnabled.HasValue || toolbarRssiEnabled.HasValue ||
                barOpacity.HasValue || toolbarItemsApplied)
            {
                _statusOverlaySynced = true;
            }
        }
        finally
        {
            _suppressStatusOverlayEvents = false;
            _statusOverlaySyncing = false;
        }
    }
}
