using ObnoZa.Model.DataModel;

namespace ObnoZa.Components;

/// <summary>A row of the saved-phrase list: the text and a delete button.</summary>
public partial class AffirmationListItemTemplate : ContentView
{
    public AffirmationListItemTemplate()
    {
        InitializeComponent();
    }

    /// <summary>Passes the row's phrase, taken from the row's BindingContext.</summary>
    public event EventHandler<AffirmationListItem>? DeleteClicked;

    private void OnDeleteButtonClicked(object? sender, EventArgs e)
    {
        if (BindingContext is AffirmationListItem item)
            DeleteClicked?.Invoke(this, item);
    }
}
