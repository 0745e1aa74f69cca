using GrepoBot.Models.Enums;
using GrepoBot.Models.Utilities;
using ReactiveUI;
using System;

namespace GrepoBot.Models.Configurations
{
    /// <summary>
    /// Farming options. Only some setters request a save; the skip flags, Strategy and both wait
    /// ranges only notify bindings.
    /// </summary>
    public class FarmingConfiguration : ConfigurationBase
    {
        private bool autostartFarming;
        /// <summary>
        /// Defaults to 1.
        /// </summary>
        private int farmingOption=1;
        private bool farmingWithCaptain=true;
        /// <summary>
        /// Defaults to 20 to 30 seconds.
        /// </summary>
        private TimeSpanRange iterationWaitDuration = new(TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(30));
        private bool skipFarmAllFull=true;
        private bool skipFarmIronFull;
        private bool skipFarmStoneFull;
        private bool skipFarmWoodFull;
        private bool storeSilverInHide;
        private FarmingStrategy strategy;
        private bool unlockVillagesBeforeUpgrade=true;
        /// <summary>
        /// Defaults to level 4. No range check is applied.
        /// </summary>
        private int villageUpgradeTargetLevel=4;
        /// <summary>
        /// Defaults to 3 to 5 seconds.
        /// </summary>
        private TimeSpanRange villagesWaitDuration = new(TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(5));

        public bool AutostartFarming
        {
            get => autostartFarming;
            set => SetAndRaiseSave(ref autostartFarming, value);
        }

        public int FarmingOption
        {
            get => farmingOption;
            set => SetAndRaiseSave(ref farmingOption, value);
        }

        public bool FarmingWithCaptain
        {
            get => farmingWithCaptain;
            set => SetAndRaiseSave(ref farmingWithCaptain, value);
        }

        public TimeSpanRange IterationWaitDuration
        {
            get => iterationWaitDuration;
            set => this.RaiseAndSetIfChanged(ref iterationWaitDuration, value);
        }

        public bool SkipFarmAllFull
        {
            get => skipFarmAllFull;
            // Does not request a save, like the other skip flags.
            set => this.RaiseAndSetIfChanged(ref skipFarmAllFull, value);
        }

        public bool SkipFarmIronFull
        {
            get => skipFarmIronFull;
            set => this.RaiseAndSetIfChanged(ref skipFarmIronFull, value);
        }

        public bool SkipFarmStoneFull
        {
            get => skipFarmStoneFull;
            set => this.RaiseAndSetIfChanged(ref skipFarmStoneFull, value);
        }

        public bool SkipFarmWoodFull
        {
            get => skipFarmWoodFull;
            set => this.RaiseAndSetIfChanged(ref skipFarmWoodFull, value);
        }

        public bool StoreSilverInHide
        {
            get => storeSilverInHide;
            set => SetAndRaiseSave(ref storeSilverInHide, value);
        }

        public FarmingStrategy Strategy
        {
            get => strategy;
            // Does not request a save.
            set => this.RaiseAndSetIfChanged(ref strategy, value);
        }

        public bool UnlockVillagesBeforeUpgrade
        {
            get => unlockVillagesBeforeUpgrade;
            set => SetAndRaiseSave(ref unlockVillagesBeforeUpgrade, value);
        }

        public int VillageUpgradeTargetLevel
        {
            get => villageUpgradeTargetLevel;
            set => SetAndRaiseSave(ref villageUpgradeTargetLevel, value);
        }

        public TimeSpanRange VillagesWaitDuration
        {
            get => villagesWaitDuration;
            set => this.RaiseAndSetIfChanged(ref villagesWaitDuration, value);
        }
    }
}
