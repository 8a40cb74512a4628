/*
 * Erases and reflashes a device attached on the serial port picked in the boot-device list, using
 * esptool and firmware embedded in the app. The handler confirms with the user and logs the
 * environment to a cleared log file. It then finds esptool, or installs it if none is found. It
 * reads the chip's features to pick V3 (PSRAM) or V2 firmware, asking the user when detection
 * fails. It validates the package, erases the flash, and flashes with live progress. Once the
 * button is disabled, every return path and the catch block re-enable it and hide the progress
 * panel.
 */
using ObnoZa.Lib;
using ObnoZa.Lib.Util;
using ObnoZa.Resources.Strings;
using ObnoZa.Utils;
using ObnoZa.Utils.Analytics;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using System;
using System.IO;

namespace ObnoZa.Pages;

[QueryProperty(nameof(AutoDownload), "autoDownload")]
public partial class SettingsPage : ContentPage
{
    /// <summary>
    /// Because this is an async void event handler, an exception escaping it could not be awaited
    /// by a caller. The try/catch around the whole body is what turns failures into a logged alert.
    /// </summary>
    private async void OnRecoverDeviceButtonClicked(object sender, EventArgs e)
    {
        try
        {
            // A null, non-string or empty selection fails here. No UI has been locked yet, so the
            // method returns without restoring anything.
            if (BootDeviceListView.SelectedItem is not string port || string.IsNullOrEmpty(port))
            {
                await DisplayAlertAsync(AppResources.Common_Error, AppResources.Settings_RecoverNoBootDevice,
                    AppResources.Button_OK);
                return;
            }

            bool confirm = await DisplayAlertAsync(
                AppResources.DeviceSettings_RecoverConfirmTitle,
                AppResources.DeviceSettings_RecoverConfirmMessage,
                AppResources.Button_OK,
                AppResources.Button_Cancel);

            if (!confirm)
                return;

            // Analytics calls are not awaited and do not block the recovery flow.
            AnalyticsClient.Instance.FireAndForgetSendEvent("/Settings", "recover-device-started");

            // Capture environment + detection trace into a log file for troubleshooting.
            ObnoZa.Lib.Util.FileLogger.Clear();
            ObnoZa.Lib.Util.FileLogger.Log($"[Recovery] port={port} os={System.Runtime.InteropServices.RuntimeInformation.OSDescription}");

            // From here on the UI is locked. Any new early return must also set IsEnabled back to
            // true and hide RecoveryProgressBorder.
            RecoverDeviceButton.IsEnabled = false;
            RecoveryProgressBorder.IsVisible = true;
            RecoveryProgressBar.Progress = 0;
            RecoveryStatusLabel.Text = AppResources.DeviceSettings_RecoverErasing;

            // The closure captures lastReportedPercent. Reports of 12, 12 and 13 cause only two UI
            // updates, at 12 and 13.
            int lastReportedPercent = -1;
            var progress = new Progress<FlashProgressInfo>(info =>
            {
                // Only update the UI when the percentage changes so it stays responsive.
                if (info.Percent == lastReportedPercent)
                    return;
                lastReportedPercent = info.Percent;

                MainThread.BeginInvokeOnMainThread(() =>
                {
                    // Percent 0–100 maps to the bar's 0.0–1.0 range, so 45 becomes 0.45.
                    RecoveryProgressBar.Progress = info.Percent / 100.0;
                    RecoveryStatusLabel.Text = string.Format(AppResources.DeviceSettings_RecoverFlashing, info.Percent);
                });
            });

            // These log lines are diagnostics only; nothing below reads their results.
            ObnoZa.Lib.Util.FileLogger.Log($"[Recovery] PATH={Environment.GetEnvironmentVariable("PATH")}");
            ObnoZa.Lib.Util.FileLogger.Log($"[Recovery] HOME={Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)}");
            ObnoZa.Lib.Util.FileLogger.Log($"[Recovery] AppContext.BaseDirectory={AppContext.BaseDirectory}");
            // Trimming the trailing separator makes GetDirectoryName return the parent of the base
            // directory rather than the base directory itself. For example,
            // ".../Contents/MonoBundle/" gives ".../Contents". A null result is replaced by ""
            // before Path.Combine.
            var contentsDir = Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            ObnoZa.Lib.Util.FileLogger.Log($"[Recovery] contentsDir={contentsDir}");
            ObnoZa.Lib.Util.FileLogger.Log($"[Recovery] bundled-esptool={Path.Combine(contentsDir ?? "", "MonoBundle", "Tools", "macos", "esptool", "esptool")} exists={File.Exists(Path.Combine(contentsDir ?? "", "MonoBundle", "Tools", "macos", "esptool", "esptool"))}");
            foreach (var p in new[] { "/opt/homebrew/bin/esptool", "/usr/local/bin/esptool", "/usr/bin/esptool", "/opt/homebrew/bin/esptool.py" })
            {
                ObnoZa.Lib.Util.FileLogger.Log($"[Recovery] exists {p}={File.Exists(p)}");
            }

            // A null result means no esptool was located, and the code falls back to installing
            // it.
            var esptoolPath = EspToolRunner.FindEsptool();
            ObnoZa.Lib.Util.FileLogger.Log($"[Recovery] esptoolPath={esptoolPath ?? "not found"}");
            if (esptoolPath == null)
            {
                RecoveryStatusLabel.Text = AppResources.DeviceSettings_InstallingEsptool;
                // The install can also return null, which the next check handles.
                esptoolPath = await EspToolRunner.InstallEsptoolAsync();
                ObnoZa.Lib.Util.FileLogger.Log($"[Recovery] After pip install: esptoolPath={esptoolPath ?? "still not found"}");
            }
            if (esptoolPath == null)
            {
                await DisplayAlertAsync(AppResources.Common_Error, AppResources.DeviceSettings_RecoverEsptoolNotFound, AppResources.Button_OK);
                RecoverDeviceButton.IsEnabled = true;
                RecoveryProgressBorder.IsVisible = false;
                return;
            }

            var runner = new EspToolRunner(esptoolPath);
            // All esptool output is copied into the same log file as the recovery trace.
            runner.OutputReceived += (_, msg) => ObnoZa.Lib.Util.FileLogger.Log($"[esptool] {msg}");
            RecoveryStatusLabel.Text = AppResources.DeviceSettings_RecoverDetecting;
            // features may be null, hence the null-conditional access in the log line.
            var features = await runner.DetectChipFeaturesAsync(port);
            ObnoZa.Lib.Util.FileLogger.Log($"[Recovery] Detected features: hasPsram={features?.HasPsram} raw='{features?.RawFeaturesLine}'");

            FirmwareVariant variantToFlash;
            // The detection result is trusted only when the raw line starts with "Features:". A
            // null result or any other output falls through to asking the user.
            if (features != null && features.RawFeaturesLine.StartsWith("Features:", StringComparison.OrdinalIgnoreCase))
            {
                variantToFlash = features.HasPsram ? FirmwareVariant.V3 : FirmwareVariant.V2;
                AnalyticsClient.Instance.FireAndForgetSendEvent("/Settings", features.HasPsram ? "recover-device-detected-v3" : "recover-device-detected-v2");
            }
            else
            {
                AnalyticsClient.Instance.FireAndForgetSendEvent("/Settings", "recover-device-detect-failed");
                // Dismissing the sheet can yield null or empty, which is treated the same as
                // pressing Cancel.
                var userChoice = await DisplayActionSheetAsync(
                    AppResources.DeviceSettings_RecoverDetectFailedTitle,
                    AppResources.Button_Cancel,
                    null,
                    AppResources.DeviceSettings_RecoverSpiramV3,
                    AppResources.DeviceSettings_RecoverNoSpiramV2);

                if (string.IsNullOrEmpty(userChoice) || userChoice == AppResources.Button_Cancel)
                {
                    RecoverDeviceButton.IsEnabled = true;
                    RecoveryProgressBorder.IsVisible = false;
                    return;
                }

                // Any answer other than the V3 option selects V2.
                variantToFlash = userChoice == AppResources.DeviceSettings_RecoverSpiramV3 ? FirmwareVariant.V3 : FirmwareVariant.V2;
            }

            ObnoZa.Lib.Util.FileLogger.Log($"[Recovery] Selected firmware variant: {variantToFlash}");

            // The using declaration keeps the package alive until the method exits, so it stays
            // valid through flashing.
            using var firmware = FirmwarePackage.FromEmbeddedResources(variantToFlash);

            // Validation runs before erasing, so a bad package never leads to a wiped device.
            if (!firmware.Validate(out string validationError))
            {
                await DisplayAlertAsync(AppResources.Common_Error, string.Format(AppResources.DeviceSettings_RecoverFirmwareInvalid, validationError), AppResources.Button_OK);
                RecoverDeviceButton.IsEnabled = true;
                RecoveryProgressBorder.IsVisible = false;
                return;
            }

            RecoveryStatusLabel.Text = AppResources.DeviceSettings_RecoverErasing;
            // A false result aborts before flashing, leaving the device erased.
            bool erased = await runner.EraseFlashAsync(port);
            ObnoZa.Lib.Util.FileLogger.Log($"[Recovery] EraseFlashAsync={erased}");

            if (!erased)
            {
                AnalyticsClient.Instance.FireAndForgetSendEvent("/Settings", "recover-device-erase-failed");
                await DisplayAlertAsync(AppResources.Common_Error, AppResources.DeviceSettings_RecoverEraseFailed, AppResources.Button_OK);
                RecoverDeviceButton.IsEnabled = true;
                RecoveryProgressBorder.IsVisible = false;
                return;
            }

            // The bar is reset because erasing reports no progress. The progress callback drives
            // it from here.
            RecoveryProgressBar.Progress = 0;
            RecoveryStatusLabel.Text = string.Format(AppResources.DeviceSettings_RecoverFlashing, 0);

            // The progress object created above receives updates during this call and marshals
            // them to the main thread.
            bool flashed = await runner.FlashFirmwareAsync(port, firmware, progress);

            if (flashed)
            {
                AnalyticsClient.Instance.FireAndForgetSendEvent("/Settings", "recover-device-success");
                await DisplayAlertAsync(AppResources.Common_Success, AppResources.DeviceSettings_RecoverSuccess, AppResources.Button_OK);
            }
            else
            {
                AnalyticsClient.Instance.FireAndForgetSendEvent("/Settings", "recover-device-flash-failed");
                await DisplayAlertAsync(AppResources.Common_Error, AppResources.DeviceSettings_RecoverFailed, AppResources.Button_OK);
            }

            // Reached after both the success and failure alerts.
            RecoverDeviceButton.IsEnabled = true;
            RecoveryProgressBorder.IsVisible = false;
        }
        catch (Exception ex)
        {
            // The full exception, including its stack trace, goes to the log file before Sentry
            // capture and the user alert.
            ObnoZa.Lib.Util.FileLogger.Log($"[Recovery] Unhandled exception: {ex}");
            AnalyticsClient.Instance.FireAndForgetSendEvent("/Settings", "recover-device-error");
            SentryHelper.CaptureManualException(ex, "Device recovery failed", true, "continue");
            await DisplayAlertAsync(AppResources.Common_Error, AppResources.DeviceSettings_RecoverFailed, AppResources.Button_OK);
            // The UI is restored here as well, since the exception may come from any step after
            // the lock.
            RecoverDeviceButton.IsEnabled = true;
            RecoveryProgressBorder.IsVisible = false;
        }
    }
}
