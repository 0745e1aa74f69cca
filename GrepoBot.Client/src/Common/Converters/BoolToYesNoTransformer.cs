/*
 * Turns a bound value into the localised Yes or No text. Only a boxed true gives Yes, so null and
 * non-bool values show No.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using GrepoBot.Lang;

namespace GrepoBot.Client.Common.Converters;

/// <summary>
/// A setting's flag as Yes or No.
/// </summary>
public class BoolToYesNoTransformer : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true ? Resources.Common_Btn_Yes : Resources.Common_Btn_No;

    /// <summary>
    /// One-way only: a two-way binding that writes back throws here.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
