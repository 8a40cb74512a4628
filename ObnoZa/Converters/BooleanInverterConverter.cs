using System.Globalization;

namespace ObnoZa.Converters;

/// <summary>
/// Turns true into false and false into true.
/// </summary>
public class BooleanInverterConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is not true;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
