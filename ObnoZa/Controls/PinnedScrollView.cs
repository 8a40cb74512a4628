/*
 * Subclasses ScrollView without adding any members, so it behaves exactly like ScrollView.
 */
namespace ObnoZa.Controls;

public class PinnedScrollView : ScrollView
{
}
