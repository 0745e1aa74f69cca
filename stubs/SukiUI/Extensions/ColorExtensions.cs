// Part of the local stand-in for the SukiUI theme library (the registry does not serve it).
using Avalonia.Media;

namespace SukiUI.Extensions;

public static class ColorExtensions
{
    /// <summary>Returns the colour with its alpha set to <paramref name="alpha"/> (0 to 1).</summary>
    public static Color WithAlpha(this Color color, double alpha) =>
        Color.FromArgb((byte)Math.Round(Math.Clamp(alpha, 0, 1) * 255), color.R, color.G, color.B);
}
