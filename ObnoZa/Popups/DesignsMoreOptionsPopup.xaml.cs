/*
 * Shows a four-item menu popup. Tapping an item closes the popup and reports that item's option to
 * the caller's callback only once the popup has closed. The close button dismisses the popup
 * without picking an option.
 */
using Microsoft.Maui.Controls;

namespace ObnoZa.Popups;

public partial class DesignsMoreOptionsPopup
{
    public DesignsMoreOptionsPopup(Action<DesignsMoreOption> optionSelected)
    {
        InitializeComponent();
        _optionSelected = optionSelected;

        CreateNewMenuItem.GestureRecognizers.Add(CreateTap(DesignsMoreOption.CreateNewDesign));
        ImportMenuItem.GestureRecognizers.Add(CreateTap(DesignsMoreOption.ImportDesign));
        ImportFromLinkMenuItem.GestureRecognizers.Add(CreateTap(DesignsMoreOption.ImportDesignFromLink));
        ExportAllMenuItem.GestureRecognizers.Add(CreateTap(DesignsMoreOption.ExportAllDesigns));
    }

    private readonly Action<DesignsMoreOption> _optionSelected;

    private TapGestureRecognizer CreateTap(DesignsMoreOption option)
    {
        var tap = new TapGestureRecognizer();
        tap.Tapped += (_, _) =>
        {
            // The handler starts as null so the lambda can refer to itself and remove itself after
            // the first close, so a later close does not report this option again.
            EventHandler? handler = null;
            handler = (_, _) =>
            {
                Closed -= handler;
                _optionSelected(option);
            };
            Closed += handler;
            // The task is discarded, and the option is reported from the Closed handler rather
            // than here.
            _ = CloseAsync();
        };
        return tap;
    }

    private void OnCloseClicked(object? sender, EventArgs e)
    {
        _ = CloseAsync();
    }
}
