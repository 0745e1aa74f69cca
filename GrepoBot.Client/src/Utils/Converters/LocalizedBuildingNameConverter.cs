/*
 * Shows a bound building type as its localized name, looked up through the Building entity.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using GrepoBot.Models.Entities;
using GrepoBot.Models.Enums;

namespace GrepoBot.Client.Utils.Converters;

/// <summary>
/// A building type as its localized name.
/// </summary>
public class LocalizedBuildingNameConverter : IValueConverter
{
    /// <summary>
    /// A value that is not a building type, null included, gives null, so the text stays empty.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is BuildingType type ? Building.GetLocalizedName(type) : null;

    /// <summary>
    /// Conversion runs one way only.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
