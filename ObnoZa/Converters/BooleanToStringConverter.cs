using System.Globalization;

namespace ObnoZa.Converters;

/// <summary>
/// Picks one of two texts given as ConverterParameter "TrueText|FalseText".
/// </summary>
public class BooleanToStringConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var texts = (parameter as string ?? string.Empty).Split('|');
        return value is true ? texts[0] : texts[^1];
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
