namespace ObnoZa.Controls;

/// <summary>The app's search bar; its callers use the SearchBar API as it is.</summary>
public class StyledSearchBar : SearchBar
{
}
