using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace GrepoBot.Client.Utils.Converters;

/// <summary>
/// Formats the value with the format given as the parameter, e.g. "{0} buildings".
/// </summary>
public class StringFormatConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        parameter is string format ? string.Format(culture, format, value) : value?.ToString();

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
