using Microsoft.Maui.Controls;

namespace ObnoZa.Pages;

[QueryProperty(nameof(Port), "port")]
public partial class DesignsOverviewPage : ContentPage
{
}
