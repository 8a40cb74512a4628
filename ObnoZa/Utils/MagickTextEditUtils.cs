/*
 * Draws wrapped text onto a 240x280 picture, either a single still image or every frame of an
 * animated GIF, and writes the result as a PNG or GIF in an app data folder. Both entry points
 * break the text into lines once with WrapText, which measures each candidate line using the font
 * settings stored on an image. They then place the lines down from the top at a fixed line height
 * and stop once the next baseline passes 280. Both also flip one static flag on each call, so
 * their output file names alternate between endings 0 and 1.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using ImageMagick;
using ImageMagick.Drawing;
using Microsoft.Maui.Storage;
using SkiaSharp.Views.Maui;

namespace ObnoZa.Utils;

public static class MagickTextEditUtils
{
    /// <summary>
    /// Both methods flip this flag, so successive calls of either kind alternate the file suffix;
    /// the first call sets it true and writes the "0" file.
    /// </summary>
    private static bool _pathNumberSwitcher;

    /// <summary>
    /// 处理文本编辑和绘制的异步方法
    /// </summary>
    /// <param name="filePath">图像文件路径，如果为空则创建新图像</param>
    /// <param name="text">要添加的文本内容</param>
    /// <param name="textColor">文本颜色</param>
    /// <param name="backgroundColor">背景颜色</param>
    /// <param name="textAlign">文本对齐方式，默认为居中对齐</param>
    /// <param name="textSize">文本大小，默认为20</param>
    /// <param name="paddingTop">文本顶部内边距，默认为5</param>
    /// <param name="paddingLeftRight">文本左右内边距，默认为5</param>
    /// <param name="isBoldText">是否粗体，默认为false</param>
    /// <param name="isItalicText">是否斜体，默认为false</param>
    /// <param name="isUnderlineText">是否下划线，默认为false</param>
    /// <param name="progress">进度报告接口，用于报告处理进度</param>
    /// <returns>处理后的图像文件路径</returns>
    [SuppressMessage("ReSharper", "PossibleLossOfFraction")]
    public static string DealWithImage(
        string filePath,
        string text,
        MagickColor textColor,
        MagickColor backgroundColor,
        string fontFamily = "Arial",
        TextAlignment textAlign = TextAlignment.Center,
        float textSize = 20,
        float paddingTop = 5,
        float paddingLeftRight = 5,
        bool isBoldText = false,
        bool isItalicText = false,
        bool isUnderlineText = false,
        IProgress<float>? progress = null)
    {
        MagickImage image;

        // An empty path gives a blank canvas filled with the background colour; otherwise the file
        // is loaded and resized to 240x280.
        if (string.IsNullOrEmpty(filePath))
        {
            // 如果文件路径为空，使用默认背景颜色创建图像
            image = new MagickImage(backgroundColor, 240, 280);
        }
        else
        {
            // 否则从文件路径读取图像
            image = new MagickImage(filePath); // 创建图像实例
            image.Resize(240, 280);
        }

        // Disposes the image from either branch once the method finishes, after it has been
        // written.
        using var imageLifetime = image;

        // WrapText reads these settings through FontTypeMetrics, so they must be set before
        // wrapping.
        image.Settings.FontPointsize = textSize;
        image.Settings.FontWeight = isBoldText ? FontWeight.Bold : FontWeight.Normal;
        image.Settings.FontStyle = isItalicText ? FontStyleType.Italic : FontStyleType.Normal;
        image.Settings.FontFamily = fontFamily;

        progress?.Report(10);

        if (!string.IsNullOrEmpty(text))
        {
            // The wrap width is the canvas width minus both side paddings; with padding 5 it is
            // 230 pixels.
            var lines = WrapText(image, text, 240 - (int)(paddingLeftRight * 2));

            // 设置绘图工具参数
            var drawables = new Drawables()
                .FontPointSize(textSize)
                .TextDecoration(isUnderlineText ? TextDecoration.Underline : TextDecoration.None)
                .FillColor(textColor)
                .TextAlignment(textAlign);

            // Lines are spaced at 1.2 times the font size, and the first baseline sits paddingTop
            // plus one font size down. With size 20 and padding 5 the baselines fall at 25, 49, 73
            // and so on.
            var lineHeight = textSize * 1.2f;
            var y = paddingTop + textSize;
            // 一行一行绘制文字
            foreach (var line in lines)
            {
                // An empty entry draws nothing but still moves y down, leaving a blank row.
                if (!string.IsNullOrEmpty(line))
                {
                    // The x value is the anchor for the chosen alignment: the left padding for
                    // Left, the canvas centre 120 for Center, and 240 minus the padding for any
                    // other value.
                    var x = textAlign == TextAlignment.Left ? paddingLeftRight :
                           textAlign == TextAlignment.Center ? 120 : // 240/2
                           240 - paddingLeftRight;
                    drawables.Text(x, y, line);
                }

                y += lineHeight;

                // 如果已经超出图片高度，停止绘制
                if (y > 280)
                {
                    break;
                }
            }

            progress?.Report(80);
            // Every queued line is rendered in this single Draw call.
            image.Draw(drawables);
        }
        _pathNumberSwitcher = !_pathNumberSwitcher;
        var switcher = _pathNumberSwitcher? "0" : "1";

        // 保存处理后的图像
        var outputPath = Path.Combine(
            CustomAppInfoService.CustomAppDataDirectory(),
            "MagickExample" + switcher + ".png");
        image.Write(outputPath);

        progress?.Report(100);

        return outputPath;
    }

    /// <summary>
    /// 传回一個储存路径
    /// </summary>
    public static async Task<string> DealWithGif(
        string filePath,
        string text,
        MagickColor textColor,
        MagickColor backgroundColor,
        string fontFamily = "Arial",
        TextAlignment textAlign = TextAlignment.Center,
        float textSize = 20,
        float paddingTop = 5,
        float paddingLeftRight = 5,
        bool isBoldText = false,
        bool isItalicText = false,
        bool isUnderlineText = false,
        IProgress<float>? progress = null)
    {
        // All the Magick work runs on a thread-pool task, and its result is the path returned to
        // the caller.
        string outputPath = await Task.Run(() =>
        {
            var lines = new List<string>();

            if (!string.IsNullOrEmpty(text))
            {
                // This canvas exists only to measure text with the same font settings, so that
                // wrapping is done once for all frames.
                using var tempImage = new MagickImage(backgroundColor, 240, 280)
                {
                    Settings =
                    {
                        FontPointsize = textSize,
                        FontWeight = isBoldText ? FontWeight.Bold : FontWeight.Normal,
                        FontStyle = isItalicText ? FontStyleType.Italic : FontStyleType.Normal,
                        FontFamily = fontFamily
                    }
                };

                lines = WrapText(tempImage, text, 240 - (int)(paddingLeftRight * 2));
            }

            // Unlike DealWithImage, this method always reads from filePath. Coalesce turns each
            // frame into a full composited image, so the text is drawn onto whole frames.
            using var image = new MagickImageCollection(filePath);
            image.Coalesce();

            // Calculate total frames
            int totalFrames = image.Count;
            int framesProcessed = 0;

            foreach (var frame in image)
            {
                // 设置绘图工具参数
                var drawables = new Drawables()
                    .FontPointSize(textSize)
                    .TextDecoration(isUnderlineText ? TextDecoration.Underline : TextDecoration.None)
                    .FillColor(textColor)
                    .TextAlignment(textAlign);

                frame.Settings.FontPointsize = textSize;
                frame.Settings.FontWeight = isBoldText ? FontWeight.Bold : FontWeight.Normal;
                frame.Settings.FontStyle = isItalicText ? FontStyleType.Italic : FontStyleType.Normal;
                frame.Settings.FontFamily = fontFamily;
                // The frame is resized before drawing because the text positions assume a 240x280
                // frame.
                frame.Resize(240, 280);

                if (!string.IsNullOrEmpty(text))
                {
                    var lineHeight = textSize * 1.2f;
                    var y = paddingTop + textSize;

                    // 绘制文字（每行一行）
                    foreach (var line in lines)
                    {
                        if (!string.IsNullOrEmpty(line))
                        {
                            var x = textAlign == TextAlignment.Left ? paddingLeftRight :
                                   textAlign == TextAlignment.Center ? 120 : // 240/2
                                   240 - paddingLeftRight;
                            drawables.Text(x, y, line);
                        }

                        y += lineHeight;

                        // 如果已经超出图片高度，停止绘制
                        if (y > 280)
                        {
                            break;
                        }
                    }

                    frame.Draw(drawables);
                }
                framesProcessed++;
                // Progress is the share of frames completed; the 3rd of 12 frames reports 25.
                var progressPercentage = (float)framesProcessed / totalFrames * 100;
                progress?.Report(progressPercentage);
            }

            _pathNumberSwitcher = !_pathNumberSwitcher;
            var switcher = _pathNumberSwitcher? "0" : "1";
            // 保存处理后的 GIF
            var outputPath = Path.Combine(
                FileSystem.Current.AppDataDirectory,
                "MagickExample" + switcher + ".gif");
            image.Write(outputPath);
            progress?.Report(100);
            return outputPath;
        });
        return outputPath;
    }


    /// <summary>
    /// Wraps greedily: each piece is added to the current line until the measured width would
    /// exceed maxWidth. Because the split pattern has a capture group, spaces and punctuation are
    /// kept as pieces of their own, so a line may begin with a space.
    /// </summary>
    private static List<string> WrapText(MagickImage image, string text, int maxWidth)
    {
        var lines = new List<string>();

        // 分割符: 表示(字符组合成一个单词: 至少一个空格)(或)一个标点符号
        var words = Regex.Split(text, @"(\s+|,|\.|\;|\:|\!|\?)");

        var line = string.Empty;
        foreach (var word in words)
        {
            var current = string.IsNullOrEmpty(line) ? word : line + word;

            var metrics = image.FontTypeMetrics(current);
            // When a piece overflows, the current line is stored and the piece starts a new line.
            // If the very first piece is already too wide, an empty line is stored ahead of it,
            // and a single overlong piece is never split. Null metrics count as fitting.
            if (metrics is not null && metrics.TextWidth > maxWidth)
            {
                lines.Add(line);
                line = word;
            }
            else
            {
                line = current;
            }
        }

        // The leftover line is kept only if it is not empty, so empty text yields an empty list.
        if (!string.IsNullOrEmpty(line))
        {
            lines.Add(line);
        }

        return lines;
    }
}
