using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Material.Icons;

namespace GrepoBot.Client.Pages.ConsolePage.Converters;

/// <summary>
/// Maps the console's log categories (the names ConsoleViewModel filters by) to an icon.
/// </summary>
public class CategoryToIconConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        "Farming" => MaterialIconKind.Barn,
        "Building" => MaterialIconKind.Hammer,
        "BanditCamp" => MaterialIconKind.Pirate,
        "Attack" => MaterialIconKind.SwordCross,
        "Culture" => MaterialIconKind.DramaMasks,
        "Hide" => MaterialIconKind.Ship,
        "Scripts" => MaterialIconKind.Script,
        "Session" => MaterialIconKind.AccountKey,
        "Browser" => MaterialIconKind.Web,
        "Network" => MaterialIconKind.Lan,
        "Database" => MaterialIconKind.Database,
        "Settings" => MaterialIconKind.CogOutline,
        "System" => MaterialIconKind.Monitor,
        _ => MaterialIconKind.ConsoleLine,
    };

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
