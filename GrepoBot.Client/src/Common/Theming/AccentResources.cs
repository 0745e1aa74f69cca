/*
 * Keeps the application's accent resources in line with the SukiUI theme. Attach creates a single
 * instance, subscribes to colour-theme changes and to light/dark changes, and applies once. Apply
 * recomputes the text and surface accents, the dark-mode primary shades and the status palette
 * into Application.Resources.
 */
using System;
using Avalonia;
using Avalonia.Media;
using SukiUI;
using SukiUI.Extensions;
using SukiUI.Models;

namespace GrepoBot.Client.Common.Theming;

public sealed class AccentResources
{
    private static AccentResources? _instance;

    private readonly Application _app;
    private readonly SukiTheme _theme;
    private static readonly int[] PrimaryOpacities = [75, 50, 25, 20, 15, 10, 7, 5, 3, 1, 0];

    public const string TextKey = "GrepoAccentText";
    public const string SurfaceKey = "GrepoAccentSurface";

    private AccentResources(Application app, SukiTheme theme)
    {
        _app = app;
        _theme = theme;
    }

    public static void Attach(Application app)
    {
        // Later calls are ignored, so the handlers are registered only once.
        if (_instance is not null)
            return;

        _instance = new AccentResources(app, SukiTheme.GetInstance(app));
        _instance._theme.OnColorThemeChanged += _instance.OnColorThemeChanged;
        app.ActualThemeVariantChanged += _instance.OnBaseThemeChanged;
        _instance.Apply();
    }

    private void OnColorThemeChanged(SukiColorTheme colorTheme)
    {
        Apply();
    }

    private void OnBaseThemeChanged(object? sender, EventArgs e)
    {
        // A light/dark switch hands the active colour theme, or the default for ThemeColor, back
        // to SukiTheme.
        var colorTheme = _theme.ActiveColorTheme ??
                         SukiTheme.DefaultColorThemes[_theme.ThemeColor];

        _theme.ChangeColorTheme(colorTheme);
    }

    private void Apply()
    {
        var primary = _theme.ActiveColorTheme?.Primary ??
                      SukiTheme.DefaultColorThemes[_theme.ThemeColor].Primary;
        var isDark = _app.ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark;

        // Only dark mode replaces the primary resources, using a shade at least 2.5:1 against the
        // dark surface; light mode leaves them as they are.
        if (isDark)
        {
            SetPrimaryResources(AccentPalette.GetDarkPrimary(primary));
        }

        _app.Resources[TextKey] = AccentPalette.GetTextColor(primary, isDark);
        _app.Resources[SurfaceKey] = AccentPalette.GetSurfaceColor(primary, isDark);
        StatusPalette.Apply(_app.Resources, isDark);
    }

    private void SetPrimaryResources(Color primary)
    {
        _app.Resources["SukiPrimaryColor"] = primary;

        foreach (var opacity in PrimaryOpacities)
        {
            // Each key gets its percentage as alpha, e.g. SukiPrimaryColor50 at 0.5; the 1 entry
            // uses 0.005, and 0 is fully transparent.
            _app.Resources[$"SukiPrimaryColor{opacity}"] =
                primary.WithAlpha(opacity == 1 ? 0.005 : opacity / 100d);
        }

        _app.Resources["SukiPrimaryColor120"] = SukiTheme.Lighten(primary, 0.7);
        _app.Resources["SukiPrimaryColor150"] = SukiTheme.Lighten(primary, 1.0);
        // Halves each RGB channel and keeps alpha, so for example R 200 becomes 100.
        _app.Resources["SukiPrimaryDarkColor"] =
            Color.FromArgb(primary.A, (byte)(primary.R / 2), (byte)(primary.G / 2), (byte)(primary.B / 2));
    }
}
