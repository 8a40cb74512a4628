/*
 * Holds the settings for drawing text over an image: the source, text, font, colours, padding,
 * vertical alignment and scale mode. The two SKColor properties go through SkColorConverter when
 * written to or read from JSON. ToString gives a multi-line dump for logging, and Clone builds a
 * new instance with the same values, so setting a property on the copy leaves the original
 * unchanged.
 */
using System.Text.Json.Serialization;
using ObnoZa.Converters;
using ObnoZa.Model.Enum;
using SkiaSharp;

namespace ObnoZa.Model.DataModel;

public class TextImageSettings
{
    // Image source
    public string ImageSource { get; set; } = string.Empty;

    // Text content
    public string Text { get; set; } = "";

    // Text styling
    [JsonConverter(typeof(SkColorConverter))]
    public SKColor TextColor { get; set; } = SKColors.CornflowerBlue;
    /// <summary>
    /// The default of 28 is one of the sizes offered by FontHelper.ListFontSizes.
    /// </summary>
    public float FontSize { get; set; } = 28f;
    public SKTextAlign TextAlign { get; set; } = SKTextAlign.Center;
    /// <summary>
    /// Default family name; it is not checked here against FontHelper.ListSupportedFonts.
    /// </summary>
    public string FontFamily { get; set; } = "Arial";

    [JsonConverter(typeof(SkColorConverter))]
    public SKColor BackgroundColor { get; set; } = SKColors.DarkMagenta;

    // Bold + Italic styling
    public bool IsBoldText { get; set; } = false;
    public bool IsItalicText { get; set; } = false;
    public bool IsUnderlineText { get; set; } = false;

    // Padding values
    public float PaddingLeftRight { get; set; } = 5f;
    /// <summary>
    /// PaddingLeftRight is a single value shared by both sides, and there is no separate bottom
    /// padding property.
    /// </summary>
    public float PaddingTop { get; set; } = 5f;

    // Vertical Text Alignment
    public TextVerticalAlign TextVerticalAlign { get; set; } = TextVerticalAlign.Middle;

    // Image scale mode
    public ImageScaleMode ImageScaleMode { get; set; } = ImageScaleMode.CropToFill;

    /// <summary>
    /// Prints each property on its own indented line; colours print through SKColor's ToString.
    /// </summary>
    public override string ToString()
    {
        return $"TextImageSettings:\n" +
               $"  ImageSource: {ImageSource}\n" +
               $"  Text: {Text}\n" +
               $"  TextColor: {TextColor}\n" +
               $"  FontSize: {FontSize}\n" +
               $"  TextAlign: {TextAlign}\n" +
               $"  FontFamily: {FontFamily}\n" +
               $"  BackgroundColor: {BackgroundColor}\n" +
               $"  IsBoldText: {IsBoldText}\n" +
               $"  IsItalicText: {IsItalicText}\n" +
               $"  IsUnderlineText: {IsUnderlineText}\n" +
               $"  PaddingLeftRight: {PaddingLeftRight}\n" +
               $"  PaddingTop: {PaddingTop}\n" +
               $"  TextVerticalAlign: {TextVerticalAlign}\n" +
               $"  ImageScaleMode: {ImageScaleMode}";
    }
    
    /// <summary>
    /// Copies each of the fourteen properties one by one; a property added to the class must be
    /// added here too, or clones will get its default value instead.
    /// </summary>
    public TextImageSettings Clone()
    {
        return new TextImageSettings
        {
            ImageSource = ImageSource,
            Text = Text,
            TextColor = TextColor,
            FontSize = FontSize,
            TextAlign = TextAlign,
            FontFamily = FontFamily,
            BackgroundColor = BackgroundColor,
            IsBoldText = IsBoldText,
            IsItalicText = IsItalicText,
            IsUnderlineText = IsUnderlineText,
            PaddingLeftRight = PaddingLeftRight,
            PaddingTop = PaddingTop,
            TextVerticalAlign = TextVerticalAlign,
            ImageScaleMode = ImageScaleMode
        };
    }
}
