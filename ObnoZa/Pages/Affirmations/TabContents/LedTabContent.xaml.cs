/*
 * Hosts LED settings as a tab: it lists the available patterns, forwards color changes and pattern
 * picks to listeners through two events, and lets the owner set the color shown in the chooser.
 * The list is filled once at construction.
 */
using ObnoZa.Lib.Util;
using ObnoZa.Model.DataModel;
using System.Collections.ObjectModel;
using SkiaMauiExtensions = SkiaSharp.Views.Maui.Extensions;
using MauiColors = Microsoft.Maui.Graphics.Colors;
using ObnoZa.Controls;
using static ObnoZa.Lib.Util.PatternListCommands;

namespace ObnoZa.Pages.Affirmations.TabContents;

public partial class LedTabContent : ContentView
{
    public event EventHandler<Color>? LedColorChanged;
    public event EventHandler<string>? PatternChanged;

    private Color _ledColor = MauiColors.Firebrick;

    public Color LedColor
    {
        get => _ledColor;
        set
        {
            _ledColor = value;
            // The chooser works in SkiaSharp colors, so the MAUI color is converted before being
            // shown.
            LedColorChooser.SelectedColor = SkiaMauiExtensions.ToSKColor(value);
        }
    }
    private readonly ObservableCollection<DefaultPatternListItem> _patternList = [];

    public LedTabContent()
	{
		InitializeComponent();
        foreach (var pattern in PatternList.ToList())
        {
            // Entries with a null Value are skipped, so the list can be shorter than PatternList.
            if (pattern.Value != null)
                _patternList.Add(new DefaultPatternListItem(pattern.Value.Name, pattern.Value.PatternLines));
        }
        PatternListView.ItemsSource = _patternList;
    }

    private void OnColorChanged(object? sender, Color e)
    {
        if (sender == null) return;
        // Passes on the chooser's sender, unlike PatternChanged, which sends this tab.
        LedColorChanged?.Invoke(sender, e);
    }

    private void OnPatternListItemSelected(object? sender, SelectedItemChangedEventArgs e)
    {
        if (sender == null) return;
        // Clears every flag first so only the newly picked item stays marked.
        foreach (var item in _patternList)
        {
            if (item.IsSelected)
                item.IsSelected = false;
        }
        // Mark pattern list item selected
        var selectedItem = (DefaultPatternListItem)e.SelectedItem;
        selectedItem.IsSelected = true;

        PatternChanged?.Invoke(this, selectedItem.Name);
    }
}
