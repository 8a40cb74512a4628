/*
 * Shows a popup for sharing one design through a link and QR code, keyed by the file name of the
 * design's image. The constructor looks up a stored share record for that key. If the record has
 * not expired, the active panel shows the record. Otherwise an expired record is deleted and an
 * upload is queued. The upload exports the design bundle, sends it through the share client and
 * saves the returned tokens. It then raises RequestReopen and closes, so the next instance finds
 * the fresh record. At most one of EmptyState, BusyState and ActiveState is visible at a time.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using ObnoZa.Model.DataModel;
using ObnoZa.Resources.Strings;
using ObnoZa.Services;
using ObnoZa.Utils;
using CommunityToolkit.Maui;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using QRCoder;

namespace ObnoZa.Popups
{
	public partial class ShareDesignPopup : Popup
	{
		/// <summary>
		/// The design being shared; its image file name is the key for the stored share record.
		/// </summary>
		private readonly ObnoZaImageModel _design;

		/// <summary>
		/// Set only by ShowActive and cleared after a successful revoke; copy and revoke do nothing
		/// while it is null.
		/// </summary>
		private DesignShareRecord _record;

		/// <summary>
		/// Raised after a new share link has been created, so the caller can re-open
		/// the popup with the stored share record.
		/// </summary>
		public event EventHandler<ObnoZaImageModel> RequestReopen;

		public ShareDesignPopup(ObnoZaImageModel design)
		{
			InitializeComponent();
			_design = design;
			DesignNameLabel.Text = design.Name;

			DesignShareRecord designShareRecord = UserSettings.Instance.GetDesignShareRecord(GetDesignKey());
			// Expiry is compared against UTC now, so a record is active only while ExpiresAt is
			// strictly in the future.
			if (designShareRecord != null && designShareRecord.ExpiresAt > DateTimeOffset.UtcNow)
			{
				ShowActive(designShareRecord);
				return;
			}
			if (designShareRecord != null)
			{
				// Already expired. Drop the record so we don't show stale UI.
				UserSettings.Instance.RemoveDesignShareRecord(designShareRecord.DesignFileName);
			}
			ShowEmpty();
			// The upload is queued on the dispatcher rather than called here, so it starts after
			// the constructor has returned.
			Dispatcher.Dispatch((Action)delegate
			{
				OnGenerateClicked(this, EventArgs.Empty);
			});
		}

		private string GetDesignKey()
		{
			// For example, an ImagePath of "designs/rose.png" gives "rose.png"; a null ImagePath
			// gives an empty key.
			return Path.GetFileName(_design.ImagePath ?? string.Empty);
		}

		private void ShowEmpty()
		{
			EmptyState.IsVisible = true;
			BusyState.IsVisible = false;
			ActiveState.IsVisible = false;
		}

		private void ShowBusy(string label)
		{
			BusyLabel.Text = label;
			EmptyState.IsVisible = false;
			BusyState.IsVisible = true;
			ActiveState.IsVisible = false;
		}

		private void ShowActive(DesignShareRecord record)
		{
			_record = record;
			// Expiry is stored as a DateTimeOffset but shown in the device's local time.
			ExpiryLabel.Text = string.Format(global::ObnoZa.Resources.Strings.AppResources.ShareDesign_LinkExpires, record.ExpiresAt.LocalDateTime);
			// Clearing first keeps repeated calls, such as after a failed revoke, from stacking
			// several QR images.
			QrCodeContainer.Children.Clear();
			RenderQrCode(DesignBundleService.BuildDeepLink(record.Token));
			EmptyState.IsVisible = false;
			BusyState.IsVisible = false;
			ActiveState.IsVisible = true;
		}

		private void RenderQrCode(string deepLink)
		{
			try
			{
				using QRCodeGenerator qRCodeGenerator = new QRCodeGenerator();
				using QRCodeData data = qRCodeGenerator.CreateQrCode(deepLink, QRCodeGenerator.ECCLevel.Q, false, false, QRCodeGenerator.EciMode.Default, -1);
				using PngByteQRCode pngByteQRCode = new PngByteQRCode(data);
				// The PNG is drawn at 10 pixels per QR module.
				byte[] pngBytes = pngByteQRCode.GetGraphic(10, true);
				QrCodeContainer.Children.Add(new Image
				{
					Source = ImageSource.FromStream(() => new MemoryStream(pngBytes)),
					WidthRequest = 240.0,
					HeightRequest = 240.0
				});
			}
			catch (Exception)
			{
			}
		}

		private async void OnGenerateClicked(object sender, EventArgs e)
		{
			IDesignShareTransport currentTransport = DesignShareTransport.Current;
			// Uploading needs the concrete ObnoZaShareClient; any other transport gets the
			// not-available message.
			if (!(currentTransport is ObnoZaShareClient obnoZaShareClient))
			{
				await ShowFailureAsync(global::ObnoZa.Resources.Strings.AppResources.Designs_LinkImport_NotAvailable);
				return;
			}
			ShowBusy(global::ObnoZa.Resources.Strings.AppResources.ShareDesign_Uploading);
			try
			{
				ShareUploadResult result;
				using (MemoryStream bundleStream = new MemoryStream())
				{
					await DesignBundleService.ExportAsync(_design, bundleStream);
					// The stream is rewound after export so that the upload reads the bundle from
					// the start.
					bundleStream.Position = 0L;
					result = await obnoZaShareClient.UploadBundleAsync(bundleStream);
				}
				// A missing token is treated as an upload failure, and the user is returned to the
				// empty panel.
				if (string.IsNullOrEmpty(result.Token))
				{
					await ShowFailureAsync(global::ObnoZa.Resources.Strings.AppResources.ShareDesign_UploadFailed);
					ShowEmpty();
					return;
				}
				DesignShareRecord record = new DesignShareRecord
				{
					DesignFileName = GetDesignKey(),
					Token = result.Token,
					RevokeToken = result.RevokeToken,
					ExpiresAt = result.ExpiresAt
				};
				UserSettings.Instance.SetDesignShareRecord(record);
				// The active panel is not shown here; the caller is expected to reopen the popup,
				// which then loads this saved record.
				this.RequestReopen?.Invoke(this, _design);
				CloseAsync();
			}
			catch (Exception)
			{
				await ShowFailureAsync(global::ObnoZa.Resources.Strings.AppResources.ShareDesign_UploadFailed);
				ShowEmpty();
			}
		}

		private async void OnCopyLinkClicked(object sender, EventArgs e)
		{
			if (_record == null)
			{
				return;
			}
			try
			{
				// The link is rebuilt from the token each time instead of being stored.
				await Clipboard.Default.SetTextAsync(DesignBundleService.BuildDeepLink(_record.Token));
				Page page = Application.Current?.Windows.FirstOrDefault()?.Page;
				if (page != null)
				{
					await page.DisplayAlertAsync(global::ObnoZa.Resources.Strings.AppResources.Common_Success, global::ObnoZa.Resources.Strings.AppResources.ShareDesign_LinkCopied, global::ObnoZa.Resources.Strings.AppResources.Button_OK);
				}
			}
			catch (Exception)
			{
			}
		}

		private async void OnRevokeClicked(object sender, EventArgs e)
		{
			if (_record == null)
			{
				return;
			}
			if (!(DesignShareTransport.Current is ObnoZaShareClient obnoZaShareClient))
			{
				await ShowFailureAsync(global::ObnoZa.Resources.Strings.AppResources.Designs_LinkImport_NotAvailable);
				return;
			}
			ShowBusy(global::ObnoZa.Resources.Strings.AppResources.ShareDesign_Revoking);
			// If the server refuses the revoke, the same record is shown again and stays saved.
			if (!(await obnoZaShareClient.RevokeAsync(_record.Token, _record.RevokeToken)))
			{
				await ShowFailureAsync(global::ObnoZa.Resources.Strings.AppResources.ShareDesign_RevokeFailed);
				ShowActive(_record);
				return;
			}
			// The local record is removed only after the server confirms the revoke.
			UserSettings.Instance.RemoveDesignShareRecord(_record.DesignFileName);
			_record = null;
			ShowEmpty();
		}

		private void OnCloseButtonClicked(object sender, EventArgs e)
		{
			CloseAsync();
		}

		private static Task ShowFailureAsync(string message)
		{
			// Alerts are marshalled to the main thread because callers may continue on another
			// thread after an await.
			return MainThread.InvokeOnMainThreadAsync(delegate
			{
				Page page = Application.Current?.Windows.FirstOrDefault()?.Page;
				return (page != null) ? page.DisplayAlertAsync(global::ObnoZa.Resources.Strings.AppResources.Common_Error, message, global::ObnoZa.Resources.Strings.AppResources.Button_OK) : Task.CompletedTask;
			});
		}
	}
}
