/*
 * Declares four extra SukiUI colour themes, each with a name, a primary colour and an accent
 * colour. Registers them with a SukiTheme and finds a theme's display name in the localized
 * resources.
 */
using System.Collections.Generic;
using Avalonia.Media;
using GrepoBot.Lang;
using SukiUI;
using SukiUI.Models;

namespace GrepoBot.Client.Common.Theming;

public static class GrepoColorThemes
{
    public static IReadOnlyList<SukiColorTheme> All { get; } =
    [
        new("Violet", Color.Parse("#7C3AED"), Color.Parse("#F59E0B")),
        new("Teal", Color.Parse("#0F766E"), Color.Parse("#F97316")),
        new("Pink", Color.Parse("#DB2777"), Color.Parse("#14B8A6")),
        new("Graphite", Color.Parse("#475569"), Color.Parse("#0EA5E9"))
    ];

    public static void Register(SukiTheme theme)
    {
        theme.AddColorThemes(All);
    }

    public static string GetLocalizedName(SukiColorTheme colorTheme)
    {
        // Looks up Settings_Theming_Color_ plus the name (e.g. Settings_Theming_Color_Teal) for
        // Resources.Culture, falling back to the raw name.
        return Resources.ResourceManager.GetString(
                   $"Settings_Theming_Color_{colorTheme.DisplayName}",
                   Resources.Culture) ??
               colorTheme.DisplayName;
    }
}
