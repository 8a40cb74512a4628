/*
 * Builds lookups over the design data held in UserSettings.Instance: a name list for pickers, a
 * fresh observable copy of the design image list, and a search by name that scans that copy.
 */
using System.Collections.ObjectModel;
using ObnoZa.Model.DataModel;
using ObnoZa.Utils;

namespace ObnoZa.Helpers;

public static class BackgroundImageHelper
{
    public static string[] BackgroundNameList()
    {
        var names = UserSettings.Instance.DesignsImageList.Select(item => item.Name).ToList();
        
        foreach (var design in UserSettings.Instance.DesignTemplates.Items)
        {
            // The "Add Item" template is skipped so only real designs are named; image names come
            // first, then template names, and duplicate names are kept.
            if (design.Name == "Add Item")
            {
                continue;
            }

            names.Add(design.Name);
        }

        return names.ToArray();
    }
    
    public static ObservableCollection<ObnoZaImageModel> BackgroundImageList()
    {
        ObservableCollection<ObnoZaImageModel> collection = new();
        
        foreach (var design in UserSettings.Instance.DesignsImageList)
        {
            collection.Add(design);
        }

        return collection;
    }
    
    /// <summary>
    /// Returns the first image whose name matches exactly (case-sensitive), or null; template names
    /// are not searched here.
    /// </summary>
    public static ObnoZaImageModel? GetBackgroundImageDataByName(string name)
    {
        foreach (var impl in BackgroundImageList())
        {
            if(impl.Name == name)
            {
                return impl;
            }
        }

        return null;
    }
}
