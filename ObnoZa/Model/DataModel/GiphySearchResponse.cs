/*
 * One page of Giphy search results; both members default to empty instances.
 */
using System.Text.Json.Serialization;

namespace ObnoZa.Model.DataModel;

public class GiphySearchResponse
{
    public List<GiphyGif> Data { get; set; } = new();
    public GiphyPagination Pagination { get; set; } = new();
}
