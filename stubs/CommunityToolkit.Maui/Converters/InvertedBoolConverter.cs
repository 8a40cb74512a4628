// Stands in for CommunityToolkit.Maui.Converters.InvertedBoolConverter.
using System.Globalization;

namespace CommunityToolkit.Maui.Converters;

public class InvertedBoolConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => !(bool)value!;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => !(bool)value!;
}
