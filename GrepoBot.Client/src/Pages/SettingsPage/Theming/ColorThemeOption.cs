/*
 * Wraps one SukiUI color theme as a selectable list entry, with a localized display name resolved
 * once at construction and an IsSelected flag that raises change notifications.
 */
using GrepoBot.Client.Common;
using GrepoBot.Client.Common.Theming;
using ReactiveUI;
using SukiUI.Models;

namespace GrepoBot.Client.Pages.SettingsPage.Theming;

public class ColorThemeOption : ViewModelBase
{
    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set => this.RaiseAndSetIfChanged(ref _isSelected, value);
    }

    public string Name { get; }
    public SukiColorTheme Theme { get; }

    public ColorThemeOption(SukiColorTheme theme)
    {
        Theme = theme;
        Name = GrepoColorThemes.GetLocalizedName(theme);
    }
}
