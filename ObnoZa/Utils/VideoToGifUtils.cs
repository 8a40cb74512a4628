using Microsoft.Maui.Storage;
using SkiaSharp;

namespace ObnoZa.Utils;

/// <summary>
/// Converts a segment of a video into an animated GIF file.
///
/// The segment is sampled at about 10 fps into a number of frames spread
/// evenly over it (between 6 and 200). Every frame is scaled down to cover
/// <see cref="CoverWidth"/> x <see cref="CoverHeight"/>. When the encoded file
/// is larger than <see cref="MaxGifBytes"/>, every second frame is dropped and
/// the frame delay doubled until it fits or only the minimum frame count is left.
///
/// Frames are decoded by <see cref="VideoFrameExtractor"/> and encoded by
/// <see cref="SimpleGifEncoder"/>.
/// </summary>
public static class VideoToGifUtils
{
    /// <summary>Maximum clip length in seconds.</summary>
    public const double MaxClipSeconds = 3.0;

    /// <summary>
    /// Sampling rate used for the size-based frame count:
    /// round(length.TotalSeconds * 10), clamped into
    /// [MinFrameCount, MaxFrameCount].
    /// </summary>
    public const int TargetFramesPerSecond = 10;

    /// <summary>Minimum decoded frame count per converted segment.</summary>
    public const int MinFrameCount = 6;

    /// <summary>Maximum decoded frame count per converted segment.</summary>
    public const int MaxFrameCount = 200;

    /// <summary>
    /// Size limit for the produced .gif files (1 MB). Larger results are
    /// re-encoded with fewer frames.
    /// </summary>
    public const long MaxGifBytes = 1024 * 1024;

    private const int ProbeFrameCount = 24;
    private const double GrowthSafetyFactor = 0.88;
    private const int ExtractionBatchSize = 10;
    private const int CoverWidth = 240;
    private const int CoverHeight = 280;

    /// <summary>Video duration (probe).</summary>
    public static Task<TimeSpan> GetVideoDurationAsync(string videoPath) =>
        VideoFrameExtractor.GetDurationAsync(videoPath);

    /// <summary>Decodes a single frame at <paramref name="position"/>, scales it
    /// to cover CoverWidth x CoverHeight and returns it as PNG bytes.
    /// Null when no frame could be decoded.</summary>
    public static async Task<byte[]?> GetPreviewFramePngAsync(string videoPath, TimeSpan position, CancellationToken ct = default)
    {
        var frames = await VideoFrameExtractor.GetFramesAsync(videoPath, new[] { position }, ct);
        if (frames.Count == 0)
            return null;

        // Only the first frame is used; every returned frame is disposed after scaling.
        using var cover = ScaleToCover(frames[0]);
        foreach (var frame in frames)
            frame.Dispose();

        using var image = SKImage.FromBitmap(cover);
        using var data = image.Encode(SKEncodedImageFormat.Png, 90);
        return data?.ToArray();
    }

