/*
 * Builds the settings page as six sections, each pairing a sub-page type, a localized title and
 * description, an icon and its own child view model, which is created here from the shared logger,
 * dialog, notification and configuration services. The first section is selected on construction,
 * and Navigate switches the selection by sub-page type. Events from the general and theming child
 * view models are re-raised as this view model's own events, so a host only needs to subscribe
 * here to react to status bar and background changes.
 */
using System.Collections.Generic;
using System.Linq;
using GrepoBot.Client.Common;
using GrepoBot.Client.Common.Notifications;
using GrepoBot.Client.Pages.SettingsPage.BanditCamp;
using GrepoBot.Client.Pages.SettingsPage.Browser;
using GrepoBot.Client.Pages.SettingsPage.Building;
using GrepoBot.Client.Pages.SettingsPage.Farming;
using GrepoBot.Client.Pages.SettingsPage.General;
using GrepoBot.Client.Pages.SettingsPage.Theming;
using GrepoBot.Engine.Interfaces;
using GrepoBot.Lang;
using GrepoBot.Models.Abstractions;
using Material.Icons;
using ReactiveUI;
using SukiUI.Dialogs;
using SukiUI.Enums;

namespace GrepoBot.Client.Pages.SettingsPage;

public class SettingsViewModel : ViewModelBase
{
    private readonly ILogger _logger;
    /// <summary>
    /// Set through SelectedSection in the constructor; because the setter ignores null, it holds a
    /// section from then on.
    /// </summary>
    private SettingsSection _selectedSection;

    /// <summary>
    /// These four events are raised only by the forwarding handlers wired at the end of the
    /// constructor.
    /// </summary>
    public event System.Action<bool>? BackgroundAnimationsChanged;
    public event System.Action<SukiBackgroundStyle>? BackgroundStyleChanged;
    public event System.Action<bool>? BackgroundTransitionsChanged;
    public event System.Action<bool>? IsStatusBarVisibleChanged;

    public IReadOnlyList<SettingsSection> Sections { get; }

    public SettingsSection SelectedSection
    {
        get => _selectedSection;
        set
        {
            // Null is ignored so the selection is never cleared; re-selecting the current instance
            // returns early so no trace entry is logged for it.
            if (value == null || ReferenceEquals(_selectedSection, value))
                return;

            this.RaiseAndSetIfChanged(ref _selectedSection, value);
            _logger.Trace($"Switched to settings section [{value.Type}].");
        }
    }

    public SettingsViewModel(
        ILogger logger,
        ISukiDialogManager dialogManager,
        INotificationService notificationService,
        IConfigurationManager configurationManager
    )
    {
        _logger = logger;

        // Each child view model is created once here and lives as long as this view model; the
        // browser one takes no services.
        var generalVm = new GeneralSettingsViewModel(configurationManager, notificationService, dialogManager);
        var themingVm = new ThemingSettingsViewModel(logger, notificationService, configurationManager);
        var browserVm = new BrowserSettingsViewModel();
        var farmingVm = new FarmingSettingsViewModel(logger, dialogManager, configurationManager);
        var buildingVm = new BuildingSettingsViewModel(logger, dialogManager, configurationManager);
        var banditCampVm = new BanditCampSettingsViewModel(logger, dialogManager, configurationManager);

        // List order is the navigation order and decides the default, since index 0 (General) is
        // selected below.
        Sections =
        [
            new SettingsSection(
                SettingsSubPageType.General,
                Resources.Settings_Nav_General_Title,
                Resources.Settings_Nav_General_Desc,
                MaterialIconKind.Cog,
                generalVm
            ),

            new SettingsSection(
                SettingsSubPageType.Theming,
                Resources.Settings_Nav_Theming_Title,
                Resources.Settings_Nav_Theming_Desc,
                MaterialIconKind.Theme,
                themingVm
            ),

            new SettingsSection(
                SettingsSubPageType.Browser,
                Resources.Settings_Nav_Browser_Title,
                Resources.Settings_Nav_Browser_Desc,
                MaterialIconKind.Web,
                browserVm
            ),

            new SettingsSection(
                SettingsSubPageType.Farming,
                Resources.Settings_Nav_Farming_Title,
                Resources.Settings_Nav_Farming_Desc,
                MaterialIconKind.SwordCross,
                farmingVm
            ),

            new SettingsSection(
                SettingsSubPageType.Building,
                Resources.Settings_Nav_Building_Title,
                Resources.Settings_Nav_Building_Desc,
                MaterialIconKind.City,
                buildingVm
            ),

            new SettingsSection(
                SettingsSubPageType.BanditCamp,
                Resources.Settings_Nav_Bandit_Title,
                Resources.Settings_Nav_Bandit_Desc,
                MaterialIconKind.ShieldSwordOutline,
                banditCampVm
            )
        ];

        // Default selection
        SelectedSection = Sections[0];

        // The lambdas read the outer events at the moment a child raises, so handlers added to
        // this view model later still receive changes; ?.Invoke makes a change with no subscribers
        // a no-op.
        generalVm.IsStatusBarVisibleChanged += visible => IsStatusBarVisibleChanged?.Invoke(visible);
        themingVm.AnimationsEnabledChanged += enabled => BackgroundAnimationsChanged?.Invoke(enabled);
        themingVm.TransitionsEnabledChanged += enabled => BackgroundTransitionsChanged?.Invoke(enabled);
        themingVm.BackgroundStyleChanged += style => BackgroundStyleChanged?.Invoke(style);
    }

    public void Navigate(SettingsSubPageType type)
    {
        // First takes the section whose Type matches; each type listed above appears once, and a
        // type with no section makes First throw InvalidOperationException.
        SelectedSection = Sections.First(section => section.Type == type);
    }
}
