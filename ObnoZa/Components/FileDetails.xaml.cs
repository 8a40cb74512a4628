/*
 * Shows a file's name, size and GIF animation statistics as formatted strings, driven entirely by
 * assigning FilePath. Each change of path first clears every displayed value to placeholder
 * defaults. If the file exists, it then reads the file length from the file system and frame data
 * from SimpleGifEncoder.GetGifInfo. Optimization text is taken from the static
 * SkiaSharpTextEditUtils.LastOptimizationInfo at load time, so it reflects that shared state
 * rather than anything read from the chosen file.
 */
using Microsoft.Maui.Controls;
using ByteSizeLib;
using ObnoZa.Utils;
using System;
using System.IO;
using System.ComponentModel;

namespace ObnoZa.Components;

/// <summary>
/// Component that displays details about a GIF file.
/// </summary>
public partial class FileDetails : ContentView
{
    /// <summary>
    /// Starts empty, so the first assignment of a non-empty path passes the change check and
    /// triggers a load.
    /// </summary>
    private string _filePath = string.Empty;

    /// <summary>
    /// Gets or sets the file path. When set, the view automatically loads file details.
    /// </summary>
    public string FilePath
    {
        get => _filePath;
        set
        {
            // Assigning the same path again does nothing, so a file changed on disk under an
            // unchanged path is not reloaded.
            if (_filePath != value)
            {
                _filePath = value;
                // Reset runs before the existence check, so a null, empty or missing path leaves
                // the placeholder defaults rather than the previous file's details.
                ResetValues();

                if (!string.IsNullOrEmpty(_filePath) && File.Exists(_filePath))
                {
                    LoadFileDetails();
                }
            }
        }
    }
    public FileDetails()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The constructor never calls ResetValues, so these string properties hold their null default
    /// until FilePath is first changed.
    /// </summary>
    private static readonly BindableProperty FileNameProperty =
        BindableProperty.Create(
            propertyName: "FileName",
            returnType: typeof(string),
            declaringType: typeof(FileDetails),
            defaultValue: null,
            defaultBindingMode: BindingMode.TwoWay);

    private static readonly BindableProperty FileSizeProperty =
        BindableProperty.Create(
            propertyName: "FileSize",
            returnType: typeof(string),
            declaringType: typeof(FileDetails),
            defaultValue: null,
            defaultBindingMode: BindingMode.TwoWay);

    private static readonly BindableProperty ImageCountProperty =
        BindableProperty.Create(
            propertyName: "ImageCount",
            returnType: typeof(string),
            declaringType: typeof(FileDetails),
            defaultValue: null,
            defaultBindingMode: BindingMode.TwoWay);

    private static readonly BindableProperty AnimationDelayProperty =
        BindableProperty.Create(
            propertyName: "AverageAnimationDelay",
            returnType: typeof(string),
            declaringType: typeof(FileDetails),
            defaultValue: null,
            defaultBindingMode: BindingMode.TwoWay);

    private static readonly BindableProperty DurationProperty =
        BindableProperty.Create(
            propertyName: "Duration",
            returnType: typeof(string),
            declaringType: typeof(FileDetails),
            defaultValue: null,
            defaultBindingMode: BindingMode.TwoWay);

    private static readonly BindableProperty BitDepthProperty =
        BindableProperty.Create(
            propertyName: "BitDepth",
            returnType: typeof(string),
            declaringType: typeof(FileDetails),
            defaultValue: null,
            defaultBindingMode: BindingMode.TwoWay);

    private static readonly BindableProperty OptimizationProperty =
        BindableProperty.Create(
            propertyName: "Optimization",
            returnType: typeof(string),
            declaringType: typeof(FileDetails),
            defaultValue: null,
            defaultBindingMode: BindingMode.TwoWay);

    /// <summary>
    /// Defaults to false, so optimization text stays hidden until a load finds an optimized result.
    /// </summary>
    private static readonly BindableProperty OptimizationVisibleProperty =
        BindableProperty.Create(
            propertyName: "OptimizationVisible",
            returnType: typeof(bool),
            declaringType: typeof(FileDetails),
            defaultValue: false,
            defaultBindingMode: BindingMode.TwoWay);

    /// <summary>
    /// Gets or sets the file name.
    /// </summary>
    public string FileName
    {
        get => (string)GetValue(FileNameProperty);
        set => SetValue(FileNameProperty, value);
    }

    /// <summary>
    /// Gets or sets the file size.
    /// </summary>
    public string FileSize
    {
        get => (string)GetValue(FileSizeProperty);
        set => SetValue(FileSizeProperty, value);
    }

