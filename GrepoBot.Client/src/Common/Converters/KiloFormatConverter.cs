/*
 * Turns a bound long or int into its kilo text through the shared extension; any other value gives
 * null.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using GrepoBot.Models.Extensions;

namespace GrepoBot.Client.Common.Converters;

/// <summary>
/// An amount in the short form of <see cref="ExtensionMethods.ToKiloFormat(long)"/>, e.g. "1.5k".
/// </summary>
public class KiloFormatConverter : IValueConverter
{
    /// <summary>
    /// Other numeric types, such as double or short, fall to the null case.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        long amount => amount.ToKiloFormat(),
        int amount => amount.ToKiloFormat(),
        _ => null
    };

    /// <summary>
    /// One-way only: a binding that writes back throws here.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
