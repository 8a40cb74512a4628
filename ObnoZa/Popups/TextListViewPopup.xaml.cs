/*
 * Shows a list of strings in a popup, marks the entry equal to a given selected value, and lets
 * the user narrow it with a case-insensitive substring search. The popup is its own binding
 * context, and each search replaces FilteredTextItems, which raises a change notification so the
 * view refreshes. Tapping an item raises TextSelected with its text and then closes the popup,
 * while cancel closes it without raising anything.
 */
using System.Runtime.CompilerServices;
using System.ComponentModel;
using ObnoZa.Controls;
using ObnoZa.Resources.Strings;
using CommunityToolkit.Maui.Views;

namespace ObnoZa.Popups;

public partial class TextListViewPopup: Popup, INotifyPropertyChanged
{
    private readonly List<string> _allTextItems;
    public List<TextListItem> FilteredTextItems
    {
        get => _filteredTextItems;
        set
        {
            _filteredTextItems = value;
            OnPropertyChanged(nameof(FilteredTextItems));
        }
    }
    private List<TextListItem> _filteredTextItems;
    private readonly string? _selectedValue;

    public event EventHandler<string>? TextSelected;
    /// <summary>
    /// Declared with new, so OnPropertyChanged raises this event rather than the base class's one.
    /// </summary>
    new public event PropertyChangedEventHandler? PropertyChanged;

    public bool ShowSearchBar { get; set; }
    public string? Title { get; set; }

    public bool HasTitle => !string.IsNullOrEmpty(Title);

    public TextListViewPopup(List<string> list, bool showSearchBar = true, string? selectedValue = null, string? title = null)
    {
        ShowSearchBar = showSearchBar;
        Title = title;
        _selectedValue = selectedValue;
        InitializeComponent();
        _allTextItems = list;
        // Marking uses exact, case-sensitive equality, so with list ["A","B"] and selectedValue
        // "B", only "B" is marked.
        _filteredTextItems = list.Select(t => new TextListItem { Text = t, IsSelected = t == selectedValue}).ToList();
        BindingContext = this;
    }

    private void OnItemTapped(object? sender, TappedEventArgs e)
    {
        // Only a tapped element whose BindingContext is a TextListItem counts, and any other
        // sender is ignored.
        if (sender is not BindableObject bindableObject
            || bindableObject.BindingContext is not TextListItem item)
            return;

        TextSelected?.Invoke(this, item.Text);
        CloseAsync();
    }

    private void OnCancelClicked(object? sender, EventArgs e)
    {
        CloseAsync();
    }

    private void OnSearchTextChanged(object sender, TextChangedEventArgs e)
    {
        var searchText = e.NewTextValue?.ToLowerInvariant() ?? string.Empty;
        // Empty or whitespace-only search text restores the full list, with the selection marker
        // kept.
        if (string.IsNullOrWhiteSpace(searchText))
        {
            FilteredTextItems = _allTextItems.Select(t => new TextListItem { Text = t, IsSelected = t == _selectedValue }).ToList();
        }
        else
        {
            // Both sides are lowercased invariantly, so "Ap" matches "apple" and "APPLY".
            FilteredTextItems = _allTextItems
                .Where(t => t.ToLowerInvariant().Contains(searchText))
                .Select(t => new TextListItem { Text = t, IsSelected = t == _selectedValue }).ToList();
        }
    }
    
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
