/*
 * Search-result variant of KlipyItem that adds nothing and shares all its URL lookup.
 */
namespace ObnoZa.Model.DataModel;

public class KlipySearchItem : KlipyItem
{
}
