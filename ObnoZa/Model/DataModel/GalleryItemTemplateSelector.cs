/*
 * Chooses the gallery template: an ObnoZaImageModel flagged IsFirstItem gets CreateNewTemplate,
 * any other image model gets DesignItemTemplate, and any other item yields null.
 */
using Microsoft.Maui.Controls;

namespace ObnoZa.Model.DataModel;

public class GalleryItemTemplateSelector : DataTemplateSelector
{
    public DataTemplate CreateNewTemplate { get; set; }
    public DataTemplate DesignItemTemplate { get; set; }

    protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
    {
        if (item is ObnoZaImageModel imageItem)
        {
            if (imageItem.IsFirstItem)
            {
                return CreateNewTemplate;
            }

            return DesignItemTemplate;
        }
        return null;
    }
}
