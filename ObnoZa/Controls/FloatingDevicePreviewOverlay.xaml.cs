/*
 * Lets the user drag the overlay: when a pan starts, the view's current translation is saved, and
 * while it runs the gesture's total offset is added to it. System overlay mode removes the margin
 * and fills the parent.
 */
using ObnoZa.Model.DataModel;
using ObnoZa.Resources.Strings;
using Microsoft.Maui.Controls.Shapes;

namespace ObnoZa.Controls;

public partial class FloatingDevicePreviewOverlay : ContentView
{
    /// <summary>
    /// The translation when the pan started, so a new drag continues from where the last one left
    /// the view.
    /// </summary>
    private double _panStartX;
    private double _panStartY;

    public FloatingDevicePreviewOverlay()
    {
        InitializeComponent();
    }

    /// <summary>Layout ohne Safe-Area-Inset.</summary>
    public void EnableSystemOverlayMode()
    {
        Margin = new Thickness(0);
        HorizontalOptions = LayoutOptions.Fill;
        VerticalOptions = LayoutOptions.Fill;
        RootBorder.VerticalOptions = LayoutOptions.Start;
        // Removes every gesture recognizer attached to this view itself.
        GestureRecognizers.Clear();
    }

    private void OnPanUpdated(object sender, PanUpdatedEventArgs e)
    {
        switch (e.StatusType)
        {
            case GestureStatus.Started:
                _panStartX = TranslationX;
                _panStartY = TranslationY;
                break;
            case GestureStatus.Running:
                // TotalX is measured from the gesture's start, so it is added to the saved start
                // value rather than to the current one. Example: start 20, TotalX 15 gives 35.
                TranslationX = _panStartX + e.TotalX;
                TranslationY = _panStartY + e.TotalY;
                break;
        }
    }
}
