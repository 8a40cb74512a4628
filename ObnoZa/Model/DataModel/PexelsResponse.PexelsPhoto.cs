/*
 * One Pexels photo with the photographer's name, alt text and Src URLs; the strings default to
 * empty.
 */
namespace ObnoZa.Model.DataModel;

public class PexelsPhoto
{
    public int Id { get; set; }
    public string Photographer { get; set; } = string.Empty;
    public string Alt { get; set; } = string.Empty;
    public PexelsPhotoSrc Src { get; set; } = new();
}
