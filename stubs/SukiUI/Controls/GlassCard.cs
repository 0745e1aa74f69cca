// Part of the local stand-in for the SukiUI theme library (the registry does not serve it).
using Avalonia.Controls;

namespace SukiUI.Controls;

/// <summary>A card: ContentControl drawn with the SukiTheme's GlassCard style.</summary>
public class GlassCard : ContentControl;
