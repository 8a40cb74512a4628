namespace ObnoZa.Model.DataModel;

public class GiphyGif
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public GiphyImages Images { get; set; } = new();
}
