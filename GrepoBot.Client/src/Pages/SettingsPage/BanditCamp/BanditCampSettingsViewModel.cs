/*
 * Backs the bandit camp settings page. It exposes the configuration section and the enum value
 * lists for selection, and holds the random delay bounds as editable text. The constructor fills
 * both text fields from the stored range in seconds, using invariant culture. The save command
 * parses them back, corrects them, writes a new range into the configuration and persists it.
 */
using GrepoBot.Engine.Interfaces;
using GrepoBot.Lang;
using GrepoBot.Models.Abstractions;
using GrepoBot.Models.Configurations;
using GrepoBot.Models.Enums;
using GrepoBot.Models.Utilities;
using ReactiveUI;
using ReactiveUI.Primitives;
using SukiUI.Dialogs;
using System;
using System.Globalization;

namespace GrepoBot.Client.Pages.SettingsPage.BanditCamp;

public class BanditCampSettingsViewModel : SettingsPageViewModelBase
{
    private readonly IConfigurationManager _configurationManager;
    private readonly ISukiDialogManager _dialogManager;
    private readonly ILogger _logger;

    public BanditCampConfiguration BanditCampConf => _configurationManager.Config.BanditCamp;

    /// <summary>
    /// Kept as text so any input can be typed; it is only parsed and checked when the timings are
    /// saved.
    /// </summary>
    public string RandomDelayLowerBound { get => field; set => this.RaiseAndSetIfChanged(ref field, value); }
    public string RandomDelayUpperBound { get => field; set => this.RaiseAndSetIfChanged(ref field, value); }

    public BanditCampAttackStrategy[] AttackStrategies { get; } = Enum.GetValues<BanditCampAttackStrategy>();
    public BanditCampRewardHandling[] RewardHandlings { get; } = Enum.GetValues<BanditCampRewardHandling>();

    public ReactiveCommand<RxVoid, RxVoid> SaveTimingsCommand { get; set; }

    public BanditCampSettingsViewModel(ILogger logger, ISukiDialogManager dialogManager, IConfigurationManager configurationManager)
    {
        _logger = logger;
        _configurationManager = configurationManager;
        _dialogManager = dialogManager;

        SaveTimingsCommand = ReactiveCommand.Create(SaveTimings);

        RandomDelayLowerBound = configurationManager.Config.BanditCamp.RandomDelay.LowerBound.TotalSeconds.ToString(CultureInfo.InvariantCulture);
        RandomDelayUpperBound = configurationManager.Config.BanditCamp.RandomDelay.UpperBound.TotalSeconds.ToString(CultureInfo.InvariantCulture);
    }

    private void SaveTimings()
    {
        // If either bound fails to parse, only an error dialog is shown and nothing is changed; a
        // failing lower bound skips the second parse.
        if (!double.TryParse(RandomDelayLowerBound, NumberStyles.Float, CultureInfo.InvariantCulture, out var lowerBoundSeconds) || !double.TryParse(RandomDelayUpperBound, NumberStyles.Float, CultureInfo.InvariantCulture, out var upperBoundSeconds))
        {
            _dialogManager.CreateDialog()
                .OfType(Avalonia.Controls.Notifications.NotificationType.Error)
                .WithTitle(Resources.Common_Error_InvalidInput_Header)
                .WithContent(Resources.Common_Error_InvalidInput_Msg)
                .WithActionButton(Resources.Common_Btn_Close, _ => { }, true)
                .Dismiss().ByClickingBackground()
                .TryShow();
            return;
        }

        // Floors the lower bound at 10 seconds and rewrites the field so the page shows the
        // corrected value, e.g. "3" becomes "10".
        if (lowerBoundSeconds < 10)
        {
            lowerBoundSeconds = 10;
            RandomDelayLowerBound = "10";
        }

        // An upper bound below the lower becomes lower plus one (lower 10, upper 5 gives 11);
        // equal bounds pass unchanged.
        if (upperBoundSeconds < lowerBoundSeconds)
        {
            upperBoundSeconds = lowerBoundSeconds + 1;
            RandomDelayUpperBound = upperBoundSeconds.ToString(CultureInfo.InvariantCulture);
        }

        var newRange = new TimeSpanRange(TimeSpan.FromSeconds(lowerBoundSeconds), TimeSpan.FromSeconds(upperBoundSeconds));
        // The whole range is replaced before saving, so both bounds are persisted together.
        _configurationManager.Config.BanditCamp.RandomDelay = newRange;
        _configurationManager.SaveConfiguration();

        _logger.Info("Saved Bandit Camp settings.");
    }
}
