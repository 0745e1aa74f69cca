using System;
using System.Globalization;
using Avalonia.Data.Converters;
using GrepoBot.Engine.Logging;

namespace GrepoBot.Client.Pages.ConsolePage.Converters;

/// <summary>
/// A short upper-case label that fits the console's level column.
/// </summary>
public class SeverityToLabelConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        LogSeverity.Information => "INFO",
        LogSeverity.Success => "OK",
        LogSeverity.Warning => "WARN",
        LogSeverity severity => severity.ToString().ToUpperInvariant(),
        _ => null,
    };

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
