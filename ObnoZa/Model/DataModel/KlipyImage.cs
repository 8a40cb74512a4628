using ObnoZa.Model.Enum;

namespace ObnoZa.Model.DataModel;

/// <summary>A Klipy search result as the gallery shows it.</summary>
public class KlipyImage
{
    public string Title { get; set; } = string.Empty;
    public string Slug { get; set; } = string.Empty;
    public string OriginalUrl { get; set; } = string.Empty;
    public string PreviewUrl { get; set; } = string.Empty;
    public bool IsAnimated { get; set; }
    public KlipyContentType ContentType { get; set; }
}
