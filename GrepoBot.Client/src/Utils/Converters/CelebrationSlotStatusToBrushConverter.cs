using System;
using System.Globalization;
using Avalonia.Data.Converters;
using GrepoBot.Client.Common.Theming;
using GrepoBot.Models.Enums;

namespace GrepoBot.Client.Utils.Converters;

/// <summary>
/// The surface brush of a slot's status tone: running green, to start blue, held back by budget or
/// Orpheus amber, the rest grey.
/// </summary>
public class CelebrationSlotStatusToBrushConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => StatusPalette.Surface(value switch
    {
        CelebrationSlotStatus.Running => StatusTone.Success,
        CelebrationSlotStatus.Planned => StatusTone.Info,
        CelebrationSlotStatus.MissingOrpheus or CelebrationSlotStatus.InsufficientBudget => StatusTone.Warning,
        _ => StatusTone.Neutral
    });

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
