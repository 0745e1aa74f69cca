/*
 * Writes a TimeSpanRange's Min and Max into "min-max s". Any other value, null included, gives
 * null.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using GrepoBot.Models.Utilities;

namespace GrepoBot.Client.Common.Converters;

/// <summary>
/// A wait range in seconds, e.g. "20-30 s".
/// </summary>
public class WaitingConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is TimeSpanRange range ? $"{range.Min}-{range.Max} s" : null;

    /// <summary>
    /// The conversion is one-way, so writing back throws.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
