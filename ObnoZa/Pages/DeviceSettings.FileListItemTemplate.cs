using ObnoZa.Model.DataModel;
using ObnoZa.Popups;
using ObnoZa.Resources.Strings;
#if WINDOWS
using Windows.Storage;
#endif

namespace ObnoZa.Pages;

public partial class DeviceSettings: ContentPage
{
    private sealed partial class FileListItemTemplate
    {
        internal DeviceSettings root;

        /// <summary>
        /// Builds one file-list row per call, so each row gets its own controls and bindings.
        /// </summary>
        internal object LoadDataTemplate()
        {
            // Row 0 holds thumbnail, name, size and the delete control; row 1 holds only the
            // divider. Only the name column is Star, so a long name truncates while the size keeps
            // its full width.
            var grid = new Grid
            {
                ColumnSpacing = 16,
                RowDefinitions =
                {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Star)
                },
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto)
                }
            };

            var thumbnailBorder = new Border
            {
                Style = (Style) FindResource("RoundedBorder"),
                Margin = new Thickness(8, 8, 0, 8),
                WidthRequest = 56.0
            };
            Grid.SetColumn(thumbnailBorder, 0);
            thumbnailBorder.SetBinding(VisualElement.IsVisibleProperty, nameof(FileListItem.ShowThumbnail));
            var thumbnail = new Image();
            thumbnail.SetBinding(Image.SourceProperty, nameof(FileListItem.Path));
            // Lets animated image files keep playing in the thumbnail.
            thumbnail.IsAnimationPlaying = true;
            thumbnailBorder.Content = thumbnail;
            grid.Children.Add(thumbnailBorder);

            var nameLabel = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                TextColor = (Color) FindResource("Gray900"),
                LineBreakMode = LineBreakMode.TailTruncation,
                MaxLines = 1
            };
            Grid.SetColumn(nameLabel, 1);
            nameLabel.SetBinding(Label.TextProperty, nameof(FileListItem.Name));
            grid.Children.Add(nameLabel);

            var sizeLabel = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                TextColor = (Color) FindResource("Gray900")
            };
            Grid.SetColumn(sizeLabel, 2);
            sizeLabel.SetBinding(Label.TextProperty, nameof(FileListItem.Size));
            grid.Children.Add(sizeLabel);

            var deletingIndicator = new ActivityIndicator
            {
                VerticalOptions = LayoutOptions.Center,
                WidthRequest = 32.0,
                HeightRequest = 32.0
            };
            // Shares column 3 with the delete button. The two IsVisible bindings are opposite, so
            // exactly one of them shows for a given IsDeleting value.
            Grid.SetColumn(deletingIndicator, 3);
            deletingIndicator.SetBinding(ActivityIndicator.IsRunningProperty, nameof(FileListItem.IsDeleting));
            deletingIndicator.SetBinding(VisualElement.IsVisibleProperty, nameof(FileListItem.IsDeleting));
            grid.Children.Add(deletingIndicator);

            var deleteButton = new ImageButton
            {
                Source = ImageSource.FromFile("trash.png"),
                Style = (Style) FindResource("RoundBorderedImageButton")
            };
            Grid.SetColumn(deleteButton, 3);
            ToolTipProperties.SetText(deleteButton, AppResources.Action_Delete);
            SemanticProperties.SetDescription(deleteButton, AppResources.Acc_DeleteFile);
            deleteButton.SetBinding(VisualElement.IsVisibleProperty,
                new Binding(nameof(FileListItem.IsDeleting), converter: (IValueConverter) FindResource("InvertedBoolConverter")));
            deleteButton.Clicked += root.OnDeleteButtonClicked;
            grid.Children.Add(deleteButton);

            var separator = new BoxView
            {
                HeightRequest = 1.0,
                HorizontalOptions = LayoutOptions.Fill,
                Color = (Color) FindResource("White500")
            };
            Grid.SetColumn(separator, 0);
            Grid.SetRow(separator, 1);
            // Spans all five columns, so the divider runs the full row width.
            Grid.SetColumnSpan(separator, 5);
            grid.Children.Add(separator);

            return grid;
        }

        /// <summary>
        /// Page resources take precedence over application resources. If the key is in neither,
        /// this returns null.
        /// </summary>
        private object FindResource(string key)
        {
            if (root.Resources.TryGetValue(key, out var value))
                return value;
            Application.Current?.Resources.TryGetValue(key, out value);
            return value;
        }
    }
}
