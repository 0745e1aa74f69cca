// Part of the local stand-in for the SukiUI theme library (the registry does not serve it).
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace SukiUI.Models;

/// <summary>A named pair of primary and accent colours; equal when name and colours are equal.</summary>
public record SukiColorTheme(string DisplayName, Color Primary, Color Accent)
{
    public IBrush PrimaryBrush => new ImmutableSolidColorBrush(Primary);
}
