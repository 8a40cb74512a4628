/*
 * Builds the DataTemplate for each row of the mobile design list: a three-column grid holding a
 * thumbnail, the design name and a "more" button, with a one-pixel separator beneath. Each row
 * gets tap, drag and drop gesture recognizers and a button click, all routed to the page's mobile
 * handlers. Text, image and accessibility descriptions bind to the item's Name and ImagePath.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace ObnoZa.Pages;

public partial class DesignsOverviewPage : ContentPage
{
    // モバイル用のデザイン一覧の行
    private DataTemplate CreateMobileDesignItemTemplate() => new(() =>
    {
        var row = new Grid
        {
            ColumnSpacing = 12,
            Padding = new Thickness(16, 12),
            BackgroundColor = Colors.Transparent,
        };
        // The screen reader announces the whole row by name, e.g. a design named Logo is read as
        // "Design: Logo. Long press to reorder."
        row.SetBinding(SemanticProperties.DescriptionProperty, new Binding("Name", stringFormat: "Design: {0}. Long press to reorder."));

        var tapGesture = new TapGestureRecognizer();
        tapGesture.Tapped += OnMobileListItemTapped;
        row.GestureRecognizers.Add(tapGesture);

        // Every row is both a drag source and a drop target, so one row can be dropped onto
        // another row of the same list.
        var dragGesture = new DragGestureRecognizer { CanDrag = true };
        dragGesture.DragStarting += OnMobileDragStarting;
        row.GestureRecognizers.Add(dragGesture);

        var dropGesture = new DropGestureRecognizer { AllowDrop = true };
        dropGesture.DragOver += OnMobileDragOver;
        dropGesture.Drop += OnMobileDrop;
        row.GestureRecognizers.Add(dropGesture);

        // A fixed 56 matches the thumbnail border width, Star gives the name all leftover width,
        // and Auto fits the 32-wide button.
        row.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(56)));
        row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

        var thumbnailBorder = new Border();
        Grid.SetColumn(thumbnailBorder, 0);
        thumbnailBorder.Style = (Style)FindStaticResource("RoundedBorder");
        thumbnailBorder.HeightRequest = 64;
        thumbnailBorder.WidthRequest = 56;

        var thumbnail = new Image();
        thumbnail.SetBinding(Image.SourceProperty, new Binding("ImagePath"));
        thumbnail.Aspect = Aspect.AspectFill;
        // Lets animated image sources play inside the list instead of showing a still frame.
        thumbnail.IsAnimationPlaying = true;
        thumbnail.SetBinding(SemanticProperties.DescriptionProperty, new Binding("Name", stringFormat: "Thumbnail for {0}"));
        thumbnailBorder.Content = thumbnail;
        row.Children.Add(thumbnailBorder);

        var nameLabel = new Label();
        Grid.SetColumn(nameLabel, 1);
        nameLabel.SetBinding(Label.TextProperty, new Binding("Name"));
        nameLabel.VerticalOptions = LayoutOptions.Center;
        nameLabel.TextColor = (Color)FindStaticResource("Gray900");
        nameLabel.LineBreakMode = LineBreakMode.TailTruncation;
        // Long names wrap to at most two lines, then end with an ellipsis.
        nameLabel.MaxLines = 2;
        nameLabel.FontSize = 15;
        row.Children.Add(nameLabel);

        var moreButton = new ImageButton();
        Grid.SetColumn(moreButton, 2);
        moreButton.Source = ImageSource.FromFile("more.png");
        moreButton.HeightRequest = 32;
        moreButton.WidthRequest = 32;
        moreButton.Padding = new Thickness(6);
        moreButton.VerticalOptions = LayoutOptions.Center;
        moreButton.Style = (Style)FindStaticResource("RoundImageButton");
        moreButton.SetBinding(SemanticProperties.DescriptionProperty, new Binding("Name", stringFormat: "More actions for {0}"));
        moreButton.Clicked += OnMobileMoreClicked;
        row.Children.Add(moreButton);

        // The separator sits outside the grid, so it has no gestures, and its 16 side margin lines
        // up with the row padding.
        var layout = new VerticalStackLayout();
        layout.Children.Add(row);

        var separator = new BoxView
        {
            HeightRequest = 1,
            HorizontalOptions = LayoutOptions.Fill,
        };
        separator.Color = (Color)FindStaticResource("White500");
        separator.Margin = new Thickness(16, 0);
        layout.Children.Add(separator);

        return layout;
    });
}
