using GrepoBot.Models.Enums;
using GrepoBot.Models.Utilities;
using ReactiveUI;
using System;

namespace GrepoBot.Models.Configurations
{
    /// <summary>
    /// Bandit camp options. Every setter except RandomDelay requests a save.
    /// </summary>
    public class BanditCampConfiguration : ConfigurationBase
    {
        private BanditCampAttackStrategy strategy;
        private bool autostart;
        /// <summary>
        /// Defaults to 30 to 180 seconds. Changing it updates bindings but does not request a save.
        /// </summary>
        private TimeSpanRange randomDelay = new (TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(180));
        private BanditCampRewardHandling rewardHandling;

        public BanditCampAttackStrategy AttackStrategy
        {
            get => strategy;
            set => SetAndRaiseSave(ref strategy, value);
        }

        public bool AutostartBanditCamp
        {
            get => autostart;
            set => SetAndRaiseSave(ref autostart, value);
        }

        public TimeSpanRange RandomDelay
        {
            get => randomDelay;
            set => this.RaiseAndSetIfChanged(ref randomDelay, value);
        }

        public BanditCampRewardHandling RewardHandling
        {
            get => rewardHandling;
            set => SetAndRaiseSave(ref rewardHandling, value);
        }
    }
}
