/*
 * Drives the settings view models against the configuration file, then reads that file back
 * through a fresh ConfigurationManager. This shows what was stored rather than what is held in
 * memory. The timing tests expect invalid bounds either to be refused with a dialog and leave the
 * stored values unchanged, or, for bandit camp delays, to be raised and saved. The theme test
 * reopens the saved choices. The language test checks that the code is stored before the restart
 * prompt appears, and restores English in a finally block.
 */
using System.Windows.Input;
using Avalonia.Headless.XUnit;
using GrepoBot.Client.Common.Notifications;
using GrepoBot.Client.Pages.SettingsPage.BanditCamp;
using GrepoBot.Client.Pages.SettingsPage.Building;
using GrepoBot.Client.Pages.SettingsPage.Farming;
using GrepoBot.Client.Pages.SettingsPage.General;
using GrepoBot.Client.Pages.SettingsPage.Theming;
using GrepoBot.Engine.Logging;
using GrepoBot.Engine.Managers;
using GrepoBot.Tests.Engine;
using SukiUI.Dialogs;
using SukiUI.Enums;
using SukiUI.Toasts;
using Xunit;

namespace GrepoBot.Tests.Client;

/// <summary>
/// The settings pages write the run's configuration file and the language choice switches every
/// text, so these run apart from the parallel tests, as LangTests do.
/// </summary>
[Collection(nameof(GrepoBot.Tests.Models.LangTests))]
public class SettingsTests : IDisposable
{
    private readonly Logger _logger = TestEnvironment.CreateLogger();
    private readonly SukiDialogManager _dialogs = new();

    public void Dispose() => _logger.Dispose();

    /// <summary>
    /// Every call reads the file again, so assertions see only what was saved.
    /// </summary>
    private ConfigurationManager Saved() => new(_logger);

    [Fact]
    public void Farming_timings_with_a_lower_bound_above_the_upper_show_the_dialog_and_change_nothing()
    {
        var configuration = Saved();
        // The iteration bounds are valid, but the village bounds are reversed (9 above 4).
        var farming = new FarmingSettingsViewModel(_logger, _dialogs, configuration)
        {
            IterationLowerBound = "41", IterationUpperBound = "91", VillagesLowerBound = "9", VillagesUpperBound = "4"
        };

        ((ICommand)farming.SaveTimingsCommand).Execute("Save");

        // The reversed pair opens a dialog instead of saving.
        Assert.NotNull(_dialogs.ActiveDialog);
        // Even the valid iteration bounds stay unsaved, so one bad pair blocks the whole save.
        Assert.NotEqual(41, configuration.Config.Farming.IterationWaitDuration.Min);
        // The dialog is dismissed so that the later null check proves the second save opened none.
        _dialogs.ActiveDialog!.Dismiss();

        (farming.VillagesLowerBound, farming.VillagesUpperBound) = ("4", "9");
        ((ICommand)farming.SaveTimingsCommand).Execute("Save");

        // Once the village pair is ordered, all four values are stored.
        var saved = Saved().Config.Farming;
        Assert.Null(_dialogs.ActiveDialog);
        Assert.Equal((41, 91, 4, 9), (saved.IterationWaitDuration.Min, saved.IterationWaitDuration.Max, saved.VillagesWaitDuration.Min, saved.VillagesWaitDuration.Max));
    }

    [Fact]
    public void Building_timings_are_saved_only_when_the_lower_bound_is_at_most_the_upper()
    {
        // A lower bound of 700 above an upper bound of 600 is refused.
        var building = new BuildingSettingsViewModel(_logger, _dialogs, Saved()) { IterationLowerBound = "700", IterationUpperBound = "600" };

        ((ICommand)building.SaveTimingsCommand).Execute("Save");

        Assert.NotNull(_dialogs.ActiveDialog);
        Assert.NotEqual(700, Saved().Config.Building.IterationWaitDuration.Min);
        _dialogs.ActiveDialog!.Dismiss();

        building.IterationUpperBound = "800";
        ((ICommand)building.SaveTimingsCommand).Execute("Save");

        Assert.Equal((700, 800), (Saved().Config.Building.IterationWaitDuration.Min, Saved().Config.Building.IterationWaitDuration.Max));
    }

    [Fact]
    public void Bandit_camp_delays_are_raised_to_ten_seconds_and_above_the_lower_bound()
    {
        // 5 is below ten seconds and 3 is below the lower bound; the test expects 10 and 11, the
        // lower bound plus one.
        var banditCamp = new BanditCampSettingsViewModel(_logger, _dialogs, Saved()) { RandomDelayLowerBound = "5", RandomDelayUpperBound = "3" };

        ((ICommand)banditCamp.SaveTimingsCommand).Execute(null);

        // The corrected values are written back into both text fields as well as the file.
        Assert.Equal(("10", "11"), (banditCamp.RandomDelayLowerBound, banditCamp.RandomDelayUpperBound));
        Assert.Equal((10, 11), (Saved().Config.BanditCamp.RandomDelay.Min, Saved().Config.BanditCamp.RandomDelay.Max));
    }

    [AvaloniaFact]
    public void Theme_choices_come_back_after_a_restart_without_a_new_announcement()
    {
        var toasts = new SukiToastManager();
        // Both view models share one toast manager, so every toast from either is counted.
        var theming = new ThemingSettingsViewModel(_logger, new NotificationService(toasts), Saved());

        theming.IsLightTheme = true;
        theming.BackgroundAnimationsEnabled = true;
        theming.BackgroundStyle = SukiBackgroundStyle.Gradient;
        // Built from the saved file, this stands for the page after a restart.
        var reopened = new ThemingSettingsViewModel(_logger, new NotificationService(toasts), Saved());

        Assert.Equal((true, true, false, SukiBackgroundStyle.Gradient),
            (reopened.IsLightTheme, reopened.BackgroundAnimationsEnabled, reopened.BackgroundTransitionsEnabled, reopened.BackgroundStyle));
        // Only one toast exists after the three changes and the reopening, so loading saved
        // choices adds no announcement.
        Assert.Single(toasts.Toasts);
        reopened.IsLightTheme = false;
    }

    [AvaloniaFact]
    public void A_new_language_is_saved_before_the_restart_prompt()
    {
        var general = new GeneralSettingsViewModel(Saved(), new NotificationService(new SukiToastManager()), _dialogs);
        try
        {
            // Picking Czech is expected to store the code before the restart prompt dialog opens.
            general.SelectedLanguage = general.Languages.Single(language => language.Code == "cs-CZ");

            HeadlessApp.PumpUntil(() => _dialogs.ActiveDialog is not null);
            Assert.Equal("cs-CZ", Saved().Config.General.Language);
        }
        finally
        {
            // Back to English the same way, so the tests after this one start in it.
            _dialogs.ActiveDialog?.Dismiss();
            general.SelectedLanguage = general.Languages[0];
            // Switching back raises its own restart prompt, which also has to be dismissed.
            HeadlessApp.PumpUntil(() => _dialogs.ActiveDialog is not null);
            _dialogs.ActiveDialog!.Dismiss();
        }
    }
}
