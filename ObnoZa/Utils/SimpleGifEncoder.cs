using System.Buffers;
using System.Runtime.InteropServices;
using SkiaSharp;

namespace ObnoZa.Utils;

/// <summary>
/// Simple GIF encoder that converts a bitmap to GIF format using LZW compression.
/// Uses 256-color palette with RGB888 to indexed color conversion.
/// </summary>
public static class SimpleGifEncoder
{
    private const int MaxColors = 256;

    /// <summary>
    /// Encodes a single bitmap to GIF format.
    /// </summary>
    public static void Encode(SKBitmap bitmap, Stream outputStream)
    {
        var width = bitmap.Width;
        var height = bitmap.Height;

        // Quantize image to palette + indexed pixels
        var (palette, indexedPixels) = QuantizeImage(bitmap);

        // Write GIF file
        WriteGif(outputStream, width, height, palette, indexedPixels);
    }

    /// <summary>
    /// Encodes a single bitmap to a GIF file.
    /// </summary>
    public static string? EncodeToFile(SKBitmap bitmap, string outputPath)
    {
        // File.Create overwrites an existing file at this path.
        using var fs = File.Create(outputPath);
        Encode(bitmap, fs);
        return outputPath;
    }

    /// <summary>
    /// Encodes multiple frames as an animated GIF.
    /// </summary>
    public static void EncodeAnimated(IList<GifFrame> frames, Stream outputStream, int loopCount = 0, Action<float>? frameProgress = null)
    {
        // An empty list writes nothing at all, not even a header, so the stream is left without a
        // valid GIF.
        if (frames.Count == 0)
            return;

        // Every frame must have these dimensions. The delta step indexes both frames' pixel arrays
        // with this width.
        var width = frames[0].Bitmap.Width;
        var height = frames[0].Bitmap.Height;

        // Build a GLOBAL palette from sampled frames (reduces flickering)
        var globalPalette = BuildGlobalPaletteFromFrames(frames);
        // Palette sizes are powers of two, so this gives the exact table size. For example, 128
        // entries give 7 bits.
        var bits = GetColorTableBits(globalPalette.Length);
        // The last palette slot is always padding or reserved, never a sampled colour, because the
        // global palette holds at most 255 colours and is sized for one more. Every frame's pixels
        // are mapped with this slot skipped, so a real pixel is never mistaken for transparency.
        byte transparentIndex = (byte)(globalPalette.Length - 1);

        // Write header
        WriteHeader(outputStream);

        // Write logical screen descriptor
        WriteLogicalScreenDescriptor(outputStream, width, height, bits);

        // Write color table
        WriteColorTable(outputStream, globalPalette);

        // Write netscape extension for looping
        WriteNetscapeExtension(outputStream, loopCount);

        byte[]? previousFramePixels = null;

        for (var i = 0; i < frames.Count; i++)
        {
            var frame = frames[i];

            // Quantize this frame using the GLOBAL palette, keeping the transparency slot free
            var (_, framePixels) = QuantizeImageWithPalette(frame.Bitmap, globalPalette, transparentIndex);

            // Calculate delay in centiseconds (GIF uses 1/100 of a second)
            var delayCentiseconds = Math.Max(2, frame.DelayMs / 10);

            if (i == 0 || previousFramePixels == null)
            {
                // First frame - write full frame
                WriteGraphicsControlExtensionWithDelay(outputStream, delayCentiseconds);
                WriteImageDescriptor(outputStream, 0, 0, width, height);
                WriteImageData(outputStream, framePixels, bits);
            }
            else
            {
                // Optimize frame - only encode what changed
                var (optimizedPixels, left, top, frameWidth, frameHeight) = OptimizeFrame(
                    framePixels,
                    previousFramePixels,
                    width,
                    height,
                    transparentIndex);

                // Write graphics control extension with transparency
                WriteGraphicsControlExtensionWithDelay(
                    outputStream,
                    delayCentiseconds,
                    hasTransparency: true,
                    transparentColorIndex: transparentIndex);

                // Write optimized frame with proper offset
                WriteImageDescriptor(outputStream, left, top, frameWidth, frameHeight);
                // The pixel count equals frameWidth * frameHeight from the descriptor, which the
                // decoder needs to place the rectangle.
                WriteImageData(outputStream, optimizedPixels, bits);
            }

            // The full quantized frame is kept, not the cropped one. The next diff must compare
            // against what the canvas shows, and disposal method 1 makes that the whole previous
            // frame.
            previousFramePixels = framePixels;

            // Progress is reported after each frame is written as a fraction of the total, so the
            // last call passes 1.0.
            if (frameProgress != null)
                frameProgress((float)(i + 1) / frames.Count);
        }

        // End of file
        outputStream.WriteByte(0x3B);
    }

