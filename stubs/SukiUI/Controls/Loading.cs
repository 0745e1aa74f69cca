// Part of the local stand-in for the SukiUI theme library (the registry does not serve it).
using Avalonia.Controls.Primitives;

namespace SukiUI.Controls;

/// <summary>A turning arc that shows work in progress (template in SukiTheme.axaml).</summary>
public class Loading : TemplatedControl;
