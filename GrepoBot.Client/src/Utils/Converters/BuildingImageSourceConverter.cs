/*
 * Turns a bound building type into a bitmap that an image control can show, reading the icon from
 * resources embedded in the GrepoBot assembly.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using GrepoBot.Models.Entities;
using GrepoBot.Models.Enums;

namespace GrepoBot.Client.Utils.Converters;

/// <summary>
/// A building type as its icon from the program's assets (<see cref="Building.GetIconPath"/>).
/// </summary>
public class BuildingImageSourceConverter : IValueConverter
{
    /// <summary>
    /// The URI is the assembly scheme and name followed directly by the icon path, so that path has
    /// to supply its own leading slash. Any value that is not a building type, null included, gives
    /// null, so the image stays empty.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is BuildingType type
            ? new Bitmap(AssetLoader.Open(new Uri("avares://GrepoBot" + Building.GetIconPath(type))))
            : null;

    /// <summary>
    /// Conversion runs one way only, so a two-way binding that writes back fails.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
