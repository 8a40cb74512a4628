/*
 * Builds the gallery's item template, wiring each created item's delete, edit, play, download,
 * share and drop events to this page's handlers.
 */
using ObnoZa.Components;
using ObnoZa.Model.DataModel;
using ObnoZa.Services;

namespace ObnoZa.Pages;

public partial class DesignsOverviewPage : ContentPage
{
    private DataTemplate CreateGalleryItemTemplate()
    {
        // The lambda runs each time the template creates a view, so each new item gets its own
        // handler subscriptions.
        return new DataTemplate(() =>
        {
            ObnoZaGalleryItemTemplate obnoZaGalleryItemTemplate = new ObnoZaGalleryItemTemplate();
            obnoZaGalleryItemTemplate.DeleteClicked += OnCustomImageListItemDeleteClicked;
            obnoZaGalleryItemTemplate.EditClicked += OnCustomImageListItemEditClicked;
            obnoZaGalleryItemTemplate.PlayClicked += OnCustomImageListItemPlayClicked;
            obnoZaGalleryItemTemplate.DownloadClicked += OnCustomImageListItemDownloadClicked;
            obnoZaGalleryItemTemplate.ShareClicked += OnCustomImageListItemShareClicked;
            obnoZaGalleryItemTemplate.DesignDropped += OnDesignDropped;
            // A single value gives all four sides a margin of 8.
            obnoZaGalleryItemTemplate.SetValue(View.MarginProperty, new Thickness(8.0));
            return obnoZaGalleryItemTemplate;
        });
    }
}
