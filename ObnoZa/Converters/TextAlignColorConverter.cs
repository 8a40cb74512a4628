using System.Globalization;

namespace ObnoZa.Converters;

/// <summary>
/// Gives TrueColor when the bound SKTextAlign is the one whose number is the ConverterParameter
/// (0 Left, 1 Center, 2 Right), and FalseColor otherwise.
/// </summary>
public class TextAlignColorConverter : IValueConverter
{
    public Color? TrueColor { get; set; }

    public Color? FalseColor { get; set; }

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        System.Convert.ToInt32(value) == System.Convert.ToInt32(parameter, CultureInfo.InvariantCulture)
            ? TrueColor
            : FalseColor;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