    /// <summary>
    /// Encodes multiple frames as an animated GIF file.
    /// </summary>
    public static string? EncodeAnimatedToFile(IList<GifFrame> frames, string outputPath, int loopCount = 0, Action<float>? frameProgress = null)
    {
        using var fs = File.Create(outputPath);
        EncodeAnimated(frames, fs, loopCount, frameProgress);
        return outputPath;
    }

    /// <summary>
    /// Optimizes a frame by only encoding changed pixels (delta compression).
    /// Returns optimized pixel data and the bounding box of changes.
    /// </summary>
    private static (byte[] optimizedPixels, int left, int top, int width, int height) OptimizeFrame(
        byte[] currentPixels,
        byte[] previousPixels,
        int frameWidth,
        int frameHeight,
        byte transparentIndex)
    {
        // Find bounding box of changed pixels
        int minX = frameWidth;
        int minY = frameHeight;
        int maxX = -1;
        int maxY = -1;

        for (var y = 0; y < frameHeight; y++)
        {
            for (var x = 0; x < frameWidth; x++)
            {
                var index = y * frameWidth + x;
                if (currentPixels[index] != previousPixels[index])
                {
                    if (x < minX) minX = x;
                    if (x > maxX) maxX = x;
                    if (y < minY) minY = y;
                    if (y > maxY) maxY = y;
                }
            }
        }

        // If no changes, return single transparent pixel
        if (maxX < 0)
        {
            // Even an unchanged frame needs an image block, because the Graphics Control Extension
            // only applies to the image that follows it. Without this block the delay would be
            // lost. One transparent pixel at 0,0 keeps the timing and changes nothing on screen.
            return ([transparentIndex], 0, 0, 1, 1);
        }

        // Calculate optimized size
        var optWidth = maxX - minX + 1;
        var optHeight = maxY - minY + 1;
        var optimizedPixels = new byte[optWidth * optHeight];

        // Copy changed pixels, use transparent for unchanged pixels within bounding box
        for (var y = minY; y <= maxY; y++)
        {
            for (var x = minX; x <= maxX; x++)
            {
                var currentIndex = y * frameWidth + x;
                var optIndex = (y - minY) * optWidth + (x - minX);

                // Pixels that match the previous frame become transparent. This relies on disposal
                // method 1 ("do not dispose"), which leaves the earlier frame showing through. The
                // transparent index never occurs in a quantized frame, so no changed pixel can
                // vanish.
                if (currentPixels[currentIndex] == previousPixels[currentIndex])
                {
                    // Transparent (don't change this pixel)
                    optimizedPixels[optIndex] = transparentIndex;
                }
                else
                {
                    // Changed pixel - use actual color
                    optimizedPixels[optIndex] = currentPixels[currentIndex];
                }
            }
        }

        return (optimizedPixels, minX, minY, optWidth, optHeight);
    }

    /// <summary>
    /// Writes Netscape extension for animated GIF looping.
    /// </summary>
    private static void WriteNetscapeExtension(Stream stream, int loopCount)
    {
        stream.WriteByte(0x21); // Extension introducer
        stream.WriteByte(0xFF); // Application Extension
        stream.WriteByte(0x0B); // Block size
        stream.Write("NETSCAPE2.0"u8);
        stream.WriteByte(0x03); // Sub-block size
        stream.WriteByte(0x01); // Loop count sub-block ID
        // A loop count of 0 means repeat forever. Only the low 16 bits are written, little-endian.
        stream.WriteByte((byte)(loopCount & 0xFF));        // Loop count low byte
        stream.WriteByte((byte)((loopCount >> 8) & 0xFF)); // Loop count high byte
        stream.WriteByte(0x00); // Block terminator
    }

    /// <summary>
    /// Writes Graphics Control Extension with per-frame delay.
    /// </summary>
    private static void WriteGraphicsControlExtensionWithDelay(Stream stream, int delayCentiseconds, bool hasTransparency = false, byte transparentColorIndex = 0)
    {
        stream.WriteByte(0x21); // Extension introducer
        stream.WriteByte(0xF9); // Graphics Control Extension
        stream.WriteByte(0x04); // Block size

        // Packed fields:
        // Disposal method (3 bits): 1 = do not dispose (0x04)
        // Transparent color flag (1 bit): 1 if we use transparency (0x05)
        stream.WriteByte((byte)(hasTransparency ? 0x05 : 0x04));

        // Delay time (2 bytes, in 1/100 seconds)
        stream.WriteByte((byte)(delayCentiseconds & 0xFF));        // Low byte
        stream.WriteByte((byte)((delayCentiseconds >> 8) & 0xFF)); // High byte

        // Transparent color index
        stream.WriteByte(transparentColorIndex);
        stream.WriteByte(0x00); // Block terminator
    }