    /// <summary>
    /// Converts the segment <paramref name="start"/> + <paramref name="length"/>
    /// of the video into an animated .gif file in the app cache directory and
    /// returns its path. Returns null when no frames could be decoded.
    /// </summary>
    /// <param name="frameCount">&gt; 0: encode with exactly this many frames.
    /// 0: round(seconds * 10) clamped to 6..200; a smaller probe is encoded first
    /// and the count is grown only as far as the size budget allows.</param>
    public static async Task<string?> ConvertSegmentToGifAsync(string videoPath, TimeSpan start, TimeSpan length, int frameCount = 0, IProgress<float>? progress = null, CancellationToken ct = default)
    {
        // Zero or a negative count means automatic sizing. Example: a 3 s clip gives round(30) =
        // 30, clamped to 6..200, so 30 frames; a 0.2 s clip gives 2, raised to 6.
        var desiredCount = frameCount > 0
            ? frameCount
            : Math.Clamp((int)Math.Round(length.TotalSeconds * TargetFramesPerSecond), MinFrameCount, MaxFrameCount);
        // An explicit count is used as is and never probed.
        var probeCount = frameCount > 0 ? desiredCount : Math.Min(desiredCount, ProbeFrameCount);
        // Growth is possible only in automatic mode when the desired count exceeds the probe of 24
        // frames, e.g. 30 desired from a 24-frame probe.
        var mayGrow = probeCount < desiredCount;

        // The progress share of extraction depends on whether a second pass may follow: 0..0.3
        // with growth, 0..0.7 without.
        var gifFrames = await ExtractScaledFramesAsync(
            videoPath, start, length, probeCount, progress, 0f, mayGrow ? 0.3f : 0.7f, ct);
        if (gifFrames.Count == 0)
            return null;

        // A fresh GUID name per call keeps concurrent conversions from writing the same cache
        // file.
        var outputPath = Path.Combine(FileSystem.CacheDirectory, $"video_{Guid.NewGuid():N}.gif");
        try
        {
            var probeEncodeProgress = mayGrow
                ? progress is not null
                    ? new Action<float>(f => progress.Report(0.3f + (0.4f - 0.3f) * f))
                    : null
                : progress is not null
                    ? new Action<float>(f => progress.Report(0.7f + (0.95f - 0.7f) * f))
                    : null;

            await Task.Run(() => SimpleGifEncoder.EncodeAnimatedToFile(gifFrames, outputPath, 0,
                probeEncodeProgress), ct);

            if (mayGrow)
            {
                // Estimate how many frames fit into the size budget from the
                // probe's average frame size.
                var fileInfo = new FileInfo(outputPath);
                // At least 1 byte per frame keeps the division below from dividing by zero.
                var averageFrameBytes = Math.Max(1, fileInfo.Length / gifFrames.Count);
                // Example: a 240 KB probe of 24 frames averages 10 KB per frame, so 1048576 * 0.88
                // / 10240 gives 90 frames before clamping.
                var budgetedCount = (int)(MaxGifBytes * GrowthSafetyFactor / averageFrameBytes);
                // The plan never goes below the frames already decoded and never above the desired
                // count.
                var plannedCount = Math.Clamp(budgetedCount, gifFrames.Count, desiredCount);
                // Re-extraction happens only for a gain of at least a quarter, e.g. 24 probe
                // frames need a plan of 30 or more; smaller gains keep the probe result.
                if (plannedCount >= gifFrames.Count * 5 / 4)
                {
                    // The probe bitmaps are released before the list is replaced, because the
                    // finally block only sees the new list.
                    foreach (var frame in gifFrames)
                        frame.Bitmap.Dispose();
                    gifFrames = await ExtractScaledFramesAsync(
                        videoPath, start, length, plannedCount, progress, 0.4f, 0.8f, ct);
                    // The earlier file stays in the cache but null is returned when the second
                    // pass decodes nothing.
                    if (gifFrames.Count == 0)
                        return null;

                    var reencodeProgress = progress is not null
                        ? new Action<float>(f => progress.Report(0.8f + (0.95f - 0.8f) * f))
                        : null;
                    await Task.Run(() => SimpleGifEncoder.EncodeAnimatedToFile(gifFrames, outputPath, 0,
                        reencodeProgress), ct);
                }
            }

            // While the file exceeds the 1 MB limit, drop every second frame
            // (doubling the delay of the kept ones so the clip keeps its length),
            // keeping at least MinFrameCount frames.
            await Task.Run(() =>
            {
                // The file is re-read after every encode. Halving stops once it fits or at
                // MinFrameCount or fewer frames, so the result can still exceed MaxGifBytes.
                while (new FileInfo(outputPath).Length > MaxGifBytes && gifFrames.Count > MinFrameCount)
                {
                    ct.ThrowIfCancellationRequested();
                    // (n + 1) / 2 is the number of even indices kept, e.g. 7 frames keep 4.
                    var kept = new List<SimpleGifEncoder.GifFrame>((gifFrames.Count + 1) / 2);
                    for (var i = 0; i < gifFrames.Count; i++)
                    {
                        if (i % 2 == 0)
                        {
                            // Doubling the delay of each kept frame keeps the total play time
                            // roughly equal to the original.
                            gifFrames[i].DelayMs *= 2;
                            kept.Add(gifFrames[i]);
                        }
                        else
                        {
                            // Dropped frames are disposed here because they leave the list that
                            // the finally block disposes.
                            gifFrames[i].Bitmap.Dispose();
                        }
                    }
                    gifFrames = kept;
                    SimpleGifEncoder.EncodeAnimatedToFile(gifFrames, outputPath);
                }
            }, ct);

            progress?.Report(1f);
            return outputPath;
        }
        finally
        {
            // This runs on success, on cancellation and on failure, so every bitmap in the final
            // list is released after encoding.
            foreach (var frame in gifFrames)
                frame.Bitmap.Dispose();
        }
    }

