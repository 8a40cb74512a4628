/*
 * One-way XAML converter where a null or non-boolean value counts as false, so it also gets
 * DisabledOpacity.
 */
using System.Globalization;

namespace ObnoZa.Converters;

/// <summary>
/// Gives full opacity for true and DisabledOpacity otherwise.
/// </summary>
public class BooleanToOpacityConverter : IValueConverter
{
    /// <summary>
    /// Left unset, it stays 0, which makes the element fully transparent.
    /// </summary>
    public double DisabledOpacity { get; set; }

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true ? 1.0 : DisabledOpacity;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
