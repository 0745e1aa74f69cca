using GrepoBot.Models.Enums;
using GrepoBot.Models.Utilities;
using ReactiveUI;
using System;

namespace GrepoBot.Models.Configurations
{
    /// <summary>
    /// Building options. The two TimeSpanRange properties only notify bindings; all other setters
    /// also request a save.
    /// </summary>
    public class BuildingConfiguration : ConfigurationBase
    {
        private bool autoCompleteOnlyActiveTown;
        private bool autostartAutocomplete;
        private bool autostartBuilding;
        /// <summary>
        /// Defaults to 1 to 5 seconds.
        /// </summary>
        private TimeSpanRange buildingProcessDelay = new(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(5));
        private bool emplaceFarmIfNeeded;
        private bool emplaceStorageIfNeeded;
        /// <summary>
        /// Defaults to 4 to 6 minutes.
        /// </summary>
        private TimeSpanRange iterationWaitDuration = new(TimeSpan.FromMinutes(4), TimeSpan.FromMinutes(6));
        private BuildingStrategy strategy;
        private bool tearDownAboveTemplate;
        /// <summary>
        /// On by default; the other flags start off.
        /// </summary>
        private bool useBuildingTemplates = true;

        public bool AutoCompleteOnlyActiveTown
        {
            get => autoCompleteOnlyActiveTown;
            set => SetAndRaiseSave(ref autoCompleteOnlyActiveTown, value);
        }

        public bool AutostartAutoComplete
        {
            get => autostartAutocomplete;
            set => SetAndRaiseSave(ref autostartAutocomplete, value);
        }

        public bool AutostartBuilding
        {
            get => autostartBuilding;
            set => SetAndRaiseSave(ref autostartBuilding, value);
        }

        public TimeSpanRange BuildingProcessDelay
        {
            get => buildingProcessDelay;
            // Does not request a save.
            set => this.RaiseAndSetIfChanged(ref buildingProcessDelay, value);
        }

        public bool EmplaceFarmIfNeeded
        {
            get => emplaceFarmIfNeeded;
            set => SetAndRaiseSave(ref emplaceFarmIfNeeded, value);
        }

        public bool EmplaceStorageIfNeeded
        {
            get => emplaceStorageIfNeeded;
            set => SetAndRaiseSave(ref emplaceStorageIfNeeded, value);
        }

        public TimeSpanRange IterationWaitDuration
        {
            get => iterationWaitDuration;
            // Does not request a save.
            set => this.RaiseAndSetIfChanged(ref iterationWaitDuration, value);
        }

        public BuildingStrategy Strategy
        {
            get => strategy;
            set => SetAndRaiseSave(ref strategy, value);
        }

        public bool TearDownAboveTemplate
        {
            get => tearDownAboveTemplate;
            set => SetAndRaiseSave(ref tearDownAboveTemplate, value);
        }

        public bool UseBuildingTemplates
        {
            get => useBuildingTemplates;
            set => SetAndRaiseSave(ref useBuildingTemplates, value);
        }
    }
}