    /// <summary>
    /// Decodes the requested frame positions (batches of
    /// <see cref="ExtractionBatchSize"/>) and scales every frame right after
    /// decoding it.
    /// </summary>
    private static async Task<List<SimpleGifEncoder.GifFrame>> ExtractScaledFramesAsync(
        string videoPath, TimeSpan start, TimeSpan length, int frameCount,
        IProgress<float>? progress, float progressFrom, float progressTo, CancellationToken ct)
    {
        var positions = BuildFramePositions(start, length, frameCount);
        // Frame delays have a floor of 50 ms; with a very short segment the animation plays longer
        // than the segment.
        var delayMs = Math.Max(50, (int)(length.TotalMilliseconds / frameCount));
        var gifFrames = new List<SimpleGifEncoder.GifFrame>(frameCount);

        try
        {
            for (var offset = 0; offset < positions.Count; offset += ExtractionBatchSize)
            {
                ct.ThrowIfCancellationRequested();
                // Batched decoding bounds how many full-size decoded frames exist at once; each is
                // disposed right after scaling.
                var batch = positions.Skip(offset).Take(ExtractionBatchSize).ToList();
                var decoded = await VideoFrameExtractor.GetFramesAsync(videoPath, batch, ct);

                foreach (var frame in decoded)
                {
                    using (frame)
                    {
                        gifFrames.Add(new SimpleGifEncoder.GifFrame
                        {
                            Bitmap = ScaleToCover(frame),
                            DelayMs = delayMs
                        });
                    }
                }

                // Progress is linear over frame positions, clamped to 1, and mapped into
                // [progressFrom, progressTo].
                var done = Math.Min(1f, (float)(offset + batch.Count) / positions.Count);
                progress?.Report(progressFrom + (progressTo - progressFrom) * done);
            }
        }
        catch
        {
            // A cancellation or decode failure releases the scaled bitmaps already built before
            // rethrowing.
            foreach (var frame in gifFrames)
                frame.Bitmap.Dispose();
            throw;
        }

        return gifFrames;
    }

    /// <summary>
    /// Uniform timestamps inside [start, start+length):
    /// start + i*length/n for i in 0..n-1, so the first frame is AT the
    /// segment start and the last one falls just before its end.
    /// </summary>
    private static List<TimeSpan> BuildFramePositions(TimeSpan start, TimeSpan length, int frameCount)
    {
        var positions = new List<TimeSpan>(frameCount);
        // Example: length 3000 ms and 30 frames gives a 100 ms step, so positions fall at start+0,
        // +100, ... +2900.
        var stepMs = length.TotalMilliseconds / frameCount;
        for (var i = 0; i < frameCount; i++)
        {
            positions.Add(start + TimeSpan.FromMilliseconds(stepMs * i));
        }
        return positions;
    }

    /// <summary>
    /// Scales the frame down, keeping its aspect ratio, so that it just covers
    /// CoverWidth x CoverHeight. Frames that are already small enough are
    /// copied unchanged.
    /// </summary>
    private static SKBitmap ScaleToCover(SKBitmap source)
    {
        // The larger of the two ratios makes both sides at least reach the target. Example:
        // 1920x1080 gives max(0.125, 0.259) = 0.259, which yields about 498x280.
        var factor = Math.Max(CoverWidth / (float)source.Width, CoverHeight / (float)source.Height);
        // A factor of 1 or more means the source is no larger than the cover box on some side, and
        // it is copied unscaled.
        if (factor >= 1f)
            return source.Copy();

        // Math.Max guards against rounding leaving a side one pixel short of the cover size.
        var width = Math.Max(CoverWidth, (int)Math.Round(source.Width * factor));
        var height = Math.Max(CoverHeight, (int)Math.Round(source.Height * factor));
        return source.Resize(new SKImageInfo(width, height, source.ColorType, source.AlphaType),
            new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
    }
}
