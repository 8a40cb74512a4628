/*
 * Top-level Klipy response wrapping a KlipyData payload, empty by default.
 */
namespace ObnoZa.Model.DataModel;

public class KlipySearchResponse
{
    public KlipyData Data { get; set; } = new();
}
