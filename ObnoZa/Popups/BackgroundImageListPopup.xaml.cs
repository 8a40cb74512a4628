/*
 * Presents image models in a popup list, filters them by case-insensitive name search, and raises
 * an event with the tapped model before closing.
 */
using ObnoZa.Controls;
using ObnoZa.Model.DataModel;
using ObnoZa.Resources.Strings;
using CommunityToolkit.Maui.Views;
using System.Collections.ObjectModel;
using System.Threading;

namespace ObnoZa.Popups;

public partial class BackgroundImageListPopup : Popup
{
    #region Properties

    /// <summary>
    /// Unfiltered source; each search filters this rather than the displayed list, so deleting
    /// characters widens the results again.
    /// </summary>
    private readonly ObservableCollection<ObnoZaImageModel> _allModels;

    #endregion

    #region Events

    public event EventHandler<ObnoZaImageModel> SelectedObnoZaImageModel;

    #endregion

    #region Constructor

    public BackgroundImageListPopup(ObservableCollection<ObnoZaImageModel> models)
    {
        InitializeComponent();
        _allModels = models;
        ObnoZaImageListView.ItemsSource = models;
    }

    #endregion

    #region Methods

    private async void OnItemTapped(object? sender, TappedEventArgs e)
    {
        if (sender is BindableObject { BindingContext: ObnoZaImageModel model })
        {
            // Subscribers hear of the choice before the popup closes; close failures are logged
            // instead of escaping this async void handler.
            SelectedObnoZaImageModel?.Invoke(this, model);
            try { await CloseAsync(CancellationToken.None); }
            catch (Exception ex) { ObnoZa.Utils.StartupCrashLogger.Log("BgImagePopup-Close", ex); }
        }
    }

    private void OnCloseClicked(object? sender, EventArgs e)
    {
        _ = CloseAsync(CancellationToken.None);
    }

    private void OnSearchTextChanged(object? sender, TextChangedEventArgs e)
    {
        var searchText = e.NewTextValue?.ToLowerInvariant() ?? string.Empty;

        // Blank input restores the original collection itself, not a copy.
        if (string.IsNullOrWhiteSpace(searchText))
        {
            ObnoZaImageListView.ItemsSource = _allModels;
            return;
        }

        // Example: typing "Sea" searches for "sea", matching "Seaside" but not "Ocean".
        var filtered = _allModels
            .Where(m => m.Name.ToLowerInvariant().Contains(searchText))
            .ToList();

        ObnoZaImageListView.ItemsSource = filtered;
    }

    #endregion
}
