/*
 * Builds, in code, the row views for the settings page's device lists. LoadDeviceItemTemplate
 * creates a DeviceItemTemplate tied to the page and returns the view it builds. Each control in
 * that view binds to a DeviceModel property through the row's binding context, so the row follows
 * whatever device item it is given. Resources are looked up on the page first, then on the
 * application. Two buttons route clicks to the page's own handlers, which is why root must be set
 * before LoadDataTemplate runs.
 */
using ObnoZa.Components;
using ObnoZa.Model.DataModel;
using ObnoZa.Resources.Strings;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls.Shapes;

namespace ObnoZa.Pages;

public partial class SettingsPage : ContentPage
{
    /// <summary>
    /// root is assigned in the initializer before LoadDataTemplate is called, because the build
    /// needs it for resource lookup and for the button handlers. Each call makes a new instance and
    /// a new view tree.
    /// </summary>
    private object LoadDeviceItemTemplate() => new DeviceItemTemplate { root = this }.LoadDataTemplate();

    /// <summary>A row of the recovery list: the port of a device in boot mode.</summary>
    private object LoadBootDeviceItemTemplate()
    {
        var label = new Label { Padding = new Thickness(8, 4) };
        // The "." path binds to the whole binding context rather than to one of its properties, so
        // the label shows the item itself as its text.
        label.SetBinding(Label.TextProperty, ".");
        return label;
    }

    private sealed partial class DeviceItemTemplate
    {
        /// <summary>
        /// Marked null! only to satisfy nullable checks. If it is left unset, the first resource
        /// lookup and the handler hookups would throw NullReferenceException.
        /// </summary>
        internal SettingsPage root = null!;

        /// <summary>
        /// Lays out one row as a ContentView around a grid with 3 rows and 7 columns. The preview
        /// sits in column 0 over rows 0–1, and the name in row 0 over columns 1–2. The connection
        /// icon, connection text and warning sit in row 1, columns 1, 2 and 3. The star column 3
        /// takes the leftover width. The update, share and arrow controls fill columns 4–6 over
        /// rows 0–1, and the separator fills row 2.
        /// </summary>
        internal object LoadDataTemplate()
        {
            // Tries the page's dictionary first. Otherwise it uses the
            // Application.Current.Resources indexer, which throws KeyNotFoundException when
            // neither dictionary holds the key.
            object Resource(string key) =>
                root.Resources.TryGetValue(key, out var value) ? value : Application.Current.Resources[key];

            var contentView = new ContentView();

            // Normal and Selected both set a transparent background, so selecting a row leaves it
            // untinted.
            var commonStates = new VisualStateGroup { Name = "CommonStates" };
            commonStates.States.Add(new VisualState
            {
                Name = "Normal",
                Setters =
                {
                    new Setter { Property = VisualElement.BackgroundColorProperty, Value = Colors.Transparent }
                }
            });
            commonStates.States.Add(new VisualState
            {
                Name = "Selected",
                Setters =
                {
                    new Setter { Property = VisualElement.BackgroundColorProperty, Value = Colors.Transparent }
                }
            });
            // The groups go on contentView, the root of the row, because that is the element whose
            // visual state changes.
            VisualStateManager.GetVisualStateGroups(contentView).Add(commonStates);