    /// <summary>
    /// Quantizes a frame using a pre-computed global palette.
    /// </summary>
    private static (SKColor[] palette, byte[] pixels) QuantizeImageWithPalette(
        SKBitmap bitmap,
        SKColor[] palette,
        int transparentIndex = -1)
    {
        var width = bitmap.Width;
        var height = bitmap.Height;
        var pixelCount = width * height;

        // A rented array may be longer than pixelCount, so the loops run to pixelCount and never
        // to pixels.Length.
        var pixels = ArrayPool<SKColor>.Shared.Rent(pixelCount);
        try
        {
            ExtractPixels(bitmap, pixels);

            // Map each pixel to nearest palette color
            var indexedPixels = new byte[pixelCount];
            // The cache is keyed by the full packed colour, alpha included. Each distinct colour
            // scans the palette once, and repeats reuse the stored index.
            var colorCache = new Dictionary<uint, byte>();

            for (var i = 0; i < pixelCount; i++)
            {
                var pixel = pixels[i];
                var key = (uint)pixel;

                if (!colorCache.TryGetValue(key, out var index))
                {
                    // The skipped index keeps the transparency slot out of regular pixels. The
                    // default of -1 skips nothing.
                    index = FindClosestPaletteIndex(pixel, palette, transparentIndex);
                    colorCache[key] = index;
                }

                indexedPixels[i] = index;
            }

            return (palette, indexedPixels);
        }
        finally
        {
            ArrayPool<SKColor>.Shared.Return(pixels);
        }
    }

    /// <summary>
    /// GIF frame with timing information
    /// </summary>
    public class GifFrame
    {
        public SKBitmap Bitmap { get; set; } = null!;
        /// <summary>
        /// Frames default to 100 ms, which becomes 10 centiseconds when encoded.
        /// </summary>
        public int DelayMs { get; set; } = 100; // Delay in milliseconds
    }

