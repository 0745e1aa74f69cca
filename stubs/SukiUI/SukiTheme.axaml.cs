// Part of the local stand-in for the SukiUI theme library (the registry does not serve it).
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using SukiUI.Enums;
using SukiUI.Extensions;
using SukiUI.Models;

namespace SukiUI;

/// <summary>
/// The theme: Avalonia's FluentTheme, light and dark resources, the control styles, and the primary
/// colour resources (SukiPrimaryColor, SukiPrimaryColor{N} with N % alpha, 120/150 lightened, SukiPrimaryDarkColor).
/// </summary>
public class SukiTheme : Styles
{
    private static readonly int[] PrimaryOpacities = [75, 50, 25, 20, 15, 10, 7, 5, 3, 1, 0];
    private readonly AvaloniaList<SukiColorTheme> _colorThemes = new(DefaultColorThemes.Values);

    public SukiTheme()
    {
        AvaloniaXamlLoader.Load(this);
        ChangeColorTheme(DefaultColorThemes[ThemeColor]);
    }

    public static IReadOnlyDictionary<SukiColor, SukiColorTheme> DefaultColorThemes { get; } =
        new Dictionary<SukiColor, SukiColorTheme>
        {
            [SukiColor.Blue] = new("Blue", Color.Parse("#2563EB"), Color.Parse("#F59E0B")),
            [SukiColor.Orange] = new("Orange", Color.Parse("#EA580C"), Color.Parse("#2563EB")),
            [SukiColor.Red] = new("Red", Color.Parse("#DC2626"), Color.Parse("#0EA5E9")),
            [SukiColor.Green] = new("Green", Color.Parse("#16A34A"), Color.Parse("#DB2777"))
        };

    public event Action<SukiColorTheme>? OnColorThemeChanged;

    /// <summary>Picks one of <see cref="DefaultColorThemes"/> (as App.axaml's ThemeColor="Blue" does).</summary>
    public SukiColor ThemeColor
    {
        get => field;
        set
        {
            field = value;
            ChangeColorTheme(DefaultColorThemes[value]);
        }
    }

    public SukiColorTheme? ActiveColorTheme { get; private set; }

    public IAvaloniaReadOnlyList<SukiColorTheme> ColorThemes => _colorThemes;

    public static SukiTheme GetInstance() =>
        GetInstance(Application.Current ?? throw new InvalidOperationException("No Application is running."));

    public static SukiTheme GetInstance(Application app) =>
        app.Styles.OfType<SukiTheme>().FirstOrDefault()
        ?? throw new InvalidOperationException("Application.Styles holds no SukiTheme.");

    public void AddColorThemes(IEnumerable<SukiColorTheme> colorThemes)
    {
        foreach (var colorTheme in colorThemes)
        {
            if (!_colorThemes.Contains(colorTheme))
                _colorThemes.Add(colorTheme);
        }
    }

    /// <summary>
    /// Writes the primary resources into the theme and into the application's resources (so a value
    /// someone wrote there before is replaced), makes the primary colour the Fluent controls' accent
    /// (a selected list item), then raises <see cref="OnColorThemeChanged"/>.
    /// </summary>
    public void ChangeColorTheme(SukiColorTheme colorTheme)
    {
        ActiveColorTheme = colorTheme;
        SetPrimaryResources(Resources, colorTheme.Primary);
        if (Application.Current is { } app)
        {
            SetPrimaryResources(app.Resources, colorTheme.Primary);
            app.Resources["SystemAccentColor"] = colorTheme.Primary;
        }
        OnColorThemeChanged?.Invoke(colorTheme);
    }

    public void ChangeBaseTheme(ThemeVariant baseTheme)
    {
        if (Application.Current is { } app)
            app.RequestedThemeVariant = baseTheme;
    }

    /// <summary>Moves the HSL lightness the fraction <paramref name="amount"/>/2 of the way to white.</summary>
    public static Color Lighten(Color color, double amount)
    {
        var hsl = color.ToHsl();
        var lightness = hsl.L + (1 - hsl.L) * Math.Clamp(amount, 0, 1) / 2;
        return new HslColor(hsl.A, hsl.H, hsl.S, lightness).ToRgb();
    }

    private static void SetPrimaryResources(IResourceDictionary resources, Color primary)
    {
        resources["SukiPrimaryColor"] = primary;
        foreach (var opacity in PrimaryOpacities)
            resources[$"SukiPrimaryColor{opacity}"] = primary.WithAlpha(opacity == 1 ? 0.005 : opacity / 100d);
        resources["SukiPrimaryColor120"] = Lighten(primary, 0.7);
        resources["SukiPrimaryColor150"] = Lighten(primary, 1.0);
        resources["SukiPrimaryDarkColor"] =
            Color.FromArgb(primary.A, (byte)(primary.R / 2), (byte)(primary.G / 2), (byte)(primary.B / 2));
    }
}
