/*
 * Builds in code the "create new" row for the designs overview: a colored tile holding a white
 * circle with a plus sign, a bold localized title beside it, and a thin separator below. Tapping
 * the row raises OnAddNewItemTapped. Colors are looked up by key, first in the page's resources
 * and then in the application's.
 */
namespace ObnoZa.Pages;

using ObnoZa.Resources.Strings;
using Microsoft.Maui.Controls.Shapes;

public partial class DesignsOverviewPage : ContentPage
{
/// <summary>
/// Each call creates fresh views and a fresh recognizer, so each returned row has its own handler
/// subscription.
/// </summary>
object LoadDataTemplate()
{
var tapGestureRecognizer = new TapGestureRecognizer();
tapGestureRecognizer.Tapped += OnAddNewItemTapped;

// Both strokes run from 8 to 24 and cross at 16, the center of the 32 by 32 layout, so they form a
// plus centered on the circle.
var verticalLine = new Line
{
StrokeThickness = 3,
StrokeLineCap = PenLineCap.Round,
X1 = 16, Y1 = 8,
X2 = 16, Y2 = 24
};
// SetValue is used because the lookup returns object. A missing key yields null.
verticalLine.SetValue(Shape.StrokeProperty, FindStaticResource("PrimaryPurple500"));

var horizontalLine = new Line
{
StrokeThickness = 3,
StrokeLineCap = PenLineCap.Round,
X1 = 8, Y1 = 16,
X2 = 24, Y2 = 16
};
horizontalLine.SetValue(Shape.StrokeProperty, FindStaticResource("PrimaryPurple500"));

var iconGrid = new Grid
{
Children =
{
new Ellipse
{
Fill = Brush.White,
WidthRequest = 32,
HeightRequest = 32,
HorizontalOptions = LayoutOptions.Center,
VerticalOptions = LayoutOptions.Center
},

new AbsoluteLayout
{
HorizontalOptions = LayoutOptions.Center,
VerticalOptions = LayoutOptions.Center,
WidthRequest = 32,
HeightRequest = 32,

Children =
{
verticalLine,
horizontalLine
}
}
}
};
iconGrid.SetValue(VisualElement.BackgroundColorProperty, FindStaticResource("PrimaryPurple500"));

var iconBorder = new Border
{
StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(8) },
StrokeThickness = 0,
HeightRequest = 64,
WidthRequest = 56,

Content = iconGrid
};
// Column 0 is fixed at 56, the same as the tile's width.
Grid.SetColumn(iconBorder, 0);

var titleLabel = new Label
{
Text = AppResources.Designs_CreateNew,
FontAttributes = FontAttributes.Bold,
FontSize = 16,
VerticalOptions = LayoutOptions.Center
};
titleLabel.SetValue(Label.TextColorProperty, FindStaticResource("Gray900"));
Grid.SetColumn(titleLabel, 1);

var itemGrid = new Grid
{
ColumnSpacing = 12,
Padding = new Thickness(16, 12),
BackgroundColor = Colors.Transparent,

GestureRecognizers =
{
tapGestureRecognizer
},

ColumnDefinitions =
{
new ColumnDefinition { Width = new GridLength(56) },
new ColumnDefinition { Width = GridLength.Star }
},

Children =
{
iconBorder,
titleLabel
}
};
// Screen readers announce this text instead of the visual parts.
SemanticProperties.SetDescription(itemGrid, AppResources.Acc_CreateNewDesign);
SemanticProperties.SetHint(itemGrid, AppResources.Acc_HintCreateDesign);

var separator = new BoxView
{
HeightRequest = 1,
HorizontalOptions = LayoutOptions.Fill,
Margin = new Thickness(16, 0)
};
separator.SetValue(BoxView.ColorProperty, FindStaticResource("White500"));

return new VerticalStackLayout
{
Children =
{
itemGrid,
separator
}
};
}

/// <summary>
/// Page-level resources take precedence over application ones with the same key.
/// </summary>
object FindStaticResource(string key)
{
if (Resources.TryGetValue(key, out var value))
return value;

// The comparison with true also treats a missing Application.Current as not found, so null is
// returned.
return Application.Current?.Resources.TryGetValue(key, out value) == true ? value : null;
}
}
