/*
 * Adds a step to the Windows Image handler mapping that reloads local image files, except GIFs,
 * through a BitmapImage decoded at the view's requested size. ConfigureHighQualityDownscale
 * registers the step, which then runs whenever the handler maps an image. A marker made of the
 * path and the rounded size is attached to the WinUI Image, so the same file at the same size is
 * decoded once. The marker is cleared on failure so a later mapping can retry.
 */
using Microsoft.Maui.Handlers;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media.Imaging;
using WImage = Microsoft.UI.Xaml.Controls.Image;

namespace ObnoZa.Platforms.Windows;

/// <summary>
/// Requests a decode size that matches the rendered tile from file-backed preset
/// thumbnails; WinUI otherwise decodes large local files at native size and
/// scales them down to the tile.
/// </summary>
internal static class ImageHandlerExtensions
{
    const string MapperKey = "ObnoZaHiQualityDownscale";
    /// <summary>
    /// Holds the last path-and-size marker applied to a WinUI Image; null means no downscaled load
    /// has run or the last one failed.
    /// </summary>
    private static readonly DependencyProperty LoadMarkerProperty =
        DependencyProperty.RegisterAttached(
            "ObnoZaLoadMarker",
            typeof(string),
            typeof(ImageHandlerExtensions),
            new PropertyMetadata(null));

    public static void ConfigureHighQualityDownscale()
    {
        ImageHandler.Mapper.AppendToMapping(MapperKey, (handler, view) =>
        {
            if (view.Source is not IFileImageSource fileSource)
                return;

            var filePath = fileSource.File;
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                return;

            // Let WinUI animate GIFs at their native resolution.
            if (filePath.EndsWith(".gif", StringComparison.OrdinalIgnoreCase))
                return;

            var targetW = view.Width;
            var targetH = view.Height;
            // Only views with a positive numeric width and height are handled; NaN or non-positive
            // sizes leave WinUI's own load in place.
            if (double.IsNaN(targetW) || double.IsNaN(targetH) || targetW <= 0 || targetH <= 0)
                return;

            var platformImage = handler.PlatformView;
            // Sizes are rounded up, so a 119.2 by 80 view gives the suffix 120x80, the same size
            // the decoder is asked for.
            var marker = $"{filePath}|{(int)Math.Ceiling(targetW)}x{(int)Math.Ceiling(targetH)}";
            if (platformImage.GetValue(LoadMarkerProperty) as string == marker)
                return;

            // Apply on next UI-lane turn so the control has final arranged bounds.
            platformImage.DispatcherQueue.TryEnqueue(
                DispatcherQueuePriority.Low,
                async () =>
                {
                    try
                    {
                        // Checked again because several mappings can be queued before the first
                        // runs; setting the marker before the await makes later queued items for
                        // the same key stop here.
                        if (platformImage.GetValue(LoadMarkerProperty) as string == marker)
                            return;
                        platformImage.SetValue(LoadMarkerProperty, marker);

                        var bitmap = new BitmapImage
                        {
                            DecodePixelType = DecodePixelType.Logical,
                            DecodePixelWidth = (int)Math.Ceiling(targetW),
                            DecodePixelHeight = (int)Math.Ceiling(targetH),
                        };

                        // The error is held rather than thrown at once so the stream is disposed
                        // before the outer catch handles the failure.
                        Exception? error = null;
                        var opened = File.OpenRead(filePath);
                        try
                        {
                            await bitmap.SetSourceAsync(opened.AsRandomAccessStream());
                            platformImage.Source = bitmap;
                        }
                        catch (Exception ex)
                        {
                            error = ex;
                        }

                        await opened.DisposeAsync();
                        if (error is not null)
                            throw error;
                    }
                    catch
                    {
                        // Clearing the marker lets the next mapping with the same path and size
                        // try again instead of being skipped.
                        platformImage.ClearValue(LoadMarkerProperty);
                    }
                });
        });
    }
}
