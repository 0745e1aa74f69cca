using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia.Data.Converters;
using GrepoBot.Lang;

namespace GrepoBot.Client.Utils.Converters;

/// <summary>
/// Multi-binding of a time (DateTime?) and a running flag (bool): the time when there is one
/// (with the date when it is not today), else "Running" when the flag is true, else N/A.
/// </summary>
public class DateTimeOrRunningConverter : IMultiValueConverter
{
    public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        if (values.Count > 0 && values[0] is DateTime time)
            return time.Date == DateTime.Today ? time.ToString("t", culture) : time.ToString("g", culture);

        return values.Count > 1 && values[1] is true ? Resources.Common_Status_Running : Resources.Common_Lbl_NA;
    }
}
