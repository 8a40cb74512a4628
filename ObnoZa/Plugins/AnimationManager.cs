/*
 * Gathers image frames for one animation, turns them into an animated GIF and sends the GIF's
 * bytes to the device. A caller first runs StartAnimationSequence to clear earlier frames and
 * record the plugin name. It then adds frames as raw bytes or as base64 strings, and finally calls
 * FinalizeAnimation. That method decodes each frame with SkiaSharp and brings it to 240x280
 * Rgb565. It encodes all frames into a temporary GIF file, hands the file's bytes and the recorded
 * plugin name to DeviceInteractionManager, and clears the collected state. The frame list and
 * plugin name are plain fields shared by every call, so one sequence is built at a time.
 */
namespace ObnoZa.Plugins;

public class AnimationManager
{
    private readonly DeviceInteractionManager _deviceManager;
    private string? _currentPluginName;
    /// <summary>
    /// Holds frames between StartAnimationSequence and FinalizeAnimation, and both of those methods
    /// empty it.
    /// </summary>
    private List<AnimationFrameData> _collectedFrames = [];
    
    public class AnimationFrameData
    {
        public byte[] ImageData { get; set; } = [];
        /// <summary>
        /// Zero is never stored here, because both add methods replace a zero delay with 100.
        /// </summary>
        public uint DelayMilliseconds { get; set; }
    }

    public AnimationManager(DeviceInteractionManager deviceManager)
    {
        _deviceManager = deviceManager;
    }

    public void StartAnimationSequence(string? pluginName = null)
    {
        // Discards frames left over from a sequence that was never finalized.
        _collectedFrames.Clear();
        _currentPluginName = pluginName;
    }

    public void AddAnimationFrame(byte[] frameData, uint frameDelay)
    {
        // Only empty arrays are dropped here. Bytes that SkiaSharp can't decode are found and
        // skipped later, in FinalizeAnimation. A delay of 0 becomes 100 ms.
        if (frameData.Length == 0) return;
        _collectedFrames.Add(new AnimationFrameData
        {
            ImageData = frameData,
            DelayMilliseconds = frameDelay > 0 ? frameDelay : 100
        });
    }

    public void AddAnimationFrames(List<PluginAnimationFrame> frames)
    {
        if (frames.Count == 0) return;
        
        foreach (var frame in frames)
        { 
            // Frames with null or empty data, or text that isn't valid base64, are skipped one at
            // a time while the rest of the list is still added.
            if (!string.IsNullOrEmpty(frame.ImageData))
            {
                try
                {
                    var imageBytes = Convert.FromBase64String(frame.ImageData);
                    _collectedFrames.Add(new AnimationFrameData
                    {
                        ImageData = imageBytes,
                        DelayMilliseconds = frame.Delay > 0 ? frame.Delay : 100
                    });
                }
                catch (Exception)
                {
                }
            }
        }
    }

    public async Task FinalizeAnimation(bool loop, uint loopCount)
    {
        // With nothing to send, the method returns before the try block, so finally doesn't run
        // and the plugin name from StartAnimationSequence stays set.
        if (_collectedFrames.Count == 0)
        {
            return;
        }
        
        try
        {
            var gifFrames = new List<Utils.SimpleGifEncoder.GifFrame>();
            var failedFrames = 0;
            
            foreach (var frameData in _collectedFrames)
            {
                try
                {
                    using var frameStream = new MemoryStream(frameData.ImageData);
                    var frameBitmap = SkiaSharp.SKBitmap.Decode(frameStream);
                    
                    if (frameBitmap != null)
                    {
                        SkiaSharp.SKBitmap processBitmap;
                        // Any frame not already 240x280 Rgb565 is resized with Mitchell cubic
                        // sampling into a new opaque Rgb565 bitmap. For example, a 480x560 RGBA
                        // frame becomes 240x280 Rgb565. In that path the decoded original is
                        // disposed right away.
                        if (frameBitmap.ColorType != SkiaSharp.SKColorType.Rgb565 || 
                            frameBitmap.Width != 240 || frameBitmap.Height != 280)
                        {
                            var targetInfo = new SkiaSharp.SKImageInfo(240, 280, SkiaSharp.SKColorType.Rgb565, SkiaSharp.SKAlphaType.Opaque);
                            var convertedBitmap = frameBitmap.Resize(targetInfo, new SkiaSharp.SKSamplingOptions(SkiaSharp.SKCubicResampler.Mitchell));
                            frameBitmap.Dispose();
                            
                            if (convertedBitmap != null)
                            {
                                processBitmap = convertedBitmap;
                            }
                            else
                            {
                                failedFrames++;
                                continue;
                            }
                        }
                        else
                        {
                            processBitmap = frameBitmap;
                        }
                        
                        // The bitmaps stay alive in gifFrames until encoding has finished.
                        gifFrames.Add(new Utils.SimpleGifEncoder.GifFrame 
                        { 
                            Bitmap = processBitmap, 
                            DelayMs = (int)frameData.DelayMilliseconds 
                        });
                    }
                    else
                    {
                        failedFrames++;
                    }
                }
                catch (Exception)
                {
                    failedFrames++;
                }
            }
            
            // When every frame failed, nothing is written or sent, and finally still clears the
            // state.
            if (gifFrames.Count == 0)
            {
                return;
            }
            
            var tempFile = Path.Combine(Path.GetTempPath(), $"plugin_animation_{Guid.NewGuid()}.gif");
            // With loop false the encoder gets 1, whatever loopCount holds; with loop true and
            // loopCount 3 it gets 3.
            var gifLoopCount = loop ? (int)loopCount : 1;
            
            Utils.SimpleGifEncoder.EncodeAnimatedToFile(gifFrames, tempFile, gifLoopCount);
            
            foreach (var gifFrame in gifFrames)
            {
                gifFrame.Bitmap.Dispose();
            }
            
            // The file is read back in full so the device manager receives plain bytes.
            var imageData = await File.ReadAllBytesAsync(tempFile);
            await _deviceManager.SendImageToDevice(imageData, _currentPluginName);
            
            // Deletion runs in the background after 5 seconds without being awaited, so
            // FinalizeAnimation returns right after sending.
            _ = Task.Run(async () =>
            {
                await Task.Delay(5000);
                if (File.Exists(tempFile))
                {
                    File.Delete(tempFile);
                }
            });
        }
        catch (Exception)
        {
        }
        finally
        {
            // Runs after success, after an exception, or after the no-frames return inside try,
            // leaving the manager ready for a new sequence.
            _collectedFrames.Clear();
            _currentPluginName = null;
        }
    }
}
