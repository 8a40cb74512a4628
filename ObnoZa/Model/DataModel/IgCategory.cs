/*
 * A gallery category from the image library's API, cached by IgApiService.
 */
namespace ObnoZa.Model.DataModel;

public class IgCategory
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
}
