using System.Globalization;
using ObnoZa.Resources.Strings;

namespace ObnoZa.Converters;

/// <summary>
/// Makes the "play" tooltip of a gallery item from its title.
/// </summary>
public class PlayTooltipConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        string.Format(AppResources.Tooltip_PlayItem, value);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
