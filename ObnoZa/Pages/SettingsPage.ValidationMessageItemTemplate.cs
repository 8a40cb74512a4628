/*
 * Builds each item as a padded row: a 20-unit warning icon beside a label showing the item itself.
 */
namespace ObnoZa.Pages;

public partial class SettingsPage
{
	public static DataTemplate ValidationMessageItemTemplate { get; } = new(() =>
	{
		var icon = new Image
		{
			Source = ImageSource.FromFile("danger.png"),
			WidthRequest = 20,
			HeightRequest = 20,
			VerticalOptions = LayoutOptions.Center,
		};

		var message = new Label
		{
			VerticalOptions = LayoutOptions.Center,
		};

		// Path "." binds the whole item, so items are expected to be the message text.
		message.SetBinding(Label.TextProperty, ".");

		// Without a Gray900 app resource, the label keeps its default color.
		if (Application.Current?.Resources.TryGetValue("Gray900", out var textColor) == true)
		{
			message.SetValue(Label.TextColorProperty, textColor);
		}

		var grid = new Grid
		{
			Padding = new Thickness(8, 4),
			ColumnDefinitions =
				[
					new ColumnDefinition(GridLength.Auto),
					new ColumnDefinition(GridLength.Star),
				],
			ColumnSpacing = 8,
		};

		grid.Add(icon, 0);
		grid.Add(message, 1);

		return grid;
	});
}
