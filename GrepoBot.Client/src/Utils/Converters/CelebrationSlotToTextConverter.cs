/*
 * Builds the display text of a celebration plan slot from two localized lookups: one for the
 * celebration's name and one for the slot's status. The two are joined as "name: status".
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using GrepoBot.Lang;
using GrepoBot.Models.Bot;
using GrepoBot.Models.Enums;

namespace GrepoBot.Client.Utils.Converters;

/// <summary>
/// A plan slot as "celebration: status", e.g. "Festival: to start".
/// </summary>
public class CelebrationSlotToTextConverter : IValueConverter
{
    /// <summary>
    /// A value that is not a slot, null included, gives null rather than an empty text, so the
    /// bound text shows nothing.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is CelebrationSlot slot ? $"{GetName(slot.Type)}: {GetStatusText(slot.Status)}" : null;

    /// <summary>
    /// Conversion runs one way only; the text cannot be turned back into a slot.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();

    /// <summary>
    /// Public, so other code can get the same localized celebration name. A type with no resource
    /// entry, such as a value outside the enum, falls back to its enum name instead of failing.
    /// </summary>
    public static string GetName(CelebrationType type) => type switch
    {
        CelebrationType.Party => Resources.Culture_Celebration_Party,
        CelebrationType.Games => Resources.Culture_Celebration_Games,
        CelebrationType.Triumph => Resources.Culture_Celebration_Triumph,
        CelebrationType.Theater => Resources.Culture_Celebration_Theater,
        _ => type.ToString()
    };

    /// <summary>
    /// Any status not listed here falls to the "off" text, including values outside the enum.
    /// </summary>
    private static string GetStatusText(CelebrationSlotStatus status) => status switch
    {
        CelebrationSlotStatus.Running => Resources.Common_Status_Running,
        CelebrationSlotStatus.Planned => Resources.Culture_Slot_Planned,
        CelebrationSlotStatus.NotStartable => Resources.Culture_Slot_NotStartable,
        CelebrationSlotStatus.MissingOrpheus => Resources.Culture_Slot_MissingOrpheus,
        CelebrationSlotStatus.InsufficientBudget => Resources.Culture_Slot_InsufficientBudget,
        _ => Resources.Common_Status_Off
    };
}
