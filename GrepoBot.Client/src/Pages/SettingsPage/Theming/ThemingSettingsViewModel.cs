/*
 * View model for the theming settings page: it offers the SukiUI color themes as selectable
 * options, a light/dark switch, and choices for background style, animations and transitions. Each
 * setter writes the new value into the Theme section of the configuration manager's config, and
 * the three background setters also raise a matching event for listeners. Base and color theme
 * changes go through the shared SukiTheme, are logged and shown as an information notification,
 * and only then saved to the config. The constructor subscribes to the theme's color change event,
 * so the selected option follows the active color theme.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia.Collections;
using Avalonia.Controls.Notifications;
using Avalonia.Styling;
using GrepoBot.Client.Common.Notifications;
using GrepoBot.Client.Common.Theming;
using GrepoBot.Engine.Interfaces;
using GrepoBot.Lang;
using GrepoBot.Models.Abstractions;
using GrepoBot.Models.Configurations;
using ReactiveUI;
using ReactiveUI.Primitives;
using SukiUI;
using SukiUI.Enums;
using SukiUI.Models;

namespace GrepoBot.Client.Pages.SettingsPage.Theming;

public class ThemingSettingsViewModel : SettingsPageViewModelBase 
{
    private readonly IConfigurationManager _configurationManager;
    private readonly ILogger _logger;
    private readonly INotificationService _notificationService;
    /// <summary>
    /// Every theme change and the list of color themes go through this shared instance from
    /// GetInstance.
    /// </summary>
    private readonly SukiTheme _theme = SukiTheme.GetInstance();
    private bool _backgroundAnimationsEnabled;
    private SukiBackgroundStyle _backgroundStyle = SukiBackgroundStyle.Bubble;
    private bool _backgroundTransitionsEnabled;

    public event System.Action<bool>? AnimationsEnabledChanged;

    public event System.Action<SukiBackgroundStyle>? BackgroundStyleChanged;

    public event System.Action<bool>? TransitionsEnabledChanged;

    public ThemingSettingsViewModel(
        ILogger logger,
        INotificationService notificationService,
        IConfigurationManager configurationManager)
    {
        _logger = logger;
        _notificationService = notificationService;
        _configurationManager = configurationManager;

        SwitchColorThemeCommand = ReactiveCommand.Create<SukiColorTheme>(SwitchToColorTheme);
        // ColorOptions is a list built once here, and it must exist before UpdateSelectedColor
        // runs, since that method loops over it.
        ColorOptions = _theme.ColorThemes
            .Select(colorTheme => new ColorThemeOption(colorTheme))
            .ToList();

        UpdateSelectedColor(_theme.ActiveColorTheme);
        // After this subscription, ChangeColorTheme calls from SwitchToColorTheme also update
        // IsSelected on the options.
        _theme.OnColorThemeChanged += UpdateSelectedColor;
        AvailableBackgroundStyles = new AvaloniaList<SukiBackgroundStyle>(System.Enum.GetValues<SukiBackgroundStyle>());
        // The saved background choices go to the fields, so loading them raises no change event.
        // The saved base theme is applied by App at start; IsLightTheme reads it from Config.
        _backgroundAnimationsEnabled = Config.BackgroundAnimationsEnabled;
        _backgroundTransitionsEnabled = Config.BackgroundTransitionsEnabled;
        // If the saved string names no SukiBackgroundStyle, TryParse fails and writes the enum's
        // zero value into the field, replacing the Bubble initializer.
        System.Enum.TryParse(Config.BackgroundStyle, out _backgroundStyle);
    }

    public IAvaloniaReadOnlyList<SukiBackgroundStyle> AvailableBackgroundStyles { get; }

    public IReadOnlyList<ColorThemeOption> ColorOptions { get; }

    public bool BackgroundAnimationsEnabled
    {
        get => _backgroundAnimationsEnabled;
        set
        {
            // The outer check is what keeps the config write and the event from running when the
            // value is unchanged; the event fires after the config write, so handlers see the
            // saved value.
            if (_backgroundAnimationsEnabled != value)
            {
                this.RaiseAndSetIfChanged(ref _backgroundAnimationsEnabled, value);
                Config.BackgroundAnimationsEnabled = value;
                AnimationsEnabledChanged?.Invoke(value);
            }
        }
    }

    public SukiBackgroundStyle BackgroundStyle
    {
        get => _backgroundStyle;
        set
        {
            if (_backgroundStyle != value)
            {
                this.RaiseAndSetIfChanged(ref _backgroundStyle, value);
                // The style is saved by its enum name so that the constructor's TryParse can read
                // it back.
                Config.BackgroundStyle = value.ToString();
                BackgroundStyleChanged?.Invoke(value);
            }
        }
    }

    public bool BackgroundTransitionsEnabled
    {
        get => _backgroundTransitionsEnabled;
        set
        {
            if (_backgroundTransitionsEnabled != value)
            {
                this.RaiseAndSetIfChanged(ref _backgroundTransitionsEnabled, value);
                Config.BackgroundTransitionsEnabled = value;
                TransitionsEnabledChanged?.Invoke(value);
            }
        }
    }
    
    public ThemeConfiguration Config => _configurationManager.Config.Theme;

    public bool IsLightTheme
    {
        get => Config.IsLightTheme;
        set
        {
            // No field backs this property, so the comparison is made against the saved config
            // value.
            if (Config.IsLightTheme == value) return;
            
            SwitchBaseTheme(value);
            // With no argument, the change notice names the calling property, IsLightTheme.
            this.RaisePropertyChanged();
        }
    }

    public ReactiveCommand<SukiColorTheme, RxVoid> SwitchColorThemeCommand { get; }

    private void SwitchBaseTheme(bool setLightTheme)
    {
        var targetTheme = setLightTheme ? ThemeVariant.Light : ThemeVariant.Dark;
        _theme.ChangeBaseTheme(targetTheme);

        _logger.Info($"Theme has changed to {targetTheme}.");
        _notificationService.Show(NotificationCategory.Settings, NotificationType.Information,
            Resources.Settings_Theming_Toast_ThemeChanged_Title,
            string.Format(Resources.Settings_Theming_Toast_ThemeChanged_Msg,
                setLightTheme ? Resources.Settings_Theming_Mode_Light : Resources.Settings_Theming_Mode_Dark));

        // The config is written last, so the IsLightTheme getter still returns the old value while
        // the notification is shown.
        Config.IsLightTheme = setLightTheme;
    }

    private void SwitchToColorTheme(SukiColorTheme colorTheme)
    {
        // Choosing the color theme that is already active does nothing: no log entry, notification
        // or config write.
        if (_theme.ActiveColorTheme == colorTheme)
            return;

        _theme.ChangeColorTheme(colorTheme);
        _logger.Info($"Color theme has changed to {colorTheme.DisplayName}.");
        _notificationService.Show(NotificationCategory.Settings, NotificationType.Information,
            Resources.Settings_Theming_Toast_ColorChanged_Title,
            string.Format(Resources.Settings_Theming_Toast_ColorChanged_Msg,
                GrepoColorThemes.GetLocalizedName(colorTheme)));

        // The color theme is saved by its DisplayName.
        Config.ThemeColor = colorTheme.DisplayName;
    }

    private void UpdateSelectedColor(SukiColorTheme? activeColorTheme)
    {
        // For a null theme, the fallback is the DefaultColorThemes entry keyed by the theme's
        // ThemeColor.
        activeColorTheme ??= SukiTheme.DefaultColorThemes[_theme.ThemeColor];

        foreach (var option in ColorOptions)
        {
            // Options equal to the active theme are selected and all others are cleared, so if
            // none match, none is selected.
            option.IsSelected = option.Theme == activeColorTheme;
        }
    }
}
