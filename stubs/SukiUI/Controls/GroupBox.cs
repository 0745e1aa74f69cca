// Part of the local stand-in for the SukiUI theme library (the registry does not serve it).
using Avalonia.Controls.Primitives;

namespace SukiUI.Controls;

/// <summary>Content under a header line (template in SukiTheme.axaml).</summary>
public class GroupBox : HeaderedContentControl;
