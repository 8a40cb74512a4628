using ObnoZa.Model.DataModel;
using Microsoft.Maui.Controls;

namespace ObnoZa
{
    public class GalleryItemTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// Both templates must be set before items render, or the selector returns null.
        /// </summary>
        public DataTemplate CreateNewTemplate { get; set; }
        public DataTemplate DesignItemTemplate { get; set; }

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            // Items that are not ObnoZaImageModel get null, meaning no template. Only the model
            // flagged IsFirstItem gets the create-new tile; every other image uses the design
            // tile.
            if (item is ObnoZaImageModel obnoZaImageModel)
            {
                if (obnoZaImageModel.IsFirstItem)
                {
                    return CreateNewTemplate;
                }
                else
                {
                    return DesignItemTemplate;
                }
            }
            return null;
        }
    }
}
