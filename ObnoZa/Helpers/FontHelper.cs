/*
 * Supplies font choices: the installed families from SkiaSharp's default font manager, sorted with
 * the default string comparer, and a fixed ascending list of sizes.
 */
using SkiaSharp;

namespace ObnoZa.Helpers;

public abstract class FontHelper
{
    public static string[] ListSupportedFonts()
    {
        string[] sortedArray = SKFontManager.Default.FontFamilies.ToArray();
        Array.Sort(sortedArray);
        return sortedArray;
    }

    public static float[] ListFontSizes()
    {
        return
        [
            6, 7, 8, 9, 10, 11, 12, 14, 16, 18, 20, 22, 24, 
            28, 32, 36, 40, 44, 48, 54, 60, 66, 72, 80, 88, 96
        ];
    }
}
