/*
 * A popup whose layout comes from XAML, plus a text item whose text starts empty and whose
 * selection flag starts false.
 */
using ObnoZa.Lib;
using CommunityToolkit.Maui.Views;

namespace ObnoZa.Popups
{
    public partial class ListPopup : Popup
    {
        public ListPopup()
        {
            // Builds the popup's XAML-declared content.
            InitializeComponent();
        }
    }
    public class TextListItem
    {
        public TextListItem()
        {

        }
        public string Text { get; set; } = string.Empty;
        public bool IsSelected { get; set; }
    }
}
