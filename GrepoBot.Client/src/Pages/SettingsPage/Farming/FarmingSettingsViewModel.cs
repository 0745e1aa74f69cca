using System;
using System.Collections.Generic;
using GrepoBot.Engine.Interfaces;
using GrepoBot.Lang;
using GrepoBot.Models.Abstractions;
using GrepoBot.Models.Configurations;
using GrepoBot.Models.Utilities;
using ReactiveUI;
using ReactiveUI.Primitives;
using SukiUI.Dialogs;

namespace GrepoBot.Client.Pages.SettingsPage.Farming;

/// <summary>
/// ViewModel for the farming settings page.
/// </summary>
public class FarmingSettingsViewModel : SettingsPageViewModelBase
{
    private readonly IConfigurationManager _configurationManager;
    private readonly ISukiDialogManager _dialogManager;
    private readonly ILogger _logger;

    /// <summary>
    /// Gets the farming settings configuration.
    /// </summary>
    public FarmingConfiguration FarmingConf => _configurationManager.Config.Farming;

    /// <summary>
    /// Gets the list of available farming options.
    /// </summary>
    public List<string> FarmingOptions { get; }

    /// <summary>
    /// Gets or sets the lower bound for iteration wait duration in seconds.
    /// </summary>
    public string IterationLowerBound { get; set; }

    /// <summary>
    /// Gets or sets the upper bound for iteration wait duration in seconds.
    /// </summary>
    public string IterationUpperBound { get; set; }

    /// <summary>
    /// Gets or sets the ReactiveCommand to save timing and wait duration settings.
    /// </summary>
    public ReactiveCommand<string, RxVoid> SaveTimingsCommand { get; set; }

    /// <summary>
    /// Gets or sets the lower bound for villages wait duration in seconds.
    /// </summary>
    public string VillagesLowerBound { get; set; }

    /// <summary>
    /// Gets or sets the upper bound for villages wait duration in seconds.
    /// </summary>
    public string VillagesUpperBound { get; set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="FarmingSettingsViewModel" /> class.
    /// </summary>
    public FarmingSettingsViewModel(ILogger logger, ISukiDialogManager dialogManager, IConfigurationManager configurationManager)
    {
        FarmingOptions = [Resources.Settings_Farming_Option_5_10, Resources.Settings_Farming_Option_20_40, Resources.Settings_Farming_Option_90_180, Resources.Settings_Farming_Option_240_480];

        _logger = logger;
        _dialogManager = dialogManager;
        _configurationManager = configurationManager;

        SaveTimingsCommand = CreateCommand(logger, SaveTimings);

        // TotalSeconds is a double, so a stored fractional value such as 7.5 seconds shows as
        // "7.5". The int parse in SaveTimings rejects that, and nothing can be saved until the
        // entry is made whole.
        IterationLowerBound = configurationManager.Config.Farming.IterationWaitDuration.LowerBound.TotalSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture);
        IterationUpperBound = configurationManager.Config.Farming.IterationWaitDuration.UpperBound.TotalSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture);
        VillagesLowerBound = configurationManager.Config.Farming.VillagesWaitDuration.LowerBound.TotalSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture);
        VillagesUpperBound = configurationManager.Config.Farming.VillagesWaitDuration.UpperBound.TotalSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Saves the timing and wait duration settings for farming actions.
    /// </summary>
    private void SaveTimings()
    {
        // All four entries must parse as whole numbers. The chain stops at the first failure. A
        // lower bound above its upper bound is refused too, before anything is assigned.
        if (!(int.TryParse(IterationLowerBound, out int iterLower) &&
              int.TryParse(IterationUpperBound, out int iterUpper) &&
              int.TryParse(VillagesLowerBound, out int villLower) &&
              int.TryParse(VillagesUpperBound, out int villUpper))
            || iterLower > iterUpper || villLower > villUpper)
        {
            // The error dialog can be closed with its button or by clicking the background.
            _dialogManager.CreateDialog().OfType(Avalonia.Controls.Notifications.NotificationType.Error).WithTitle(Resources.Common_Error_InvalidInput_Header).WithContent(Resources.Common_Error_InvalidInput_Msg).WithActionButton(Resources.Common_Btn_Close, _ => { }, true).Dismiss().ByClickingBackground().TryShow();
            // Returning early leaves the configuration unchanged and keeps the user's entries in
            // the fields.
            return;
        }

        _logger.Info("Saving timings and wait durations for farming...");

        TimeSpanRange iterationWait = new TimeSpanRange(TimeSpan.FromSeconds(iterLower),
            TimeSpan.FromSeconds(iterUpper));
        // Both ranges are assigned in memory first, so the single SaveConfiguration call below
        // writes them together.
        _configurationManager.Config.Farming.IterationWaitDuration = iterationWait;

        TimeSpanRange villagesWait = new TimeSpanRange(TimeSpan.FromSeconds(villLower),
            TimeSpan.FromSeconds(villUpper));
        _configurationManager.Config.Farming.VillagesWaitDuration = villagesWait;

        _configurationManager.SaveConfiguration();

        // TimeSpan values print in their default format, so 30 seconds is logged as 00:00:30.
        _logger.Info($"Save timings and wait durations for farming iteration: [{iterationWait.LowerBound} - {iterationWait.UpperBound}], " +
                     $"villages: [{villagesWait.LowerBound} - {villagesWait.UpperBound}]");
    }
}
