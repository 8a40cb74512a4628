/*
 * Groups several renditions of one Giphy image; each defaults to an empty GiphyImageData, so a
 * rendition absent from the JSON is not null.
 */
using System.Text.Json.Serialization;

namespace ObnoZa.Model.DataModel;

public class GiphyImages
{
    public GiphyImageData Original { get; set; } = new();
    public GiphyImageData FixedHeight { get; set; } = new();
    public GiphyImageData FixedHeightSmall { get; set; } = new();
    public GiphyImageData PreviewGif { get; set; } = new();
}
