/*
 * Shows an Orpheus focus setting as its localized label, for example in a list or picker.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using GrepoBot.Lang;
using GrepoBot.Models.Enums;

namespace GrepoBot.Client.Utils.Converters;

/// <summary>
/// Has no ConvertBack, so a selected label cannot be written back to the enum through this
/// converter.
/// </summary>
public class LocalizedOrpheusFocusConverter : IValueConverter
{
    /// <summary>
    /// An unlisted value shows as its own ToString text, and null stays null.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        OrpheusFocus.None => Resources.Culture_Orpheus_None,
        OrpheusFocus.Prioritize => Resources.Culture_Orpheus_Prioritize,
        OrpheusFocus.Required => Resources.Culture_Orpheus_Required,
        _ => value?.ToString()
    };

    /// <summary>
    /// Conversion runs one way only.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
