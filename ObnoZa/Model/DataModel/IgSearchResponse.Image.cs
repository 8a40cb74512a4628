/*
 * Image results read from the JSON "data" array, empty by default.
 */
using System.Text.Json.Serialization;

namespace ObnoZa.Model.DataModel;

public class IgSearchResponse
{
    [JsonPropertyName("data")]
    public List<IgImage> Data { get; set; } = new List<IgImage>();
}
