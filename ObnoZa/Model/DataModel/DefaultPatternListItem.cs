/*
 * Represents one selectable pattern row, holding a display name, an English name and its pattern
 * lines. Setting IsSelected raises change notifications for both IsSelected and
 * CurrentImageSource, so a bound view switches between the inactive and active radio-button
 * images.
 */
using ObnoZa.Lib.Util;
using System.ComponentModel;

namespace ObnoZa.Model.DataModel;

public sealed class DefaultPatternListItem : INotifyPropertyChanged
{
    private bool _isSelected;
    private string ImageSource { get; set; } = "radio_button_inactive.png";
    private string SelectedImageSource { get; set; } = "radio_button_active.png";

    public string Name { get; private set; }
    public string EnglishName { get; private set; }
    public List<PatternLine> PatternLines { get; private set; }

    /// <summary>
    /// Uses the same string for the display name and the English name.
    /// </summary>
    public DefaultPatternListItem(string name, List<PatternLine> patternLines)
    {
        Name = name;
        EnglishName = name;
        PatternLines = patternLines;
    }

    public DefaultPatternListItem(string displayName, string englishName, List<PatternLine> patternLines)
    {
        Name = displayName;
        EnglishName = englishName;
        PatternLines = patternLines;
    }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Stores the value and notifies even when it has not changed.
            _isSelected = value;
            OnPropertyChanged("IsSelected");
            // CurrentImageSource is computed from IsSelected and has no setter, so its change must
            // be announced here or a bound image would keep showing the old state.
            OnPropertyChanged("CurrentImageSource");
        }
    }

    public string CurrentImageSource => IsSelected
        ? SelectedImageSource
        : ImageSource;

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
