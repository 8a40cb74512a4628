using ObnoZa.Lib.Util;
using ObnoZa.Resources.Strings;

namespace ObnoZa.Helpers;

public static class PatternNameHelper
{
    /// <summary>The English names of the built-in patterns, in display order.</summary>
    public static IList<string> PatternNameList() =>
        PatternListCommands.PatternList.Values.Select(p => p.Name).ToList();

    /// <summary>"Police 1" reads the string Pattern_Police1; a name without a string stays as it is.</summary>
    public static string GetLocalizedPatternName(string englishName) =>
        AppResources.ResourceManager.GetString("Pattern_" + englishName.Replace(" ", ""), AppResources.Culture)
        ?? englishName;
}
