using ObnoZa.Model;
using ObnoZa.Model.DataModel;
using System.Collections.ObjectModel;

namespace ObnoZa.Pages;

/// <summary>
/// Page that displays all designs available for a device.
/// </summary>
[QueryProperty(nameof(Port), "port")]
public partial class DesignsOverviewPage : ContentPage
{
    /// <summary>
    /// Collection of design images to display.
    /// </summary>
    public ObservableCollection<ObnoZaImageModel>? DesignsOnly { get; set; }

    /// <summary>
    /// Indicates whether designs are available to display.
    /// </summary>
    public bool DesignsEnabled => DesignsOnly is not null;
}
