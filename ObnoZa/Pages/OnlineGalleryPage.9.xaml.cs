/*
 * Builds the gallery item template: each KlipyImage item becomes a grid holding a loading spinner,
 * its preview image and its title.
 */
using ObnoZa.Enums;
using Microsoft.Maui.Controls;
using ObnoZa.Images;
using ObnoZa.Model.DataModel;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Extensions;
using ObnoZa.Helpers;
namespace ObnoZa.Pages;

[QueryProperty(nameof(Port), "port")]
public partial class OnlineGalleryPage : ContentPage
{
    private static DataTemplate CreateKlipyImageTemplate()
    {
        return new DataTemplate(() =>
        {
            var container = new Grid();
            container.SetBinding(SemanticProperties.DescriptionProperty, nameof(KlipyImage.Title));

            var image = new Image();

            var indicator = new ActivityIndicator();
            // The spinner binds to the image element itself rather than to the item, so it runs
            // while that image's IsLoading is true.
            indicator.SetBinding(ActivityIndicator.IsRunningProperty, new Binding(nameof(Image.IsLoading), source: image));

            image.SetBinding(Image.SourceProperty, nameof(KlipyImage.PreviewUrl));

            var title = new Label();
            title.SetBinding(Label.TextProperty, nameof(KlipyImage.Title));

            // With no rows or columns set, all three children share one cell, so later children
            // draw over earlier ones.
            container.Children.Add(indicator);
            container.Children.Add(image);
            container.Children.Add(title);
            return container;
        });
    }
}
