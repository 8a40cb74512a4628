/*
 * Builds the item template for the online gallery page: each image's preview sits above its title,
 * with a spinner shown while the preview loads.
 */
using ObnoZa.Model;
using ObnoZa.Model.DataModel;

using Microsoft.Maui.Controls;

namespace ObnoZa.Pages;

/// <summary>
/// A page which displays the online gallery
/// </summary>
[QueryProperty(nameof(Port), "port")]
public partial class OnlineGalleryPage : ContentPage
{
    #region Methods

    /// <summary>Creates the template which displays a single gallery image.</summary>
    private static DataTemplate CreateImageTemplate()
    {
        // The factory runs once for each displayed item, so every item gets its own controls,
        // bound to that item's IgImage.
        return new DataTemplate(() =>
        {
            var grid = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Star },
                    new RowDefinition { Height = GridLength.Auto }
                }
            };
            grid.SetBinding(ToolTipProperties.TextProperty, static (IgImage image) => image.Title);

            var preview = new Image { Aspect = Aspect.AspectFit };

            var loadingIndicator = new ActivityIndicator();
            // The source is the preview Image rather than the item, so the spinner runs only while
            // that image is loading.
            loadingIndicator.SetBinding(ActivityIndicator.IsRunningProperty, static (Image image) => image.IsLoading, source: preview);

            preview.SetBinding(Image.SourceProperty, static (IgImage image) => image.PreviewUrl);

            var title = new Label { HorizontalTextAlignment = TextAlignment.Center };
            title.SetBinding(Label.TextProperty, static (IgImage image) => image.Title);

            // The indicator is added before the preview in the same cell, so the loaded image
            // draws over it.
            grid.Add(loadingIndicator, 0, 0);
            grid.Add(preview, 0, 0);
            grid.Add(title, 0, 1);
            return grid;
        });
    }

    #endregion
}
