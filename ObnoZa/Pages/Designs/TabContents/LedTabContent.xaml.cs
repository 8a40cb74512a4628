/*
 * Builds the LED tab's pattern list from PatternListCommands.PatternList using localized display
 * names, keeps a single selection, and reports choices through two events. Choosing a pattern
 * raises PatternChanged with the English name, not the shown one. Colour changes from the picker
 * are forwarded as LedColorChanged.
 */
using ObnoZa.Controls;
using ObnoZa.Helpers;
using ObnoZa.Lib.Util;
using ObnoZa.Model.DataModel;
using SkiaSharp.Views.Maui;
using System.Collections.ObjectModel;

namespace ObnoZa.Pages.Designs.TabContents;

public partial class LedTabContent : ContentView
{
    public Color LedColor
    {
        get => _ledColor;
        set
        {
            _ledColor = value;
            // LedColorChooser is null until InitializeComponent runs. Until then, only the backing
            // field is updated.
            if (LedColorChooser != null)
            {
                LedColorChooser.SelectedColor = value.ToSKColor();
            }
        }
    }

    private readonly ObservableCollection<DefaultPatternListItem> _patternList = new ObservableCollection<DefaultPatternListItem>();
    private Color _ledColor = Colors.Firebrick;

    public event EventHandler<Color>? LedColorChanged;
    public event EventHandler<string>? PatternChanged;

    public LedTabContent()
	{
		InitializeComponent();

        // Entries whose value is null are skipped.
        foreach (var pattern in PatternListCommands.PatternList.ToList())
        {
            if (pattern.Value != null)
            {
                var localizedName = PatternNameHelper.GetLocalizedPatternName(pattern.Value.Name);
                _patternList.Add(new DefaultPatternListItem(localizedName, pattern.Value.Name, pattern.Value.PatternLines));
            }
        }

        PatternListView.ItemsSource = _patternList;
    }

    private void OnColorChanged(object sender, Color e)
    {
        // A null sender stops the colour change from being forwarded.
        if (sender == null)
            return;

        LedColorChanged?.Invoke(sender, e);
    }

    private void OnPatternListItemSelected(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selection events that carry no DefaultPatternListItem, for example when the
        // selection is cleared.
        if (e.CurrentSelection.FirstOrDefault() is not DefaultPatternListItem eventItem)
            return;

        // Deselect any previously selected item
        foreach (var item in _patternList)
        {
            if (item.IsSelected)
            {
                item.IsSelected = false;
            }
        }

        // Set the new selection
        eventItem.IsSelected = true;

        // Listeners receive EnglishName, which is the unlocalized name taken from the pattern
        // source.
        PatternChanged?.Invoke(this, eventItem.EnglishName);
    }
}
