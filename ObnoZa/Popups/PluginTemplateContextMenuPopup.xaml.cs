/*
 * A popup menu for one plugin template: tapping its uninstall item raises UninstallSelected with
 * that template, then closes the popup, leaving the actual removal to subscribers.
 */
using ObnoZa.Plugins;
using CommunityToolkit.Maui.Views;

namespace ObnoZa.Popups;

public partial class PluginTemplateContextMenuPopup : Popup
{
  private readonly PluginTemplate _template;

  public event EventHandler<PluginTemplate>? UninstallSelected;

  public PluginTemplateContextMenuPopup(PluginTemplate template)
  {
    InitializeComponent();
    _template = template;

    TapGestureRecognizer tapGesture = new();
    tapGesture.Tapped += OnUninstallTapped;
    UninstallMenuItem.GestureRecognizers.Add(tapGesture);
  }

  private void OnUninstallTapped(object sender, TappedEventArgs e)
  {
    // The event is raised before closing, so handlers run while the popup is still open.
    UninstallSelected?.Invoke(this, _template);
    CloseAsync();
  }
}
