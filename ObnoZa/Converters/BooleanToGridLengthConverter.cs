using System.Globalization;

namespace ObnoZa.Converters;

/// <summary>
/// Gives a row or column of the size in ConverterParameter for true, and of size 0 otherwise.
/// </summary>
public class BooleanToGridLengthConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true ? new GridLength(System.Convert.ToDouble(parameter, CultureInfo.InvariantCulture)) : new GridLength(0);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
