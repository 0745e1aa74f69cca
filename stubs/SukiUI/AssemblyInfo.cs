// Part of the local stand-in for the SukiUI theme library (the registry does not serve it).
using Avalonia.Metadata;

[assembly: XmlnsDefinition("https://github.com/kikipoulet/SukiUI", "SukiUI")]
[assembly: XmlnsDefinition("https://github.com/kikipoulet/SukiUI", "SukiUI.Controls")]
[assembly: XmlnsDefinition("https://github.com/kikipoulet/SukiUI", "SukiUI.Dialogs")]
[assembly: XmlnsDefinition("https://github.com/kikipoulet/SukiUI", "SukiUI.Toasts")]
[assembly: XmlnsDefinition("https://github.com/kikipoulet/SukiUI", "SukiUI.Theme")]
[assembly: XmlnsPrefix("https://github.com/kikipoulet/SukiUI", "suki")]
// ThemingSettingsView selects "/template/ GlassCard#BigBorder" without a prefix.
[assembly: XmlnsDefinition("https://github.com/avaloniaui", "SukiUI.Controls")]
