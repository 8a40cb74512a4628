#if WINDOWS
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Media.Editing;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;
#else
using FFMpegCore;
#endif
using SkiaSharp;

namespace ObnoZa.Utils;

public static class VideoFrameExtractor
{
    public static async Task<TimeSpan> GetDurationAsync(string videoPath)
    {
#if WINDOWS
        var file = await StorageFile.GetFileFromPathAsync(videoPath);
        var clip = await MediaClip.CreateFromFileAsync(file);
        return clip.OriginalDuration;
#else
        return (await FFProbe.AnalyseAsync(videoPath)).Duration;
#endif
    }

    /// <summary>
    /// Returns one bitmap for each position that decoded. Positions that fail are dropped, so the
    /// list can be shorter than positions and indices need not line up. The caller owns the
    /// bitmaps.
    /// </summary>
    public static async Task<List<SKBitmap>> GetFramesAsync(
        string videoPath,
        IReadOnlyList<TimeSpan> positions,
        CancellationToken ct = default)
    {
#if WINDOWS
        var file = await StorageFile.GetFileFromPathAsync(videoPath);
        var clip = await MediaClip.CreateFromFileAsync(file);

        var composition = new MediaComposition();
        composition.Clips.Add(clip);

        var frames = new List<SKBitmap>(positions.Count);

        foreach (var position in positions)
        {
            // Cancellation is checked only between frames, so a thumbnail request already in
            // progress runs to completion. Frames decoded before the throw are not disposed here.
            ct.ThrowIfCancellationRequested();

            var imageStream = await composition.GetThumbnailAsync(
                position,
                0,
                0,
                VideoFramePrecision.NearestFrame);

            using (imageStream)
            {
                var bmp = DecodeImageStream(imageStream);
                // The fallback decodes the same stream again, so each decoder seeks back to 0
                // first; the earlier attempt may have left the position at the end.
                bmp ??= await DecodeViaBitmapDecoderAsync(imageStream);
                if (bmp != null)
                    frames.Add(bmp);
            }
        }

        return frames;
#else
        // Decoded by Debian's ffmpeg: one PNG snapshot per position, read back and deleted.
        var frames = new List<SKBitmap>(positions.Count);
        foreach (var position in positions)
        {
            ct.ThrowIfCancellationRequested();
            var png = Path.Combine(Path.GetTempPath(), $"frame_{Guid.NewGuid():N}.png");
            try
            {
                await FFMpeg.Snapshot(videoPath, png, captureTime: position).ProcessAsynchronously(cancellationToken: ct);
                var bmp = File.Exists(png) ? SKBitmap.Decode(png) : null;
                if (bmp != null)
                    frames.Add(bmp);
            }
            finally
            {
                File.Delete(png);
            }
        }

        return frames;
#endif
    }
#if WINDOWS

    /// <summary>
    /// Decode a WinRT image stream into SKBitmap via SKBitmap.Decode.
    /// </summary>
    private static SKBitmap? DecodeImageStream(IRandomAccessStreamWithContentType imageStream)
    {
        try
        {
            imageStream.Seek(0);
            // The adapter is left undisposed: disposing it would close imageStream, which the caller owns.
            var stream = imageStream.AsStreamForRead();
            return SKBitmap.Decode(stream);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Fallback: decode via BitmapDecoder + PixelData (BGRA8).
    /// </summary>
    private static async Task<SKBitmap?> DecodeViaBitmapDecoderAsync(IRandomAccessStreamWithContentType imageStream)
    {
        try
        {
            imageStream.Seek(0);

            var decoder = await BitmapDecoder.CreateAsync(imageStream);

            // Bgra8 premultiplied matches the Bgra8888/Premul bitmap below, so the bytes copy over
            // with no conversion. Example: 320x180 gives 320*180*4 = 230400 bytes.
            var pixelData = await decoder.GetPixelDataAsync(
                BitmapPixelFormat.Bgra8,
                BitmapAlphaMode.Premultiplied,
                new BitmapTransform(),
                ExifOrientationMode.RespectExifOrientation,
                ColorManagementMode.DoNotColorManage
            );

            var pixels = pixelData.DetachPixelData();
            var bmp = new SKBitmap((int)decoder.PixelWidth, (int)decoder.PixelHeight, SKColorType.Bgra8888, SKAlphaType.Premul);
            Marshal.Copy(pixels, 0, bmp.GetPixels(), pixels.Length);
            return bmp;
        }
        catch
        {
            return null;
        }
    }
#endif
}
