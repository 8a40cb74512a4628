/*
 * One page of Pexels images with the total count and page size used for paging.
 */
namespace ObnoZa.Model.DataModel;

public class PexelsSearchResult
{
    public int TotalResults { get; set; }
    public int Page { get; set; }
    public int PerPage { get; set; }
    public List<PexelsImage> Items { get; set; } = new();
}
