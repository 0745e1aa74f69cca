using System;
using System.Globalization;
using System.Linq;
using Avalonia.Data.Converters;
using GrepoBot.Lang;
using GrepoBot.Models.Entities;

namespace GrepoBot.Client.Common.Converters;

/// <summary>
/// An island's owned farm villages: their number and their levels, e.g. "3 (4, 4, 2)".
/// </summary>
public class IslandToVillagesOverviewConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not Island island)
            return Resources.Common_Lbl_NA;

        return island.OwnedVillages.Count == 0
            ? "0"
            : $"{island.OwnedVillages.Count} ({string.Join(", ", island.OwnedVillages.Select(village => village.ExpansionStage))})";
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
