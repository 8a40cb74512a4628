/*
 * One page of Klipy images with paging state: the current page and whether more follow.
 */
namespace ObnoZa.Model.DataModel;

public class KlipySearchResult
{
    public List<KlipyImage> Items { get; set; } = new();
    public bool HasNext { get; set; }
    public int CurrentPage { get; set; }
}
