/*
 * Picks a log line's foreground brush by mapping its severity to a status tone and asking the
 * status palette for that tone's brush; the conversion runs one way only.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using GrepoBot.Client.Common.Theming;
using GrepoBot.Engine.Logging;

namespace GrepoBot.Client.Pages.ConsolePage.Converters;

/// <summary>
/// Colours a log line's severity with the status palette, so it follows the light/dark theme.
/// </summary>
public class SeverityToBrushConverter : IValueConverter
{
    /// <summary>
    /// Error maps to the Danger tone. Null, any other severity, or a value that is not a
    /// LogSeverity falls through to Neutral.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        StatusPalette.Foreground(value switch
        {
            LogSeverity.Information => StatusTone.Info,
            LogSeverity.Success => StatusTone.Success,
            LogSeverity.Warning => StatusTone.Warning,
            LogSeverity.Error => StatusTone.Danger,
            _ => StatusTone.Neutral,
        });

    /// <summary>
    /// Converting a brush back to a severity is not supported, so a two-way binding through this
    /// converter throws here.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
