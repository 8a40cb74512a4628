/*
 * Maps the bound number to one of five localized duration labels by its place in a fixed array.
 */
using System.Globalization;
using ObnoZa.Resources.Strings;

namespace ObnoZa.Converters;

/// <summary>
/// Gives the localized label of a plugin's display duration index (0 = 15 sec … 4 = 5 min).
/// </summary>
public class IndexToDurationConverter : IValueConverter
{
    /// <summary>
    /// A null value converts to 0 and gives the 15-second label, and an index outside 0–4 throws.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        new[]
        {
            AppResources.Duration_15Sec,
            AppResources.Duration_30Sec,
            AppResources.Duration_1Min,
            AppResources.Duration_2Min,
            AppResources.Duration_5Min
        }[System.Convert.ToInt32(value, CultureInfo.InvariantCulture)];

    /// <summary>
    /// The conversion is one-way, so a label is never turned back into an index.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
