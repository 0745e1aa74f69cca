using System;
using System.Globalization;
using Avalonia.Data.Converters;
using GrepoBot.Engine.Logging;
using Material.Icons;

namespace GrepoBot.Client.Pages.ConsolePage.Converters;

public class SeverityToIconConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        LogSeverity.Trace => MaterialIconKind.DotsHorizontal,
        LogSeverity.Debug => MaterialIconKind.BugOutline,
        LogSeverity.Success => MaterialIconKind.CheckCircleOutline,
        LogSeverity.Warning => MaterialIconKind.AlertOutline,
        LogSeverity.Error => MaterialIconKind.AlertCircleOutline,
        _ => MaterialIconKind.InformationOutline,
    };

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
