/*
 * Picks a Material icon that shows the direction of a building upgrade.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using GrepoBot.Models.Enums;
using Material.Icons;

namespace GrepoBot.Client.Utils.Converters;

public class UpgradeTypeIconConverter : IValueConverter
{
    /// <summary>
    /// Only Downgrade gives the down arrow; every other value, null included, shows the up arrow.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is UpgradeType.Downgrade ? MaterialIconKind.ArrowDownBold : MaterialIconKind.ArrowUpBold;

    /// <summary>
    /// Conversion runs one way only.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
