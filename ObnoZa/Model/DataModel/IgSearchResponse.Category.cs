/*
 * Category list read from the JSON "data" array, empty by default.
 */
using System.Text.Json.Serialization;

namespace ObnoZa.Model.DataModel;
public class IgCategoryResponse
{
    [JsonPropertyName("data")]
    public List<IgCategory> Data { get; set; } = new List<IgCategory>();
}
