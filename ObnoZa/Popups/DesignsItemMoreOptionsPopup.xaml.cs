/*
 * Lists actions for one named design and passes the tapped one to the caller's callback only after
 * the popup has closed.
 */
using Microsoft.Maui.Controls;

namespace ObnoZa.Popups;

public partial class DesignsItemMoreOptionsPopup : CommunityToolkit.Maui.Views.Popup
{
    private readonly Action<DesignsItemMoreOption> _optionSelected;

    public DesignsItemMoreOptionsPopup(string designName, Action<DesignsItemMoreOption> optionSelected)
    {
        InitializeComponent();
        DesignNameLabel.Text = designName;
        _optionSelected = optionSelected;

        PlayMenuItem.GestureRecognizers.Add(CreateTap(DesignsItemMoreOption.Play));
        EditMenuItem.GestureRecognizers.Add(CreateTap(DesignsItemMoreOption.Edit));
        DownloadMenuItem.GestureRecognizers.Add(CreateTap(DesignsItemMoreOption.Download));
        ShareMenuItem.GestureRecognizers.Add(CreateTap(DesignsItemMoreOption.Share));
        DeleteMenuItem.GestureRecognizers.Add(CreateTap(DesignsItemMoreOption.Delete));
    }

    /// <summary>
    /// Each recognizer captures its own option value, so every menu item reports a different
    /// choice.
    /// </summary>
    private TapGestureRecognizer CreateTap(DesignsItemMoreOption option)
    {
        var tap = new TapGestureRecognizer();
        tap.Tapped += (_, _) =>
        {
            // Starts null so the lambda can unsubscribe itself, running once per tap.
            EventHandler? handler = null;
            handler = (_, _) =>
            {
                Closed -= handler;
                _optionSelected(option);
            };
            Closed += handler;
            // The close task is discarded; delivery waits on the Closed event instead.
            _ = CloseAsync();
        };
        return tap;
    }

    /// <summary>
    /// Attaches no Closed handler, so the caller gets no option.
    /// </summary>
    private void OnCloseClicked(object? sender, EventArgs e) => _ = CloseAsync();
}
