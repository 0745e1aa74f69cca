/*
 * Colour helpers for accent themes. Contrast between two colours is computed from relative
 * luminance, and GetReadableColor shifts an accent's HSL lightness until it reaches a required
 * contrast against a dark or light surface. The text, surface and dark-primary getters all build
 * on that search.
 */
using System;
using Avalonia.Media;
using SukiUI.Extensions;

namespace GrepoBot.Client.Common.Theming;

public static class AccentPalette
{
    private const double LightnessStep = 0.01;

    public static Color DarkSurface { get; } = Color.Parse("#4C4C4C");
    public static Color LightSurface { get; } = Colors.White;

    public static double MinimumContrast => 4.5;
    public static double DarkPrimaryContrast => 2.5;

    /// <summary>
    /// If the accent already passes, it is returned unchanged. Otherwise lightness moves in steps
    /// of 0.01, upward on a dark surface (luminance below 0.5) and downward on a light one. Leaving
    /// the range 0 to 1 stops the loop and returns the last colour tried, even if it still falls
    /// short.
    /// </summary>
    public static Color GetReadableColor(Color accent, Color surface, double minimumContrast)
    {
        if (GetContrastRatio(accent, surface) >= minimumContrast)
            return accent;

        var adjustLighter = GetRelativeLuminance(surface) < 0.5;
        var hsl = accent.ToHsl();
        var lightness = hsl.L;
        var readable = accent;

        while (GetContrastRatio(readable, surface) < minimumContrast)
        {
            lightness = adjustLighter
                ? lightness + LightnessStep
                : lightness - LightnessStep;

            if (lightness < 0 || lightness > 1)
                break;

            readable = HslColor.ToRgb(hsl.H, hsl.S, lightness, hsl.A);
        }

        return readable;
    }

    public static Color GetDarkPrimary(Color primary)
    {
        return GetReadableColor(primary, DarkSurface, DarkPrimaryContrast);
    }

    public static Color GetTextColor(Color primary, bool isDark)
    {
        return GetReadableColor(primary, isDark ? DarkSurface : LightSurface, MinimumContrast);
    }

    public static Color GetSurfaceColor(Color primary, bool isDark)
    {
        // Dark mode tints with the readable text colour at 16% alpha; light mode tints with the
        // raw primary at 12%.
        return isDark
            ? GetTextColor(primary, true).WithAlpha(0.16)
            : primary.WithAlpha(0.12);
    }

    public static double GetContrastRatio(Color first, Color second)
    {
        var firstLuminance = GetRelativeLuminance(first);
        var secondLuminance = GetRelativeLuminance(second);
        var lighter = Math.Max(firstLuminance, secondLuminance);
        var darker = Math.Min(firstLuminance, secondLuminance);

        // Ranges from 1 for equal luminance to 21: white against black gives (1 + 0.05) / (0 +
        // 0.05) = 21.
        return (lighter + 0.05) / (darker + 0.05);
    }

    public static double GetRelativeLuminance(Color color)
    {
        return 0.2126 * ToLinear(color.R) +
               0.7152 * ToLinear(color.G) +
               0.0722 * ToLinear(color.B);
    }

    private static double ToLinear(byte channel)
    {
        var value = channel / 255.0;
        return value <= 0.03928
            ? value / 12.92
            : Math.Pow((value + 0.055) / 1.055, 2.4);
    }
}
