/*
 * Builds the visual tree for one card in the page's Klipy result list: a vertical stack with a
 * bordered preview image, a loading spinner behind it, and a one-line caption. The root field must
 * point at the owning page before LoadDataTemplate runs, because every event handler and the first
 * resource lookup go through it. Bindings without an explicit source read from the card's binding
 * context, expected to be a KlipyImage. Styles, converters and colours come from FindResource.
 */
using ObnoZa.Model.DataModel;
using ObnoZa.Resources.Strings;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;


namespace ObnoZa.Pages
{
    public partial class OnlineGalleryPage : ContentPage
    {
        private sealed partial class KlipyCardTemplate
        {
            /// <summary>
            /// Owning page. If it is null, subscribing its handlers in LoadDataTemplate throws.
            /// </summary>
            internal OnlineGalleryPage root;

            internal object LoadDataTemplate()
            {
                TapGestureRecognizer tapGestureRecognizer = new TapGestureRecognizer();
                PointerGestureRecognizer pointerGestureRecognizer = new PointerGestureRecognizer();
                string menu_Play = AppResources.Menu_Play;
                MenuFlyoutItem menuFlyoutItem = new MenuFlyoutItem();
                string button_Download = AppResources.Button_Download;
                MenuFlyoutItem menuFlyoutItem2 = new MenuFlyoutItem();
                string gallery_SaveAsNewDesign = AppResources.Gallery_SaveAsNewDesign;
                MenuFlyoutItem menuFlyoutItem3 = new MenuFlyoutItem();
                MenuFlyout menuFlyout = new MenuFlyout();
                ActivityIndicator activityIndicator = new ActivityIndicator();
                Image image = new Image();
                Grid grid = new Grid();
                Border border = new Border();
                Label label = new Label();
                VerticalStackLayout verticalStackLayout = new VerticalStackLayout();
                // Each call creates its own name scope on the stack, so every card can register an
                // image called "KlipyCardImage" without clashing with other cards.
                NameScope nameScope = new NameScope();
                NameScope.SetNameScope(verticalStackLayout, nameScope);
                ((INameScope)nameScope).RegisterName("KlipyCardImage", image);
                // Keeps any StyleId already present and otherwise reuses the registered name.
                if (image.StyleId == null)
                {
                    image.StyleId = "KlipyCardImage";
                }
                verticalStackLayout.SetValue(StackBase.SpacingProperty, 4.0);
                verticalStackLayout.SetValue(View.MarginProperty, new Thickness(4.0));
                // The page handler receives this card's stack as sender whenever its size changes.
                verticalStackLayout.SizeChanged += root.OnCardSizeChanged;

                border.SetValue(VisualElement.StyleProperty, FindResource("GalleryCardBorder"));
                border.SetValue(View.MarginProperty, new Thickness(0.0));
                // Title passes through PlayTooltipConverter. If that resource is missing, the as
                // cast yields null and the binding shows the raw title.
                border.SetBinding(ToolTipProperties.TextProperty, new Binding(nameof(KlipyImage.Title), converter: FindResource("PlayTooltipConverter") as IValueConverter));
                // Tap and pointer hover both go to page handlers, with the border as the element
                // they are attached to.
                tapGestureRecognizer.Tapped += root.OnKlipyCardTapped;
                border.GestureRecognizers.Add(tapGestureRecognizer);
                pointerGestureRecognizer.PointerEntered += root.OnKlipyCardPointerEntered;
                pointerGestureRecognizer.PointerExited += root.OnKlipyCardPointerExited;
                border.GestureRecognizers.Add(pointerGestureRecognizer);
                // Each of the three menu items gets a localized caption and its own page handler.
                menuFlyoutItem.SetValue(MenuItem.TextProperty, menu_Play);
                menuFlyoutItem.Clicked += root.OnKlipyPlayMenuClicked;
                menuFlyout.Add(menuFlyoutItem);
                menuFlyoutItem2.SetValue(MenuItem.TextProperty, button_Download);
                menuFlyoutItem2.Clicked += root.OnKlipyDownloadMenuClicked;
                menuFlyout.Add(menuFlyoutItem2);
                menuFlyoutItem3.SetValue(MenuItem.TextProperty, gallery_SaveAsNewDesign);
                menuFlyoutItem3.Clicked += root.OnKlipySaveAsDesignMenuClicked;
                menuFlyout.Add(menuFlyoutItem3);
                border.SetValue(FlyoutBase.ContextFlyoutProperty, menuFlyout);

                // The spinner always runs. Only its visibility changes, following the image's own
                // IsLoading rather than the binding context.
                activityIndicator.SetValue(ActivityIndicator.IsRunningProperty, true);
                activityIndicator.SetBinding(VisualElement.IsVisibleProperty, new Binding(nameof(Image.IsLoading), source: image));
                activityIndicator.SetValue(View.HorizontalOptionsProperty, LayoutOptions.Center);
                activityIndicator.SetValue(View.VerticalOptionsProperty, LayoutOptions.Center);
                activityIndicator.SetValue(VisualElement.WidthRequestProperty, 24.0);
                activityIndicator.SetValue(VisualElement.HeightRequestProperty, 24.0);
                // Purple under the light theme and white under the dark theme.
                activityIndicator.SetAppTheme(ActivityIndicator.ColorProperty, FindResource("PrimaryPurple500"), FindResource("White"));
                grid.Children.Add(activityIndicator);

                image.SetBinding(Image.SourceProperty, new Binding(nameof(KlipyImage.PreviewUrl)));
                image.SetValue(Image.AspectProperty, Aspect.AspectFill);
                image.SetValue(Image.IsAnimationPlayingProperty, true);
                // The image is added after the spinner, so in the shared grid cell it draws on top
                // of it.
                grid.Children.Add(image);
                border.SetValue(Border.ContentProperty, grid);
                verticalStackLayout.Children.Add(border);

                label.SetBinding(Label.TextProperty, new Binding(nameof(KlipyImage.Title)));
                label.SetValue(VisualElement.StyleProperty, FindResource("ThumbnailCaptionText"));
                label.SetValue(View.HorizontalOptionsProperty, LayoutOptions.Fill);
                label.SetValue(Label.HorizontalTextAlignmentProperty, TextAlignment.Center);
                // Long titles stay on one line and are cut off with an ellipsis at the end.
                label.SetValue(Label.MaxLinesProperty, 1);
                label.SetValue(Label.LineBreakModeProperty, LineBreakMode.TailTruncation);
                verticalStackLayout.Children.Add(label);
                // Each call returns a fresh, independent tree, as a data template needs for every
                // item.
                return verticalStackLayout;
            }

            /// <summary>
            /// Looks in the page's resources first, then the application's, and returns null if
            /// neither has the key. For example, a key defined only at application level fails the
            /// first lookup and is found by the second.
            /// </summary>
            private object FindResource(string key)
            {
                if (root.Resources != null && root.Resources.TryGetValue(key, out object value))
                {
                    return value;
                }
                if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue(key, out value))
                {
                    return value;
                }
                return null;
            }
        }
    }
}
