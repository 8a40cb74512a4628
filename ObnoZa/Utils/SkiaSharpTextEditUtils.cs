using System.Text.RegularExpressions;
using ObnoZa.Model.Enum;
using SkiaSharp;

namespace ObnoZa.Utils;

/// <summary>
/// Renders wrapped text onto a 240×280 still image or onto every frame of a GIF with SkiaSharp,
/// then saves it to one of two alternating output files. The SkiaSharp counterpart of
/// MagickTextEditUtils.
/// </summary>
public static class SkiaSharpTextEditUtils
{
    private const int CanvasWidth = 240;
    private const int CanvasHeight = 280;

    /// <summary>
    /// The pages refuse files over 1 MiB, so a larger GIF loses every second frame until it fits.
    /// </summary>
    private const long MaxGifBytes = 1024 * 1024;

    /// <summary>
    /// Flips before every save, so consecutive calls alternate between the "0" and "1" files.
    /// </summary>
    private static bool _pathNumberSwitcher;

    /// <summary>
    /// Set by every <see cref="DealWithGif"/> call: whether frames were dropped to fit the size limit.
    /// </summary>
    public static OptimizationInfo? LastOptimizationInfo { get; private set; }

    /// <summary>
    /// Draws the text on the picture at filePath (or on the background colour when it is empty or
    /// the file is gone) and returns the path of the saved 240×280 PNG. With
    /// useOriginalSizeAndPosition the picture keeps its own size, centred on the canvas; otherwise
    /// it is scaled onto the canvas as scaleMode says. Progress runs from 0 to 100.
    /// </summary>
    public static string DealWithImage(
        string filePath,
        string text,
        SKColor textColor,
        SKColor backgroundColor,
        string fontFamily = "Arial",
        SKTextAlign textAlign = SKTextAlign.Center,
        float textSize = 20,
        float paddingTop = 5,
        float paddingLeftRight = 5,
        bool isBoldText = false,
        bool isItalicText = false,
        bool isUnderlineText = false,
        IProgress<float>? progress = null,
        bool useOriginalSizeAndPosition = false,
        TextVerticalAlign verticalAlign = TextVerticalAlign.Top,
        ImageScaleMode scaleMode = ImageScaleMode.Fit)
    {
        // A GIF gives its first frame here.
        using var source = string.IsNullOrEmpty(filePath) || !File.Exists(filePath)
            ? null
            : SKBitmap.Decode(filePath) ?? throw new InvalidDataException($"Cannot decode {filePath}");
        progress?.Report(10);

        var render = CreateRenderer(text, textColor, backgroundColor, fontFamily, textAlign, textSize, paddingTop,
            paddingLeftRight, isBoldText, isItalicText, isUnderlineText, useOriginalSizeAndPosition, verticalAlign,
            scaleMode);
        using var image = render(source);
        progress?.Report(80);

        var outputPath = NextOutputPath(".png");
        using (var stream = File.Create(outputPath))
        {
            image.Encode(stream, SKEncodedImageFormat.Png, 100);
        }

        progress?.Report(100);
        return outputPath;
    }

    /// <summary>
    /// Same as <see cref="DealWithImage"/> for every frame of the GIF at filePath, keeping each
    /// frame's delay, and returns the path of the saved GIF. Runs off the calling thread.
    /// </summary>
    public static Task<string> DealWithGif(
        string filePath,
        string text,
        SKColor textColor,
        SKColor backgroundColor,
        string fontFamily = "Arial",
        SKTextAlign textAlign = SKTextAlign.Center,
        float textSize = 20,
        float paddingTop = 5,
        float paddingLeftRight = 5,
        bool isBoldText = false,
        bool isItalicText = false,
        bool isUnderlineText = false,
        IProgress<float>? progress = null,
        bool useOriginalSizeAndPosition = false,
        TextVerticalAlign verticalAlign = TextVerticalAlign.Top,
        ImageScaleMode scaleMode = ImageScaleMode.Fit)
    {
        return Task.Run(() =>
        {
            var render = CreateRenderer(text, textColor, backgroundColor, fontFamily, textAlign, textSize, paddingTop,
                paddingLeftRight, isBoldText, isItalicText, isUnderlineText, useOriginalSizeAndPosition,
                verticalAlign, scaleMode);
            var sourceFrames = SimpleGifEncoder.LoadGifFrames(filePath);
            if (sourceFrames.Count == 0)
            {
                throw new InvalidDataException($"Cannot decode {filePath}");
            }

            var frames = new List<SimpleGifEncoder.GifFrame>(sourceFrames.Count);
            try
            {
                // Drawing takes the first half of the progress and encoding the second.
                foreach (var frame in sourceFrames)
                {
                    using (frame.Bitmap)
                    {
                        frames.Add(new SimpleGifEncoder.GifFrame { Bitmap = render(frame.Bitmap), DelayMs = frame.DelayMs });
                    }

                    progress?.Report(50f * frames.Count / sourceFrames.Count);
                }

                var outputPath = NextOutputPath(".gif");
                SimpleGifEncoder.EncodeAnimatedToFile(frames, outputPath, 0, f => progress?.Report(50 + 50 * f));

                // As in VideoToGifUtils: every second frame goes and the kept ones show twice as
                // long, so the animation keeps its length. One frame is the least it can keep.
                var originalSize = new FileInfo(outputPath).Length;
                var originalCount = frames.Count;
                while (new FileInfo(outputPath).Length > MaxGifBytes && frames.Count > 1)
                {
                    var kept = new List<SimpleGifEncoder.GifFrame>();
                    for (var i = 0; i < frames.Count; i++)
                    {
                        if (i % 2 == 0)
                        {
                            frames[i].DelayMs *= 2;
                            kept.Add(frames[i]);
                        }
                        else
                        {
                            frames[i].Bitmap.Dispose();
                        }
                    }

                    frames = kept;
                    SimpleGifEncoder.EncodeAnimatedToFile(frames, outputPath);
                }

                LastOptimizationInfo = new OptimizationInfo
                {
                    WasOptimized = frames.Count < originalCount,
                    OriginalSize = originalSize,
                    OptimizedSize = new FileInfo(outputPath).Length,
                    OptimizationType = "Frames",
                    Details = $"{originalCount} → {frames.Count} frames"
                };
                progress?.Report(100);
                return outputPath;
            }
            finally
            {
                foreach (var frame in frames)
                {
                    frame.Bitmap.Dispose();
                }
            }
        });
    }

