using System;
using System.Globalization;
using Avalonia.Data.Converters;
using GrepoBot.Models.Entities;

namespace GrepoBot.Client.Utils.Converters;

/// <summary>
/// When an order finishes, from the order or its finish time: the time of day, with the date when
/// it is not today. An order without a time (not sent to the game yet) gives an empty text.
/// </summary>
public class BuildingOrderTimeConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var finishedBy = value is BuildingOrder order ? order.FinishedBy : value as DateTime?;
        if (finishedBy is not { } time || time == default)
            return string.Empty;

        return time.Date == DateTime.Today ? time.ToString("T", culture) : time.ToString("g", culture);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
