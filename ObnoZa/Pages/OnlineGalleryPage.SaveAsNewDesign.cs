/*
 * Downloads a gallery image, asks the user for a color and name in a popup, and stores the image
 * as a new design. The bytes go to a cache file first, whose ambient or dominant color seeds the
 * popup. FormatImageForDevice then produces the file that is copied into the app data directory
 * under a shortened, randomized name. Any exception along the way is shown as an error alert on
 * the main thread.
 */
using System;
using System.Drawing;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using ObnoZa.Model.DataModel;
using ObnoZa.Model.Enum;
using ObnoZa.Popups;
using ObnoZa.Resources.Strings;
using ObnoZa.Utils;
using CommunityToolkit.Maui;
using CommunityToolkit.Maui.Extensions;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;
using SkiaSharp;
using ColorUtils = ObnoZa.Utils.ColorUtils;
using QRCoder;
using System.IO;

namespace ObnoZa.Pages
{
    public partial class OnlineGalleryPage : ContentPage
    {
        private async Task SaveAsNewDesignAsync(IgImage item)
        {
            try
            {
                using var httpClient = new HttpClient();
                // GetByteArrayAsync throws on a non-success status code, which lands in the catch
                // block below.
                var bytes = await httpClient.GetByteArrayAsync(item.Url);

                var extension = item.OriginalExtension;
                if (string.IsNullOrEmpty(extension))
                {
                    extension = ".png";
                }

                // The "N" format gives 32 hex digits without hyphens, so each download gets its
                // own cache file.
                var fileName = $"ig_{Guid.NewGuid():N}{extension}";
                var tempPath = Path.Combine(FileSystem.CacheDirectory, fileName);
                await File.WriteAllBytesAsync(tempPath, bytes);

                SKColor color;
                // Only "#RRGGBB" strings are used directly, e.g. "#1A2B3C" gives SKColor(26, 43,
                // 60); any other form falls back to the dominant color of the downloaded file.
                if (!string.IsNullOrEmpty(item.AmbientColor) && item.AmbientColor.StartsWith("#") && item.AmbientColor.Length == 7)
                {
                    var ambient = System.Drawing.ColorTranslator.FromHtml(item.AmbientColor);
                    color = new SKColor(ambient.R, ambient.G, ambient.B);
                }
                else
                {
                    color = ColorUtils.ConvertToSkColor(ColorUtils.GetDominantColor(tempPath));
                }

                var popup = new SaveAsNewDesignPopup(color, item.Title);
                await this.ShowPopupAsync(popup);

                var result = popup.Result;
                // A null result means the popup closed without confirming, so nothing is saved and
                // the cache file remains.
                if (result == null)
                {
                    return;
                }

                // Uppercase hex without '#', e.g. red 255, green 128, blue 0 gives "FF8000".
                var colorHex = $"{result.Color.Red:X2}{result.Color.Green:X2}{result.Color.Blue:X2}";
                // A blank name falls back to the gallery title.
                var designName = string.IsNullOrWhiteSpace(result.Name) ? item.Title : result.Name.Trim();

                var formattedPath = await FormatImageForDevice(tempPath);
                if (string.IsNullOrEmpty(formattedPath))
                {
                    return;
                }

                var formattedExtension = Path.GetExtension(formattedPath);
                // Splitting on invalid characters and rejoining with "_" replaces each one, e.g.
                // "a/b" becomes "a_b".
                var safeName = string.Join("_", designName.Split(Path.GetInvalidFileNameChars()));
                if (safeName.Length > 20)
                {
                    safeName = safeName.Substring(0, 20);
                }

                // The first 8 characters of a random file name come before its dot, giving a
                // random suffix.
                var suffix = Path.GetRandomFileName().Substring(0, 8);
                var targetName = string.Concat(safeName, "_", suffix, formattedExtension);
                // A name longer than ExternalPerPage is cut to that many characters and the
                // extension is appended again.
                if (targetName.Length > ExternalPerPage)
                {
                    targetName = string.Concat(targetName.Substring(0, ExternalPerPage), formattedExtension);
                }

                var targetPath = Path.Combine(CustomAppInfoService.CustomAppDataDirectory(), targetName);
                File.Copy(formattedPath, targetPath, true);

                var design = new ObnoZaImageModel(designName, targetPath, colorHex, 127, false);
                design.TextImageParameters.ImageSource = targetPath;
                design.TextImageParameters.ImageScaleMode = ImageScaleMode.Fill;
                // The design only persists after SaveDesignsImageList runs.
                UserSettings.Instance.DesignsImageList.Add(design);
                UserSettings.Instance.SaveDesignsImageList();

                await MainThread.InvokeOnMainThreadAsync(() => OnDesignSaved(designName));
            }
            catch (Exception ex)
            {
                await MainThread.InvokeOnMainThreadAsync(() => DisplayAlertAsync(AppResources.Common_Error, ex.Message, AppResources.Button_OK));
            }
        }

        private void OnDesignSaved(string designName) =>
            this.ShowPopup(new InfoPopup(string.Format(AppResources.Gallery_DesignSaved, designName)));
    }
}
