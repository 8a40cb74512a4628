namespace ObnoZa.Model.DataModel;

/// <summary>An image of the gallery library, as its API lists it.</summary>
public class IgImage
{
    public int Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string PreviewUrl { get; set; } = string.Empty;
    public string DownloadUrl { get; set; } = string.Empty;
    public string Filename { get; set; } = string.Empty;
    public string OriginalExtension { get; set; } = string.Empty;
    /// <summary>"#RRGGBB", offered as the LED colour when the image is saved as a design.</summary>
    public string AmbientColor { get; set; } = string.Empty;
}
