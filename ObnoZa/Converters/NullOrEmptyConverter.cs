using System.Globalization;

namespace ObnoZa.Converters;

/// <summary>
/// Gives true when the bound text is null or empty.
/// </summary>
public class NullOrEmptyConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        string.IsNullOrEmpty(value?.ToString());

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