            var grid = new Grid
            {
                ColumnSpacing = 4.0,
                RowDefinitions =
                {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Star)
                },
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto)
                }
            };
            // The style is applied through SetValue because Resource returns object. The row's
            // description uses a format string, so a device named "Desk" reads "Device: Desk".
            grid.SetValue(VisualElement.StyleProperty, Resource("MenuItemStyle"));
            grid.SetBinding(SemanticProperties.DescriptionProperty, new Binding(nameof(DeviceModel.Name), stringFormat: "Device: {0}"));

            var display = new ObnoZaSmallDisplay
            {
                Margin = new Thickness(8.0),
                VerticalOptions = LayoutOptions.Center,
                WidthRequest = 36.0
            };
            Grid.SetColumn(display, 0);
            Grid.SetRow(display, 0);
            Grid.SetRowSpan(display, 2);
            // Together with WidthRequest 36 above, this gives a square 36 by 36 preview.
            display.SetValue(ObnoZaSmallDisplay.ControlHeightProperty, 36.0);
            display.SetBinding(ObnoZaSmallDisplay.LedBrightnessProperty, new Binding(nameof(DeviceModel.LedBrightness)));
            display.SetBinding(ObnoZaSmallDisplay.ColorProperty, new Binding(nameof(DeviceModel.Color)));
            display.SetBinding(ObnoZaSmallDisplay.DisplayBrightnessProperty, new Binding(nameof(DeviceModel.DisplayBrightness)));
            display.SetBinding(ObnoZaSmallDisplay.LedByteProperty, new Binding(nameof(DeviceModel.LedBits)));
            display.SetBinding(ObnoZaSmallDisplay.ImageSourceProperty, new Binding(nameof(DeviceModel.ImageSource)));
            // For the same device, the preview's spoken description reads "Desk device preview".
            display.SetBinding(SemanticProperties.DescriptionProperty, new Binding(nameof(DeviceModel.Name), stringFormat: "{0} device preview"));
            grid.Children.Add(display);

            var nameLabel = new Label
            {
                VerticalOptions = LayoutOptions.End,
                LineBreakMode = LineBreakMode.TailTruncation,
                MaxLines = 1
            };
            Grid.SetColumn(nameLabel, 1);
            Grid.SetRow(nameLabel, 0);
            // The name spans columns 1–2, over both the connection icon and the connection text.
            // TailTruncation with MaxLines 1 keeps a long name on one line with an ellipsis.
            Grid.SetColumnSpan(nameLabel, 2);
            nameLabel.SetBinding(Label.TextProperty, new Binding(nameof(DeviceModel.Name)));
            nameLabel.SetValue(Label.TextColorProperty, Resource("Gray900"));
            grid.Children.Add(nameLabel);

            var connectionImage = new Image
            {
                HeightRequest = 16.0,
                WidthRequest = 16.0,
                VerticalOptions = LayoutOptions.Start
            };
            Grid.SetColumn(connectionImage, 1);
            Grid.SetRow(connectionImage, 1);
            connectionImage.SetBinding(Image.SourceProperty, new Binding(nameof(DeviceModel.ConnectionImageSource)));
            // The icon's description reuses ConnectionText, the same text shown by the label
            // beside it.
            connectionImage.SetBinding(SemanticProperties.DescriptionProperty, new Binding(nameof(DeviceModel.ConnectionText)));
            grid.Children.Add(connectionImage);

            var connectionLabel = new Label
            {
                FontSize = 10.0,
                VerticalOptions = LayoutOptions.Start,
                FontFamily = "OpenSansRegular"
            };
            Grid.SetColumn(connectionLabel, 2);
            Grid.SetRow(connectionLabel, 1);
            connectionLabel.SetBinding(Label.TextProperty, new Binding(nameof(DeviceModel.ConnectionText)));
            connectionLabel.SetValue(Label.TextColorProperty, Resource("Gray100"));
            grid.Children.Add(connectionLabel);

            var warningImage = new Image
            {
                Source = ImageSource.FromFile("warning.png"),
                HeightRequest = 16.0,
                WidthRequest = 16.0,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Start,
                Margin = new Thickness(4.0, 0.0, 0.0, 0.0)
            };
            Grid.SetColumn(warningImage, 3);
            Grid.SetRow(warningImage, 1);
            // The warning icon shows only while HasWarning is true. WarningMessage serves as both
            // its tooltip and its spoken description.
            warningImage.SetBinding(VisualElement.IsVisibleProperty, new Binding(nameof(DeviceModel.HasWarning)));
            warningImage.SetBinding(ToolTipProperties.TextProperty, new Binding(nameof(DeviceModel.WarningMessage)));
            warningImage.SetBinding(SemanticProperties.DescriptionProperty, new Binding(nameof(DeviceModel.WarningMessage)));
            grid.Children.Add(warningImage);

            // The button text comes from AppResources and is read once, when the row is built; it
            // is not bound.
            var firmwareButton = new Button
            {
                Text = AppResources.Settings_FwUpdate,
                TextColor = Colors.White,
                FontSize = 11.0,
                FontFamily = "OpenSansSemiBold",
                Padding = new Thickness(10.0, 4.0),
                CornerRadius = 14,
                HeightRequest = 28.0,
                VerticalOptions = LayoutOptions.Center,
                Margin = new Thickness(0.0, 0.0, 8.0, 0.0)
            };
            Grid.SetColumn(firmwareButton, 4);
            Grid.SetRow(firmwareButton, 0);
            Grid.SetRowSpan(firmwareButton, 2);
            firmwareButton.SetValue(VisualElement.BackgroundColorProperty, Resource("PrimaryPurple500"));
            // The button shows only while the item's HasFirmwareUpdate is true.
            firmwareButton.SetBinding(VisualElement.IsVisibleProperty, new Binding(nameof(DeviceModel.HasFirmwareUpdate)));
            // Clicks go to the page's handler. The row itself adds no other click behaviour.
            firmwareButton.Clicked += root.OnFirmwareUpdateButtonClicked;
            ToolTipProperties.SetText(firmwareButton, AppResources.Acc_UpdateDeviceFirmware);
            SemanticProperties.SetDescription(firmwareButton, AppResources.Acc_UpdateDeviceFirmware);
            grid.Children.Add(firmwareButton);

            var shareButton = new ImageButton
            {
                Source = ImageSource.FromFile("share.png"),
                VerticalOptions = LayoutOptions.Center,
                Margin = new Thickness(0.0, 0.0, 8.0, 0.0)
            };
            Grid.SetColumn(shareButton, 5);
            Grid.SetRow(shareButton, 0);
            Grid.SetRowSpan(shareButton, 2);
            shareButton.SetValue(VisualElement.StyleProperty, Resource("RoundBorderedImageButton"));
            // The share button is shown only while IsShareable is true. Its tooltip and its spoken
            // description use different resource strings.
            shareButton.SetBinding(VisualElement.IsVisibleProperty, new Binding(nameof(DeviceModel.IsShareable)));
            ToolTipProperties.SetText(shareButton, AppResources.DeviceSettings_ShareDevice);
            SemanticProperties.SetDescription(shareButton, AppResources.Acc_ShareDevice);
            shareButton.Clicked += root.OnShareDeviceButtonClicked;
            grid.Children.Add(shareButton);

            var arrowImage = new Image
            {
                Source = ImageSource.FromFile("arrow_right.png"),
                HeightRequest = 24.0,
                WidthRequest = 24.0,
                Margin = new Thickness(0.0, 0.0, 12.0, 0.0),
                VerticalOptions = LayoutOptions.Center,
                InputTransparent = true
            };
            Grid.SetColumn(arrowImage, 6);
            Grid.SetRow(arrowImage, 0);
            Grid.SetRowSpan(arrowImage, 2);
            // The arrow is decorative. InputTransparent lets taps pass through to the row, and
            // this call hides the arrow from screen readers.
            AutomationProperties.SetIsInAccessibleTree(arrowImage, false);
            grid.Children.Add(arrowImage);

            var separator = new BoxView
            {
                HeightRequest = 1.0,
                HorizontalOptions = LayoutOptions.Fill
            };
            Grid.SetColumn(separator, 0);
            Grid.SetRow(separator, 2);
            // The separator spans all 7 columns of the star row 2 and requests a height of 1, in
            // the White500 colour.
            Grid.SetColumnSpan(separator, 7);
            separator.SetValue(BoxView.ColorProperty, Resource("White500"));
            grid.Children.Add(separator);

            // The grid is wrapped so that the visual states set on contentView apply to the whole
            // row. The result is returned as object, the same type as the other loaders.
            contentView.Content = grid;
            return contentView;
        }
    }
}
