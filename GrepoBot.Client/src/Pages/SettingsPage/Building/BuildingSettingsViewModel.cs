/*
 * Backs the building settings page by exposing the stored building configuration, every building
 * strategy value and the iteration wait range as two editable text fields. The constructor seeds
 * those fields from the configured range in seconds and wires SaveTimingsCommand to SaveTimings.
 * On save, the text is validated and turned back into a TimeSpanRange. That range is written into
 * the shared configuration and persisted through the configuration manager. Invalid input only
 * raises an error dialog.
 */
using GrepoBot.Models.Abstractions;
using GrepoBot.Models.Enums;
using GrepoBot.Models.Utilities;
using ReactiveUI;
using ReactiveUI.Primitives;
using SukiUI.Dialogs;
using System;
using System.Globalization;

namespace GrepoBot.Client.Pages.SettingsPage.Building
{
    public class BuildingSettingsViewModel : SettingsPageViewModelBase
    {
        private readonly IConfigurationManager _configurationManager;
        /// <summary>
        /// Reads through the manager on every access, so bindings see whatever Building object
        /// Config currently holds.
        /// </summary>
        public Models.Configurations.BuildingConfiguration BuildingConf { get { return _configurationManager.Config.Building; } }
        public BuildingStrategy[] BuildingStrategies { get; } = Enum.GetValues<BuildingStrategy>();
        /// <summary>
        /// Seconds held as text for editing; the value is only parsed and applied in SaveTimings.
        /// </summary>
        public string IterationLowerBound { get; set; }
        public string IterationUpperBound { get; set; }
        public ReactiveCommand<string, RxVoid> SaveTimingsCommand { get; set; }
        private readonly ISukiDialogManager _dialogManager;
        private readonly Engine.Interfaces.ILogger _logger;

        public BuildingSettingsViewModel(Engine.Interfaces.ILogger logger, ISukiDialogManager dialogManager, IConfigurationManager configurationManager)
        {
            _logger = logger;
            this._configurationManager = configurationManager;
            _dialogManager = dialogManager;

            this.SaveTimingsCommand = CreateCommand(logger, SaveTimings);

            // Invariant culture keeps the decimal separator fixed regardless of the user's locale;
            // for example, 90 seconds becomes "90".
            IterationLowerBound = configurationManager.Config.Building.IterationWaitDuration.LowerBound.TotalSeconds.ToString(CultureInfo.InvariantCulture);
            IterationUpperBound = configurationManager.Config.Building.IterationWaitDuration.UpperBound.TotalSeconds.ToString(CultureInfo.InvariantCulture);
        }

        private void SaveTimings()
        {
            // Both bounds must parse as integers, the lower one at most the upper one. Otherwise the
            // error dialog is shown and the stored config stays untouched.
            if (!int.TryParse(IterationLowerBound, out int lowerBoundSeconds) || !int.TryParse(IterationUpperBound, out int upperBoundSeconds)
                || lowerBoundSeconds > upperBoundSeconds)
            {
                // The dialog closes on a background click or through the Close button, whose
                // action does nothing else.
                _dialogManager.CreateDialog().WithTitle(Lang.Resources.Common_Error_InvalidInput_Header).WithContent(Lang.Resources.Common_Error_InvalidInput_Msg)
                   .Dismiss().ByClickingBackground().OfType(Avalonia.Controls.Notifications.NotificationType.Error).WithActionButton(Lang.Resources.Common_Btn_Close, _ => { }, dismissOnClick: true).TryShow();
                return;
            }

            _logger.Info("Saving timings and wait durations for building...");
            // For example, "30" and "90" give a range of 30 s to 90 s; equal bounds are also
            // accepted.
            TimeSpanRange iterationWait = new TimeSpanRange(TimeSpan.FromSeconds(lowerBoundSeconds), TimeSpan.FromSeconds(upperBoundSeconds));
            _configurationManager.Config.Building.IterationWaitDuration = iterationWait;
            // The range is assigned before saving so that the persisted configuration includes it.
            _configurationManager.SaveConfiguration();
            _logger.Info("Saved timings and wait durations for building.");
        }
    }
}
