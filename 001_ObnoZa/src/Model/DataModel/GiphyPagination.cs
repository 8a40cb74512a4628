namespace ObnoZa.Model.DataModel;

public class GiphyPagination
{
    public int TotalCount { get; set; }
    public int Count { get; set; }
    public int Offset { get; set; }
}
