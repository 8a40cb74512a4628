/*
 * Gives a Border a hover highlight: pointer entry paints its outline with the app-wide purple
 * colour resource at the hover thickness, and pointer exit hides the outline and restores the
 * default thickness.
 */
namespace ObnoZa.Components.DesignTemplatesItemContainer
{
    public partial class DesignTemplatesAddItemTemplate : global::Microsoft.Maui.Controls.ContentView
    {
        public DesignTemplatesAddItemTemplate()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Senders that are not a Border are skipped, so nothing changes for other elements.
        /// </summary>
        private void OnPointerEntered(object sender, global::Microsoft.Maui.Controls.PointerEventArgs e)
        {
            global::Microsoft.Maui.Controls.Border border = sender as global::Microsoft.Maui.Controls.Border;
            if (border != null)
            {
                border.Stroke = new global::Microsoft.Maui.Controls.SolidColorBrush((global::Microsoft.Maui.Graphics.Color)global::Microsoft.Maui.Controls.Application.Current.Resources["PrimaryPurple700"]);
                // The resource must hold a double; the unboxing cast fails for any other stored
                // type, such as an int.
                border.StrokeThickness = (double)global::Microsoft.Maui.Controls.Application.Current.Resources["CardBorderHoverStrokeThickness"];
            }
        }

        private void OnPointerExited(object sender, global::Microsoft.Maui.Controls.PointerEventArgs e)
        {
            global::Microsoft.Maui.Controls.Border border = sender as global::Microsoft.Maui.Controls.Border;
            if (border != null)
            {
                // This undoes both changes made on entry, so entry and exit must stay paired.
                border.Stroke = new global::Microsoft.Maui.Controls.SolidColorBrush(global::Microsoft.Maui.Graphics.Colors.Transparent);
                border.StrokeThickness = (double)global::Microsoft.Maui.Controls.Application.Current.Resources["CardBorderDefaultStrokeThickness"];
            }
        }
    }
}
