/*
 * Holds one affirmation's text, fixed once set in the constructor.
 */
namespace ObnoZa.Model.DataModel
{
    public class AffirmationListItem(string text)
    {
        public string Text { get; private set; } = text;
    }
}
