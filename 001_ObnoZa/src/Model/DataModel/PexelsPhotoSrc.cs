namespace ObnoZa.Model.DataModel;

public class PexelsPhotoSrc
{
    public string Original { get; set; } = string.Empty;
    public string Medium { get; set; } = string.Empty;
    public string Small { get; set; } = string.Empty;
}
