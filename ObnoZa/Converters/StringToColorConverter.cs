using System.Globalization;

namespace ObnoZa.Converters;

/// <summary>
/// Turns a hex colour text such as "#7D2BC4" into a Color; null when the text is no colour.
/// </summary>
public class StringToColorConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Color.TryParse(value as string, out var color) ? color : null;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