    /// <summary>
    /// Gets or sets the number of frames in the animated GIF.
    /// </summary>
    public string ImageCount
    {
        get => (string)GetValue(ImageCountProperty);
        set => SetValue(ImageCountProperty, value);
    }

    /// <summary>
    /// Gets or sets the average animation delay between frames.
    /// </summary>
    public string AverageAnimationDelay
    {
        get => (string)GetValue(AnimationDelayProperty);
        set => SetValue(AnimationDelayProperty, value);
    }

    /// <summary>
    /// Gets or sets the total duration of the animation.
    /// </summary>
    public string Duration
    {
        get => (string)GetValue(DurationProperty);
        set => SetValue(DurationProperty, value);
    }

    /// <summary>
    /// Gets or sets the bit depth of the GIF.
    /// </summary>
    public string BitDepth
    {
        get => (string)GetValue(BitDepthProperty);
        set => SetValue(BitDepthProperty, value);
    }

    /// <summary>
    /// Gets or sets the optimization info text (e.g., "100 KB → 50 KB (scale: 0.8)").
    /// </summary>
    public string Optimization
    {
        get => (string)GetValue(OptimizationProperty);
        set => SetValue(OptimizationProperty, value);
    }

    /// <summary>
    /// Gets or sets whether optimization info is visible.
    /// </summary>
    public bool OptimizationVisible
    {
        get => (bool)GetValue(OptimizationVisibleProperty);
        set => SetValue(OptimizationVisibleProperty, value);
    }

    /// <summary>
    /// These placeholders are what remains shown when the path is empty or the file does not exist.
    /// </summary>
    private void ResetValues()
    {
        FileName = string.Empty;
        FileSize = "0 KB";
        ImageCount = "0";
        AverageAnimationDelay = "0 ms";
        Duration = "0 sec";
        BitDepth = "0";
        Optimization = string.Empty;
        OptimizationVisible = false;
    }

    private void LoadFileDetails()
    {
        try
        {
            var fileInfo = new FileInfo(_filePath);
            FileName = fileInfo.Name;
            // ByteSize picks a unit suited to the byte count when converted to text, so FileSize
            // is a human-readable string rather than a raw number.
            FileSize = $"{ByteSize.FromBytes(fileInfo.Length)}";

            // Use optimization info if available
            var lastOptInfo = SkiaSharpTextEditUtils.LastOptimizationInfo;
            // When there is no info or WasOptimized is false, Optimization keeps the empty text
            // and hidden state set by ResetValues.
            if (lastOptInfo != null && lastOptInfo.WasOptimized)
            {
                var originalSize = ByteSize.FromBytes(lastOptInfo.OriginalSize);
                var optimizedSize = ByteSize.FromBytes(lastOptInfo.OptimizedSize);

                // For type "Frames", Details is shown as given; any other type labels it as a
                // scale, for example "100 KB → 50 KB (scale: 0.8)".
                Optimization = lastOptInfo.OptimizationType == "Frames"
                    ? $"{originalSize} → {optimizedSize} ({lastOptInfo.Details})"
                    : $"{originalSize} → {optimizedSize} (scale: {lastOptInfo.Details})";
                OptimizationVisible = true;
            }

            // Get GIF info
            var gifInfo = SimpleGifEncoder.GetGifInfo(_filePath);

            // Three cases follow: an animation with frames, GIF info with no frames, and no GIF
            // info at all.
            if (gifInfo != null && gifInfo.FrameCount > 0)
            {
                ImageCount = $"{gifInfo.FrameCount}";
                AverageAnimationDelay = $"{gifInfo.AverageDelayMs} ms";
                // Dividing by a float literal keeps the fraction even for an integral total, so
                // 2500 ms becomes "2.50 sec".
                Duration = $"{gifInfo.TotalDurationMs / 1000.0f:F2} sec";
                BitDepth = $"{gifInfo.BitDepth}";
            }
            else if (gifInfo != null)
            {
                // A frame count of zero or less is shown as a single still image, but the bit
                // depth read from the file is still reported.
                ImageCount = "1";
                AverageAnimationDelay = "N/A";
                Duration = "N/A";
                BitDepth = $"{gifInfo.BitDepth}";
            }
            else
            {
                // Without any GIF info, only the frame count is given a value and the other
                // statistics become "N/A".
                ImageCount = "1";
                AverageAnimationDelay = "N/A";
                Duration = "N/A";
                BitDepth = "N/A";
            }
        }
        catch (Exception)
        {
            // Any exception from the file read onward lands here. FileName, FileSize and the
            // optimization text may already have been set, and only the four GIF fields show
            // "Error".
            ImageCount = "Error";
            AverageAnimationDelay = "Error";
            Duration = "Error";
            BitDepth = "Error";
        }
    }
}
