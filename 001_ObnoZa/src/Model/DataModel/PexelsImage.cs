namespace ObnoZa.Model.DataModel;

/// <summary>A Pexels photo as a search result shows it.</summary>
public class PexelsImage
{
    public int Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Photographer { get; set; } = string.Empty;
    public string OriginalUrl { get; set; } = string.Empty;
    public string PreviewUrl { get; set; } = string.Empty;
}
