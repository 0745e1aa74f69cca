/*
 * Supplies foreground, surface and border colours for each status tone, derived from a base colour
 * made readable against the dark or light surface. Brushes are created once and recoloured in
 * place, so any brush handed out by Foreground, Surface or Border follows later theme switches.
 * Apply also copies the colours into a resource dictionary.
 */
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Media;
using SukiUI.Extensions;

namespace GrepoBot.Client.Common.Theming;

public static class StatusPalette
{
    private const double DarkSurfaceOpacity = 0.16;
    private const double LightSurfaceOpacity = 0.12;
    private const double BorderOpacity = 0.45;

    private static readonly Dictionary<StatusTone, Color> BaseColors = new()
    {
        [StatusTone.Success] = Color.Parse("#22C55E"),
        [StatusTone.Info] = Color.Parse("#0EA5E9"),
        [StatusTone.Warning] = Color.Parse("#F59E0B"),
        [StatusTone.Danger] = Color.Parse("#EF4444"),
        [StatusTone.Neutral] = Color.Parse("#64748B")
    };

    private static readonly Dictionary<StatusTone, SolidColorBrush> ForegroundBrushes = new();
    private static readonly Dictionary<StatusTone, SolidColorBrush> SurfaceBrushes = new();
    private static readonly Dictionary<StatusTone, SolidColorBrush> BorderBrushes = new();
    /// <summary>
    /// Set only by Apply; until then, brushes use light-mode colours.
    /// </summary>
    private static bool _isDark;

    public static IBrush Foreground(StatusTone tone)
    {
        EnsureBrushes();
        return ForegroundBrushes[tone];
    }

    public static IBrush Surface(StatusTone tone)
    {
        EnsureBrushes();
        return SurfaceBrushes[tone];
    }

    public static IBrush Border(StatusTone tone)
    {
        EnsureBrushes();
        return BorderBrushes[tone];
    }

    public static Color GetTextColor(StatusTone tone, bool isDark)
    {
        var surface = isDark ? AccentPalette.DarkSurface : AccentPalette.LightSurface;

        return AccentPalette.GetReadableColor(
            BaseColors[tone],
            surface,
            AccentPalette.MinimumContrast);
    }

    public static void Apply(IResourceDictionary resources, bool isDark)
    {
        _isDark = isDark;
        EnsureBrushes();
        UpdateBrushes();

        // Keys follow the tone name, e.g. GrepoSuccess, GrepoSuccessSurface and
        // GrepoSuccessBorder, and hold raw colours rather than the brushes.
        foreach (var tone in BaseColors.Keys)
        {
            resources[$"Grepo{tone}"] = ForegroundBrushes[tone].Color;
            resources[$"Grepo{tone}Surface"] = SurfaceBrushes[tone].Color;
            resources[$"Grepo{tone}Border"] = BorderBrushes[tone].Color;
        }
    }

    private static void EnsureBrushes()
    {
        // Brushes already exist after the first call; recreating them would leave holders of the
        // old instances with stale colours.
        if (ForegroundBrushes.Count > 0)
            return;

        foreach (var tone in BaseColors.Keys)
        {
            ForegroundBrushes[tone] = new SolidColorBrush();
            SurfaceBrushes[tone] = new SolidColorBrush();
            BorderBrushes[tone] = new SolidColorBrush();
        }

        UpdateBrushes();
    }

    private static void UpdateBrushes()
    {
        var isDark = _isDark;

        foreach (var tone in BaseColors.Keys)
        {
            var foreground = GetTextColor(tone, isDark);
            ForegroundBrushes[tone].Color = foreground;
            // Surface and border reuse the readable foreground at lower alpha: 16% on dark or 12%
            // on light for surfaces, and 45% for borders.
            SurfaceBrushes[tone].Color = foreground.WithAlpha(isDark ? DarkSurfaceOpacity : LightSurfaceOpacity);
            BorderBrushes[tone].Color = foreground.WithAlpha(BorderOpacity);
        }
    }
}
