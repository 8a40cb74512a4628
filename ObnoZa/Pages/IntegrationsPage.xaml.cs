/*
 * Integrations page that takes its port from the Shell "port" query parameter through the
 * QueryProperty attribute.
 */
using UraniumUI.Dialogs;
using ObnoZa.Model;
using System.Text.Json;
using UraniumUI.Extensions;
using CommunityToolkit.Maui.Storage;

namespace ObnoZa.Pages;

//query string params
[QueryProperty(nameof(Port), "port")]
public partial class IntegrationsPage : ContentPage
{
    private string _port;
    public IntegrationsPage()
	{
		InitializeComponent();
    }


    public string Port
    {
        get
        {
            return _port;
        }
        set
        {
            _port = value;
            // Raising the change lets bindings on the page pick up the port once navigation sets
            // it.
            OnPropertyChanged(nameof(Port));
        }
    }

}
