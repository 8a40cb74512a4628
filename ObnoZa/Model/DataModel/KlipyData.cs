namespace ObnoZa.Model.DataModel;

/// <summary>One page of Klipy search results.</summary>
public class KlipyData
{
    public List<KlipySearchItem> Data { get; set; } = new();
    public int CurrentPage { get; set; }
    public bool HasNext { get; set; }
}
