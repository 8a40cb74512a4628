namespace ObnoZa.Model.DataModel;

public class GiphyImageData
{
    public string Url { get; set; } = string.Empty;
    public string Width { get; set; } = string.Empty;
    public string Height { get; set; } = string.Empty;
}
