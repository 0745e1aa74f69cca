using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using GrepoBot.Lang;

namespace GrepoBot.Client.Utils.Converters;

/// <summary>
/// Farming option number (1-based, as the game counts them) to its label and back.
/// </summary>
public class FarmingOptionConverter : IValueConverter
{
    // The order of FarmingSettingsViewModel.FarmingOptions: option 1 is the first label.
    private static string[] Labels =>
    [
        Resources.Settings_Farming_Option_5_10, Resources.Settings_Farming_Option_20_40,
        Resources.Settings_Farming_Option_90_180, Resources.Settings_Farming_Option_240_480
    ];

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is int option && option >= 1 && option <= Labels.Length ? Labels[option - 1] : null;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Array.IndexOf(Labels, value) is var index && index >= 0 ? index + 1 : BindingOperations.DoNothing;
}
