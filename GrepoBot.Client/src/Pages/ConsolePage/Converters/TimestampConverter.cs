using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia.Data.Converters;

namespace GrepoBot.Client.Pages.ConsolePage.Converters;

/// <summary>
/// Values: the entry's time and whether precise time (with milliseconds) is on.
/// </summary>
public class TimestampConverter : IMultiValueConverter
{
    public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture) =>
        values is [DateTime timestamp, bool precise, ..]
            ? timestamp.ToString(precise ? "HH:mm:ss.fff" : "HH:mm:ss", CultureInfo.InvariantCulture)
            : null;
}
