// Part of the local stand-in for the SukiUI theme library (the registry does not serve it).
namespace SukiUI.Enums;

/// <summary>The built-in colour themes (see <see cref="SukiTheme.DefaultColorThemes"/>).</summary>
public enum SukiColor
{
    Blue,
    Orange,
    Red,
    Green
}

/// <summary>Window background styles; the stand-in draws each as a plain background.</summary>
public enum SukiBackgroundStyle
{
    Flat,
    Gradient,
    Bubble
}

/// <summary>Look of a toast's action button; the name is used as the button's style class.</summary>
public enum SukiButtonStyles
{
    Basic
}