    /// <summary>
    /// Simple GIF info for live preview
    /// </summary>
    public class GifInfo
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public int FrameCount { get; set; }
        public int[] FrameDelaysMs { get; set; } = [];
        public int TotalDurationMs { get; set; }
        /// <summary>
        /// Integer division truncates, so for example 3 frames totalling 250 ms average 83 ms.
        /// </summary>
        public int AverageDelayMs { get; set; }
        public int BitDepth { get; set; }
    }

    /// <summary>
    /// Gets information about a GIF file (frame count, delays, dimensions).
    /// </summary>
    public static GifInfo? GetGifInfo(string filePath)
    {
        if (!File.Exists(filePath))
            return null;

        try
        {
            using var codec = SKCodec.Create(filePath);
            if (codec == null)
                return null;

            var info = codec.Info;
            var frameCount = codec.FrameCount;
            var frameInfo = codec.FrameInfo;

            var frameDelays = new int[frameCount];
            var totalDuration = 0;

            for (var i = 0; i < frameCount; i++)
            {
                // Frames without timing information count as 100 ms, the same default used by
                // LoadGifFrames and GifFrame.
                var delay = (frameInfo != null && i < frameInfo.Length) ? frameInfo[i].Duration : 100;
                frameDelays[i] = delay;
                totalDuration += delay;
            }

            // Get original bit depth from file header (SkiaSharp returns 32 for all indexed images)
            var originalBitDepth = GetOriginalBitDepth(filePath);

            return new GifInfo
            {
                Width = info.Width,
                Height = info.Height,
                FrameCount = frameCount,
                FrameDelaysMs = frameDelays,
                TotalDurationMs = totalDuration,
                AverageDelayMs = frameCount > 0 ? totalDuration / frameCount : 0,
                BitDepth = originalBitDepth
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reads the original bit depth from GIF/PNG file header.
    /// SkiaSharp reports 32-bit for indexed images (internal RGBA representation).
    /// </summary>
    private static int GetOriginalBitDepth(string filePath)
    {
        try
        {
            using var fs = File.OpenRead(filePath);
            var headerBytes = new byte[26];
            // The PNG bit depth and colour type sit at offsets 24 and 25: an 8-byte signature plus
            // the IHDR length (4), type (4), width (4) and height (4). Files shorter than 26 bytes
            // give 0.
            if (fs.Read(headerBytes, 0, headerBytes.Length) < headerBytes.Length)
                return 0;

            // GIF: Check for GIF89a or GIF87a signature
            if (headerBytes[0] == 'G' && headerBytes[1] == 'I' && headerBytes[2] == 'F')
            {
                // GIF is always 8-bit indexed color
                return 8;
            }
            // PNG: Check for PNG signature and get bit depth from IHDR
            else if (headerBytes[0] == 0x89 && headerBytes[1] == 'P' && headerBytes[2] == 'N' && headerBytes[3] == 'G')
            {
                // PNG IHDR chunk: bit depth at offset 24, color type at offset 25
                // Bit depth: 1, 2, 4, 8, or 16 bits per channel
                // Color type: 0=grayscale, 2=RGB, 3=indexed, 4=grayscale+alpha, 6=RGBA
                var bitDepth = headerBytes[24];
                var colorType = headerBytes[25];

                // Calculate total bits per pixel based on color type
                var totalBits = colorType switch
                {
                    0 => bitDepth,           // Grayscale: 1 channel
                    2 => bitDepth * 3,       // RGB: 3 channels
                    3 => bitDepth,           // Indexed: 1 channel (palette)
                    4 => bitDepth * 2,       // Grayscale+Alpha: 2 channels
                    6 => bitDepth * 4,       // RGBA: 4 channels
                    _ => bitDepth
                };

                // For example, 8-bit RGBA gives 32, 16-bit RGB gives 48 and 8-bit indexed gives 8.
                return totalBits;
            }

            // Formats other than GIF and PNG report 0, and so does any read error.
            return 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Loads all frames from a GIF file.
    /// </summary>
    public static List<GifFrame> LoadGifFrames(string filePath)
    {
        var frames = new List<GifFrame>();

        try
        {
            using var codec = SKCodec.Create(filePath);
            if (codec == null)
                return frames;

            var frameCount = codec.FrameCount;
            var frameInfo = codec.FrameInfo;

            for (var i = 0; i < frameCount; i++)
            {
                // Each frame gets its own full-size bitmap. Bitmaps in the returned list belong to
                // the caller.
                var bitmap = new SKBitmap(codec.Info.Width, codec.Info.Height);
                var result = codec.GetPixels(bitmap.Info, bitmap.GetPixels(), new SKCodecOptions(i));

                if (result == SKCodecResult.Success)
                {
                    var delay = (frameInfo != null && i < frameInfo.Length) ? frameInfo[i].Duration : 100;
                    frames.Add(new GifFrame { Bitmap = bitmap, DelayMs = delay });
                }
                else
                {
                    // A frame that fails to decode is dropped, so the list can hold fewer frames
                    // than the file.
                    bitmap.Dispose();
                }
            }
        }
        catch
        {
            // Return whatever frames we got
        }

        // Any exception stops loading early, and the frames decoded so far are still returned.
        return frames;
    }

    /// <summary>
    /// Builds a global palette from sampled frames (reduces flickering by using one palette for all frames).
    /// </summary>
    private static SKColor[] BuildGlobalPaletteFromFrames(IList<GifFrame> frames)
    {
        var colorCounts = new Dictionary<uint, int>();

        // Sample first, last, and a few middle frames to build palette
        var indicesToSample = new List<int> { 0 };
        if (frames.Count > 1)
        {
            indicesToSample.Add(frames.Count - 1);

            // Add evenly spaced frames in between
            var step = Math.Max(1, frames.Count / 10);
            for (var i = step; i < frames.Count - 1; i += step)
            {
                if (!indicesToSample.Contains(i))
                    indicesToSample.Add(i);
            }

            // Add middle frame
            var middle = frames.Count / 2;
            if (!indicesToSample.Contains(middle))
                indicesToSample.Add(middle);
        }

        foreach (var idx in indicesToSample)
        {
            var bitmap = frames[idx].Bitmap!;
            var pixelCount = bitmap.Width * bitmap.Height;
            var pixels = ArrayPool<SKColor>.Shared.Rent(pixelCount);
            try
            {
                ExtractPixels(bitmap, pixels);

                for (var i = 0; i < pixelCount; i++)
                {
                    var pixel = pixels[i];
                    // Clearing the low 3 bits groups nearby shades into 32 levels per channel. For
                    // example, red 203 becomes 200.
                    var rq = (pixel.Red >> 3) << 3;
                    var gq = (pixel.Green >> 3) << 3;
                    var bq = (pixel.Blue >> 3) << 3;
                    // The key is 24-bit RGB only, so alpha plays no part in palette choice.
                    var key = (uint)((rq << 16) | (gq << 8) | bq);

                    colorCounts.TryGetValue(key, out var count);
                    colorCounts[key] = count + 1;
                }
            }
            finally
            {
                ArrayPool<SKColor>.Shared.Return(pixels);
            }
        }

        // Take top 255 colors (leave 1 for transparency)
        var colors = colorCounts
            .OrderByDescending(kv => kv.Value)
            .Take(MaxColors - 1)
            .Select(kv => new SKColor(
                (byte)((kv.Key >> 16) & 0xFF),
                (byte)((kv.Key >> 8) & 0xFF),
                (byte)(kv.Key & 0xFF)))
            .ToArray();

        // The +1 reserves the transparency slot. For example, 100 colours become 101 and are
        // rounded up to a 128-entry table, with indices 100 to 127 black and 127 transparent. With
        // 255 colours the table is 256 entries and index 255 is transparent.
        var paletteSize = GetPaletteSize(colors.Length + 1);
        var palette = new SKColor[paletteSize];
        Array.Copy(colors, palette, colors.Length);

        // Fill remaining slots (including transparency slot) with black
        for (var i = colors.Length; i < paletteSize; i++)
            palette[i] = SKColors.Black;

        return palette;
    }

    /// <summary>
    /// Quantizes image into 256-color palette + indexed pixel data.
    /// </summary>
    private static (SKColor[] palette, byte[] pixels) QuantizeImage(SKBitmap bitmap)
    {
        var width = bitmap.Width;
        var height = bitmap.Height;
        var pixelCount = width * height;

        // Rent array from pool to avoid GC pressure
        var pixels = ArrayPool<SKColor>.Shared.Rent(pixelCount);
        try
        {
            // Extract pixels directly - much faster than GetPixel()
            ExtractPixels(bitmap, pixels);

            // Build palette using color quantization
            var palette = BuildPalette(pixels, pixelCount, MaxColors);

            // Map each pixel to nearest palette color
            var indexedPixels = new byte[pixelCount];
            var colorCache = new Dictionary<uint, byte>();

            for (var i = 0; i < pixelCount; i++)
            {
                var pixel = pixels[i];
                var key = (uint)pixel;

                if (!colorCache.TryGetValue(key, out var index))
                {
                    index = FindClosestPaletteIndex(pixel, palette);
                    colorCache[key] = index;
                }

                indexedPixels[i] = index;
            }

            return (palette, indexedPixels);
        }
        finally
        {
            ArrayPool<SKColor>.Shared.Return(pixels);
        }
    }

    /// <summary>
    /// Extract pixels from bitmap using direct memory access (much faster than GetPixel()).
    /// </summary>
    private static void ExtractPixels(SKBitmap bitmap, SKColor[] pixels)
    {
        var width = bitmap.Width;
        var height = bitmap.Height;
        var pixelCount = width * height;

        if (bitmap.ColorType == SKColorType.Rgb565)
        {
            // RGB565 format: 16 bits per pixel (5 bits red, 6 bits green, 5 bits blue)
            var ptr = bitmap.GetPixels();

            // Process pixels directly from memory
            for (var idx = 0; idx < pixelCount; idx++)
            {
                // Pixels are read as consecutive 2-byte values. The 5- and 6-bit channels are
                // shifted up without filling the low bits, so full red (31) becomes 248, not 255.
                var rgb565 = (ushort)Marshal.ReadInt16(ptr, idx * 2);

                // Extract and scale to 8-bit
                var r = (byte)(((rgb565 >> 11) & 0x1F) << 3);
                var g = (byte)(((rgb565 >> 5) & 0x3F) << 2);
                var b = (byte)((rgb565 & 0x1F) << 3);

                pixels[idx] = new SKColor(r, g, b);
            }
        }
        else
        {
            // For other formats, use standard GetPixel (slower fallback)
            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    pixels[y * width + x] = bitmap.GetPixel(x, y);
                }
            }
        }
    }

    /// <summary>
    /// Simple palette building: count colors and take top N
    /// </summary>
    private static SKColor[] BuildPalette(SKColor[] pixels, int pixelCount, int maxColors)
    {
        // Count color occurrences by quantizing to 5-bit per channel (32 levels each)
        // This gives us ~32K possible colors, much faster than using all 16.7M
        var colorCounts = new Dictionary<uint, int>();

        for (var i = 0; i < pixelCount; i++)
        {
            var pixel = pixels[i];
            // Quantize to 5 bits per channel
            var r = (pixel.Red >> 3) << 3;
            var g = (pixel.Green >> 3) << 3;
            var b = (pixel.Blue >> 3) << 3;
            var key = (uint)((r << 16) | (g << 8) | b);

            colorCounts.TryGetValue(key, out var count);
            colorCounts[key] = count + 1;
        }

        // Sort by frequency and take top N
        var colors = colorCounts
            .OrderByDescending(kv => kv.Value)
            .Take(maxColors)
            .Select(kv => new SKColor(
                (byte)((kv.Key >> 16) & 0xFF),
                (byte)((kv.Key >> 8) & 0xFF),
                (byte)(kv.Key & 0xFF)))
            .ToArray();

        // This single-image palette reserves no transparency slot, so all entries can hold sampled
        // colours.
        var paletteSize = GetPaletteSize(colors.Length);
        var palette = new SKColor[paletteSize];
        Array.Copy(colors, palette, colors.Length);

        // Fill remaining slots with black
        for (var i = colors.Length; i < paletteSize; i++)
            palette[i] = SKColors.Black;

        return palette;
    }

    /// <summary>
    /// Find closest palette color using simple Euclidean distance
    /// </summary>
    private static byte FindClosestPaletteIndex(SKColor color, SKColor[] palette, int skipIndex = -1)
    {
        // Squared distance is at most 3 * 255 * 255 = 195075, which fits easily in an int. On a
        // tie the lower index wins, so among the duplicate black padding entries the first one is
        // chosen.
        var minDist = int.MaxValue;
        byte minIndex = 0;

        for (var i = 0; i < palette.Length; i++)
        {
            if (i == skipIndex) continue;

            var p = palette[i];
            var dr = color.Red - p.Red;
            var dg = color.Green - p.Green;
            var db = color.Blue - p.Blue;
            var dist = dr * dr + dg * dg + db * db;

            if (dist < minDist)
            {
                minDist = dist;
                minIndex = (byte)i;
                // An exact match cannot be beaten, so the scan stops early.
                if (dist == 0) break;
            }
        }

        return minIndex;
    }

    /// <summary>
    /// GIF requires power-of-2 color table size (2, 4, 8, ..., 256)
    /// </summary>
    private static int GetPaletteSize(int colorCount)
    {
        // A GIF colour table has between 2 and 256 entries. For example, 0 or 1 colours give 2, 3
        // gives 4, 129 gives 256, and counts above 256 are capped.
        var size = 2;
        while (size < colorCount && size < MaxColors)
            size *= 2;
        return size;
    }

    /// <summary>
    /// Bits needed for color table size
    /// </summary>
    private static int GetColorTableBits(int paletteSize)
    {
        // For example, 2 entries give 1 bit and 256 give 8. The size field and the LZW minimum
        // code size both come from this value.
        var bits = 1;
        while ((1 << bits) < paletteSize)
            bits++;
        return bits;
    }

    private static void WriteGif(Stream stream, int width, int height, SKColor[] palette, byte[] indexedPixels)
    {
        var bits = GetColorTableBits(palette.Length);

        WriteHeader(stream);
        WriteLogicalScreenDescriptor(stream, width, height, bits);
        WriteColorTable(stream, palette);
        // A single image gets no delay, no transparency and disposal 0.
        WriteGraphicsControlExtension(stream);
        WriteImageDescriptor(stream, 0, 0, width, height);
        WriteImageData(stream, indexedPixels, bits);
        stream.WriteByte(0x3B); // Trailer
    }

    private static void WriteHeader(Stream stream)
    {
        stream.Write("GIF89a"u8); // GIF89a signature
    }

    private static void WriteLogicalScreenDescriptor(Stream stream, int width, int height, int colorTableBits)
    {
        stream.WriteByte((byte)(width & 0xFF));        // Width low byte
        stream.WriteByte((byte)((width >> 8) & 0xFF));  // Width high byte
        stream.WriteByte((byte)(height & 0xFF));        // Height low byte
        stream.WriteByte((byte)((height >> 8) & 0xFF)); // Height high byte

        // Packed byte: GCT flag=1, color resolution=bits-1, sort=0, GCT size=bits-1
        var packed = (byte)(0x80 | ((colorTableBits - 1) << 4) | (colorTableBits - 1));
        stream.WriteByte(packed);
        stream.WriteByte(0x00); // Background color index
        stream.WriteByte(0x00); // Pixel aspect ratio
    }

    private static void WriteColorTable(Stream stream, SKColor[] palette)
    {
        foreach (var color in palette)
        {
            stream.WriteByte(color.Red);
            stream.WriteByte(color.Green);
            stream.WriteByte(color.Blue);
        }
    }

    private static void WriteGraphicsControlExtension(Stream stream)
    {
        stream.WriteByte(0x21); // Extension introducer
        stream.WriteByte(0xF9); // Graphics Control Extension
        stream.WriteByte(0x04); // Block size
        stream.WriteByte(0x00); // Packed: disposal=0, transparent=0
        stream.WriteByte(0x00); // Delay time low
        stream.WriteByte(0x00); // Delay time high
        stream.WriteByte(0x00); // Transparent color index
        stream.WriteByte(0x00); // Block terminator
    }

    private static void WriteImageDescriptor(Stream stream, int left, int top, int width, int height)
    {
        stream.WriteByte(0x2C); // Image separator

        // Left position (2 bytes)
        stream.WriteByte((byte)(left & 0xFF));
        stream.WriteByte((byte)((left >> 8) & 0xFF));

        // Top position (2 bytes)
        stream.WriteByte((byte)(top & 0xFF));
        stream.WriteByte((byte)((top >> 8) & 0xFF));

        // Width (2 bytes)
        stream.WriteByte((byte)(width & 0xFF));
        stream.WriteByte((byte)((width >> 8) & 0xFF));

        // Height (2 bytes)
        stream.WriteByte((byte)(height & 0xFF));
        stream.WriteByte((byte)((height >> 8) & 0xFF));

        // With no local table, every frame indexes the global palette written after the screen
        // descriptor.
        stream.WriteByte(0x00); // Packed (no local color table)
    }

    private static void WriteImageData(Stream stream, byte[] indexedPixels, int colorTableBits)
    {
        // The GIF LZW minimum code size is at least 2. With a 2-colour table (1 bit) the clear
        // code is 4, eof is 5, and codes start 3 bits wide.
        var minCodeSize = Math.Max(2, colorTableBits);
        stream.WriteByte((byte)minCodeSize);

        // LZW encode and write as sub-blocks
        var encoder = new LzwEncoder(minCodeSize);
        encoder.Encode(indexedPixels, stream);

        stream.WriteByte(0x00); // Block terminator
    }

    /// <summary>
    /// LZW encoder for GIF format, following standard Lempel-Ziv-Welch compression.
    /// Uses a hash table for efficient string matching during encoding.
    /// </summary>
    private class LzwEncoder
    {
        private readonly int _initialCodeSize;
        private readonly int _clearCode;
        private readonly int _eofCode;
        private readonly static int[] Masks = { 0, 1, 3, 7, 15, 31, 63, 127, 255, 511, 1023, 2047, 4095, 8191, 16383, 32767, 65535 };

        private readonly int[] _hashTable;      // Hash table for string lookups (-1 = empty)
        private readonly int[] _codeTable;      // Code corresponding to each hash entry
        private readonly byte[] _accumulators;  // Byte accumulator for output packets

        private int _globalInitBits;            // Initial code bit size (for clear code resets)
        private int _bitCount;                  // Current code bit size (grows over time)
        private int _maxCode;                   // Maximum valid code before increasing bit size
        private int _freeEntry;                 // Next available code slot
        private bool _clearFlag;                // True if next output should be a clear code
        private int _currentAccumulator;        // Bit accumulator for packing codes
        private int _currentBits;               // Number of valid bits in accumulator
        private int _accumulatorCount;          // Number of bytes in output packet

        public LzwEncoder(int minCodeSize)
        {
            _initialCodeSize = minCodeSize;
            // The clear and eof codes sit just above the pixel values, so a pixel value never
            // collides with them.
            _clearCode = 1 << minCodeSize;
            _eofCode = _clearCode + 1;

            // Hash table size of 5003 (standard value for 12-bit codes)
            _hashTable = new int[HashSize];
            _codeTable = new int[HashSize];
            _accumulators = new byte[256];
        }

        public void Encode(byte[] pixels, Stream output)
        {
            // Codes start one bit wider than the minimum code size. For example, a minimum of 8
            // gives 9-bit codes, clear 256, eof 257 and first free code 258.
            var codeSize = _initialCodeSize + 1;
            _globalInitBits = codeSize;
            _clearFlag = false;

            _bitCount = codeSize;
            _maxCode = GetMaxCode(_bitCount);
            _freeEntry = _eofCode + 1;

            _accumulatorCount = 0;

            ResetCodeTable();

            Output(_clearCode, output);

            if (pixels.Length == 0)
            {
                Output(_eofCode, output);
                return;
            }

            // Initialize with first pixel
            int prefix = pixels[0];

            // Standard LZW dictionary building: match longest possible string
            for (var i = 1; i < pixels.Length; i++)
            {
                var suffix = pixels[i];

                // Create hash key combining suffix and prefix
                var key = (suffix << MaxBits) + prefix;
                // Suffix and prefix each fit in 12 bits, so their XOR is at most 4095. The index
                // therefore always lies inside the 5003-slot table.
                var hashIndex = (suffix << HashShift) ^ prefix;

                // Check if this string exists in dictionary
                if (_hashTable[hashIndex] == key)
                {
                    // String found, extend the match
                    prefix = _codeTable[hashIndex];
                    continue;
                }

                // Handle hash collision if hash slot is occupied
                if (_hashTable[hashIndex] >= 0)
                {
                    // On a collision, probe backwards by a fixed step, wrapping around. The search
                    // ends at the first empty slot (-1), and that slot is where a new entry is
                    // stored.
                    var disp = hashIndex == 0 ? 1 : HashSize - hashIndex;

                    // Find empty slot or matching entry using displacement
                    bool found = false;

                    do
                    {
                        hashIndex -= disp;
                        if (hashIndex < 0)
                            hashIndex += HashSize;

                        if (_hashTable[hashIndex] == key)
                        {
                            // Found matching entry after collision
                            prefix = _codeTable[hashIndex];
                            found = true;
                            break;
                        }
                    } while (_hashTable[hashIndex] >= 0);

                    if (found)
                        continue;
                }

                // No match found - output dictionary code for matched prefix
                Output(prefix, output);

                // Start new sequence with current pixel
                prefix = suffix;

                // Add new string to dictionary if space available
                if (_freeEntry < MaxMaxCode)
                {
                    // hashIndex is now the empty slot the probe stopped on, so a later lookup of
                    // the same key follows the same path to it.
                    _codeTable[hashIndex] = _freeEntry++;
                    _hashTable[hashIndex] = key;
                }
                else
                {
                    // Dictionary full - clear and start over
                    ClearBlock(output);
                }
            }

            // Output final prefix and end-of-stream marker
            Output(prefix, output);
            Output(_eofCode, output);
        }

        private static int GetMaxCode(int bitCount)
        {
            return (1 << bitCount) - 1;
        }

        private void ResetCodeTable()
        {
            Array.Fill(_hashTable, -1);
        }

        private void ClearBlock(Stream output)
        {
            ResetCodeTable();
            _freeEntry = _eofCode + 1;
            _clearFlag = true;

            Output(_clearCode, output);
        }

        /// <summary>
        /// Outputs a code to the output stream, managing bit accumulation and packet formatting.
        /// </summary>
        private void Output(int code, Stream output)
        {
            // Keep only the pending low bits so stale high bits cannot leak into the next code.
            _currentAccumulator &= Masks[_currentBits];

            if (_currentBits > 0)
            {
                _currentAccumulator |= (code << _currentBits);
            }
            else
            {
                _currentAccumulator = code;
            }

            _currentBits += _bitCount;

            // Output complete bytes from accumulator
            while (_currentBits >= 8)
            {
                AddCharacter((byte)(_currentAccumulator & 0xff), output);
                _currentAccumulator >>= 8;
                _currentBits -= 8;
            }

            // Check if we need to increase code size or reset
            if (_freeEntry > _maxCode || _clearFlag)
            {
                // After a clear code, the decoder resets to the initial width, so the encoder must
                // do the same.
                if (_clearFlag)
                {
                    _bitCount = _globalInitBits;
                    _maxCode = GetMaxCode(_bitCount);
                    _clearFlag = false;
                }
                else
                {
                    _bitCount++;
                    _maxCode = _bitCount == MaxBits
                        ? MaxMaxCode
                        : GetMaxCode(_bitCount);
                }
            }

            // Handle EOF: flush remaining bits and output packet
            if (code == _eofCode)
            {
                // Flush the final partial byte. Its unused high bits are zero, and the count may
                // go negative, which simply ends the loop.
                while (_currentBits > 0)
                {
                    AddCharacter((byte)(_currentAccumulator & 0xff), output);
                    _currentAccumulator >>= 8;
                    _currentBits -= 8;
                }
                FlushPacket(output);
            }
        }

        private void AddCharacter(byte c, Stream output)
        {
            _accumulators[_accumulatorCount++] = c;

            // Each packet holds at most 254 bytes. FlushPacket writes it as a length-prefixed
            // sub-block, within GIF's 255-byte limit.
            if (_accumulatorCount >= 254)
            {
                FlushPacket(output);
            }
        }

        private void FlushPacket(Stream output)
        {
            if (_accumulatorCount > 0)
            {
                output.WriteByte((byte)_accumulatorCount);
                output.Write(_accumulators, 0, _accumulatorCount);
                _accumulatorCount = 0;
            }
        }
    }

    // LZW Constants (standard values for GIF LZW encoding)
    private const int MaxBits = 12;
    private const int MaxMaxCode = 1 << MaxBits; // 4096
    private const int HashSize = 5003;           // Prime number for good hash distribution
    private const int HashShift = 4;             // Shift amount for hash calculation
}