    /// <summary>
    /// Returns a function that draws one picture (or none) with the text on a new bitmap. The text
    /// follows MagickTextEditUtils: wrapped to the width less both paddings, lines 1.2 × textSize
    /// apart, Left/Center/Right anchored at paddingLeftRight, the middle and width - paddingLeftRight.
    /// </summary>
    private static Func<SKBitmap?, SKBitmap> CreateRenderer(string text, SKColor textColor,
        SKColor backgroundColor, string fontFamily, SKTextAlign textAlign, float textSize, float paddingTop,
        float paddingLeftRight, bool isBoldText, bool isItalicText, bool isUnderlineText,
        bool useOriginalSizeAndPosition, TextVerticalAlign verticalAlign, ImageScaleMode scaleMode)
    {
        // A family that is not installed gives the default regular typeface.
        var typeface = SKTypeface.FromFamilyName(fontFamily,
            isBoldText ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal, SKFontStyleWidth.Normal,
            isItalicText ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright);

        return source =>
        {
            var (width, height) = (CanvasWidth, CanvasHeight);
            var bitmap = new SKBitmap(width, height);
            using var canvas = new SKCanvas(bitmap);
            // Transparent parts of the picture show the background colour.
            canvas.Clear(backgroundColor);

            if (source != null)
            {
                // Fit shows the whole picture centred on the background; Fill and CropToFill cover
                // the canvas and crop the overflow equally on both sides. With
                // useOriginalSizeAndPosition the scale is 1 whatever the mode.
                var scale = useOriginalSizeAndPosition ? 1f
                    : scaleMode == ImageScaleMode.Fit
                    ? Math.Min((float)width / source.Width, (float)height / source.Height)
                    : Math.Max((float)width / source.Width, (float)height / source.Height);
                var w = source.Width * scale;
                var h = source.Height * scale;
                canvas.DrawBitmap(source, SKRect.Create((width - w) / 2, (height - h) / 2, w, h),
                    new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
            }

            if (string.IsNullOrEmpty(text))
            {
                return bitmap;
            }

            // A family without a bold or italic face (or a missing family) gets them synthesised.
            using var font = new SKFont(typeface, textSize)
            {
                Embolden = isBoldText && !typeface.IsBold,
                SkewX = isItalicText && !typeface.IsItalic ? -0.25f : 0
            };
            using var paint = new SKPaint { Color = textColor, IsAntialias = true };
            var lines = WrapText(font, text, width - paddingLeftRight * 2);
            var lineHeight = textSize * 1.2f;
            var blockHeight = textSize + (lines.Count - 1) * lineHeight;

            // y is the first baseline. Top puts it at paddingTop + textSize as MagickTextEditUtils
            // does, Middle centres the block and ignores paddingTop, Bottom keeps paddingTop below it.
            var y = textSize + verticalAlign switch
            {
                TextVerticalAlign.Middle => (height - blockHeight) / 2,
                TextVerticalAlign.Bottom => height - blockHeight - paddingTop,
                _ => paddingTop
            };
            var x = textAlign switch
            {
                SKTextAlign.Left => paddingLeftRight,
                SKTextAlign.Center => width / 2f,
                _ => width - paddingLeftRight
            };

            foreach (var line in lines)
            {
                canvas.DrawText(line, x, y, textAlign, font, paint);
                if (isUnderlineText)
                {
                    var lineWidth = font.MeasureText(line);
                    var left = textAlign switch
                    {
                        SKTextAlign.Left => x,
                        SKTextAlign.Center => x - lineWidth / 2,
                        _ => x - lineWidth
                    };
                    var metrics = font.Metrics;
                    canvas.DrawRect(left, y + (metrics.UnderlinePosition ?? textSize / 10), lineWidth,
                        metrics.UnderlineThickness ?? textSize / 20, paint);
                }

                y += lineHeight;
            }

            return bitmap;
        };
    }

    private static string NextOutputPath(string extension)
    {
        _pathNumberSwitcher = !_pathNumberSwitcher;
        var switcher = _pathNumberSwitcher ? "0" : "1";
        return Path.Combine(CustomAppInfoService.CustomAppDataDirectory(), "SkiaSharpExample" + switcher + extension);
    }

    /// <summary>
    /// Same rule as MagickTextEditUtils.WrapText: the text is split into words, runs of spaces and
    /// punctuation marks, pieces keep their spacing, and a piece that does not fit starts a new
    /// line (a single piece wider than maxWidth is not broken, and an empty line comes before it
    /// when it is the first).
    /// </summary>
    private static List<string> WrapText(SKFont font, string text, float maxWidth)
    {
        var lines = new List<string>();
        var line = string.Empty;
        foreach (var word in Regex.Split(text, @"(\s+|,|\.|\;|\:|\!|\?)"))
        {
            var current = line + word;
            if (font.MeasureText(current) > maxWidth)
            {
                lines.Add(line);
                line = word;
            }
            else
            {
                line = current;
            }
        }

        if (!string.IsNullOrEmpty(line))
        {
            lines.Add(line);
        }

        return lines;
    }
}
