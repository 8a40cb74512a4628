/*
 * Progress tracker page that takes a Port value from the "port" query parameter.
 */
using ObnoZa.Model;

namespace ObnoZa.Pages;

[QueryProperty(nameof(Port), "port")]
public partial class ProgressTrackerPage : ContentPage
{
	private string _port;
    public ProgressTrackerPage()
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
            // Notifies bindings, since the query value arrives after construction.
            OnPropertyChanged(nameof(Port));
        }
    }

}
