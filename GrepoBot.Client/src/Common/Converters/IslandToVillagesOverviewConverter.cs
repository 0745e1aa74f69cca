using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia.Data.Converters;
using GrepoBot.Lang;
using GrepoBot.Models.Entities;

namespace GrepoBot.Client.Common.Converters;

/// <summary>
/// An island's owned farm villages: their number and their levels, e.g. "3 (4, 4, 2)". The second
/// value (the number of owned villages) is bound only so that the text follows it.
/// </summary>
public class IslandToVillagesOverviewConverter : IMultiValueConverter
{
    public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        if (values.Count == 0 || values[0] is not Island island)
            return Resources.Common_Lbl_NA;

        return island.OwnedVillages.Count == 0
            ? "0"
            : $"{island.OwnedVillages.Count} ({string.Join(", ", island.OwnedVillages.Select(village => village.ExpansionStage))})";
    }
}
