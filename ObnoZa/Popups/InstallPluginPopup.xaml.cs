using ObnoZa.Plugins;
using ObnoZa.Resources.Strings;
using CommunityToolkit.Maui.Views;

namespace ObnoZa.Popups;

/// <summary>
/// Confirms whether the user wants to install a plugin. Populates from an
/// <see cref="InstallPreview"/>; the caller subscribes to
/// <see cref="InstallDecision"/> for the Install / Cancel decision.
/// </summary>
public partial class InstallPluginPopup : Popup
{
    private readonly InstallPreview _preview;

    public event EventHandler<bool>? InstallDecision;

    public InstallPluginPopup(InstallPreview preview)
    {
        InitializeComponent();
        _preview = preview;
        Populate();
    }

    private void Populate()
    {
        var manifest = _preview.Manifest;

        NameLabel.Text = manifest?.Name ?? AppResources.InstallPlugin_UnknownPlugin;

        // Subtitle: version and author, joined with a middle dot.
        var subtitleParts = new List<string>();
        if (!string.IsNullOrWhiteSpace(manifest?.Version))
            subtitleParts.Add("v" + manifest.Version);
        if (!string.IsNullOrWhiteSpace(manifest?.Author))
            subtitleParts.Add(string.Format(AppResources.InstallPlugin_ByAuthor, manifest.Author));
        SubtitleLabel.Text = string.Join(" · ", subtitleParts);
        // The subtitle is hidden when there is neither a version nor an author, so no blank line
        // is left under the name.
        SubtitleLabel.IsVisible = subtitleParts.Count > 0;

        // Icon: bytes when present, otherwise initials.
        if (_preview.IconBytes is { Length: > 0 } iconBytes)
        {
            // The factory opens a fresh MemoryStream each time it runs, so the image source can
            // reload without reusing a stream that has already been read.
            IconImage.Source = ImageSource.FromStream(() => new System.IO.MemoryStream(iconBytes));
            IconImage.IsVisible = true;
            IconInitials.IsVisible = false;
        }
        else
        {
            // When there is no manifest, "?" is passed in, and that also produces "?".
            IconInitials.Text = ComputeInitials(manifest?.Name ?? "?");
            IconInitials.IsVisible = true;
            IconImage.IsVisible = false;
        }
        if (!string.IsNullOrWhiteSpace(manifest?.IconBackgroundColor))
        {
            // Color.FromArgb throws on a value it cannot parse, and a bad manifest colour must not
            // stop the dialog from opening. In that case the border keeps its XAML background.
            try { IconBorder.BackgroundColor = Color.FromArgb(manifest.IconBackgroundColor); }
            catch { /* keep default theme purple */ }
        }

        // The null-forgiving operator is sound here because a whitespace check that passes means
        // Description is not null.
        DescriptionLabel.Text = string.IsNullOrWhiteSpace(manifest?.Description)
            ? AppResources.InstallPlugin_NoDescription
            : manifest!.Description;

        // Fatal error: mirror the message into the error pill, disable Install.
        if (!_preview.CanInstall)
        {
            ErrorPanel.IsVisible = true;
            // When FatalError is null, a generic could-not-read message is shown instead, so the
            // error pill is never empty.
            ErrorText.Text = _preview.FatalError ?? AppResources.InstallPlugin_CouldNotRead;
            CapabilitiesSection.IsVisible = false;
            WarningsSection.IsVisible = false;
            InstallButton.IsEnabled = false;
            InstallButton.Opacity = 0.5;
            // Returning here skips the upgrade notice, the capability rows and the warnings. An
            // unreadable plugin shows only its name, description and the error.
            return;
        }

        // Upgrade notice.
        if (_preview.IsUpgrade)
        {
            UpgradePanel.IsVisible = true;
            UpgradeText.Text = string.IsNullOrWhiteSpace(_preview.PreviousVersion)
                ? AppResources.InstallPlugin_AlreadyInstalled
                : string.Format(AppResources.InstallPlugin_ReplaceVersion, _preview.PreviousVersion);
            // For an upgrade only the button label changes. Clicking it still raises the same true
            // decision as a fresh install.
            InstallButton.Text = AppResources.InstallPlugin_ReinstallButton;
        }

        // Capabilities: one row per item.
        foreach (var cap in _preview.Capabilities)
            CapabilitiesList.Add(BuildCapabilityRow(cap));

        // Warnings: plain text bullets.
        if (_preview.Warnings.Count > 0)
        {
            WarningsSection.IsVisible = true;
            foreach (var w in _preview.Warnings)
            {
                WarningsList.Add(new Label
                {
                    Text = "• " + w,
                    FontSize = 12,
                    TextColor = Colors.DimGray,
                    LineBreakMode = LineBreakMode.WordWrap
                });
            }
        }
    }

    /// <summary>
    /// One capability row: a leading symbol column plus a stacked text block
    /// where the summary sits on a strong first line and the (optional)
    /// rationale goes on a smaller dim second line.
    /// Broad API requests use an orange accent + bold text so they jump out
    /// even when the user is skimming the sheet.
    /// </summary>
    private static View BuildCapabilityRow(CapabilityItem cap)
    {
        var symbol = new Label
        {
            Text = cap.IsBroad ? "⚠" : "•",
            FontSize = 14,
            WidthRequest = 16,
            VerticalOptions = LayoutOptions.Start,
            TextColor = cap.IsBroad ? Color.FromArgb("#C04400") : Color.FromArgb("#7D2BC4")
        };

        var text = new VerticalStackLayout { Spacing = 0 };
        text.Add(new Label
        {
            Text = cap.Description,
            FontSize = 13,
            LineBreakMode = LineBreakMode.WordWrap,
            FontAttributes = cap.IsBroad ? FontAttributes.Bold : FontAttributes.None
        });
        if (!string.IsNullOrWhiteSpace(cap.Purpose))
        {
            text.Add(new Label
            {
                Text = cap.Purpose,
                FontSize = 11,
                TextColor = Colors.DimGray,
                LineBreakMode = LineBreakMode.WordWrap
            });
        }

        // The Auto column sizes to the symbol's 16-unit width, and the Star column lets the text
        // wrap in the space that is left.
        var row = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 6
        };
        Grid.SetColumn(symbol, 0);
        Grid.SetColumn(text, 1);
        row.Children.Add(symbol);
        row.Children.Add(text);
        return row;
    }

    private static string ComputeInitials(string name)
    {
        var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // This covers a name made only of spaces, which splits into no parts at all.
        if (parts.Length == 0) return "?";
        // A single word gives its first two characters, or one character if the word is that
        // short. For example, "Weather" becomes "WE" and "X" becomes "X".
        if (parts.Length == 1) return parts[0][..Math.Min(2, parts[0].Length)].ToUpperInvariant();
        // With two or more words, only the first letters of the first two words are used. For
        // example, "red alert mode" becomes "RA".
        return $"{parts[0][0]}{parts[1][0]}".ToUpperInvariant();
    }

    private void OnInstallClicked(object? sender, EventArgs e)
    {
        InstallDecision?.Invoke(this, true);
        // Both buttons raise InstallDecision before starting the close, so subscribers get the
        // choice while the popup is still open. CloseAsync is not awaited, so a handler must not
        // rely on the popup being gone.
        _ = CloseAsync();
    }

    private void OnCancelClicked(object? sender, EventArgs e)
    {
        InstallDecision?.Invoke(this, false);
        _ = CloseAsync();
    }
}
