namespace GrepoBot.Models.Configurations
{
    /// <summary>
    /// Silver hiding options. All setters request a save.
    /// </summary>
    public class HideConfiguration : ConfigurationBase
    {
        private bool autostartHide;
        /// <summary>
        /// Town ids for which hiding is turned off. Any town not listed counts as enabled.
        /// </summary>
        private List<int> excludedTownIds = new();
        private int minimumAmount=1000;
        private int silverReserve;

        public bool AutostartHide
        {
            get => autostartHide;
            set => SetAndRaiseSave(ref autostartHide, value);
        }

        public List<int> ExcludedTownIds
        {
            get => excludedTownIds;
            // The equality check compares list references, so adding to or removing from the
            // current list in place does not request a save. Assign a new list instead.
            set => SetAndRaiseSave(ref excludedTownIds, value);
        }

        public int MinimumAmount
        {
            get => minimumAmount;
            // Negative input is stored as 0.
            set => SetAndRaiseSave(ref minimumAmount, Math.Max(0, value));
        }

        public int SilverReserve
        {
            get => silverReserve;
            set => SetAndRaiseSave(ref silverReserve, Math.Max(0, value));
        }

        public bool IsTownEnabled(int townId) => !ExcludedTownIds.Contains(townId);

        /// <summary>
        /// Returns early when nothing changes, so an id is never added twice. Builds a new list so
        /// the setter sees a new reference and requests a save. Example: [3, 7] with 5 disabled
        /// gives [3, 7, 5]; then enabling 7 gives [3, 5].
        /// </summary>
        public void SetTownEnabled(int townId, bool enabled)
        {
            if (enabled == IsTownEnabled(townId))
                return;

            ExcludedTownIds = enabled
                ? [.. ExcludedTownIds.Where(id => id != townId)]
                : [.. ExcludedTownIds, townId];
        }
    }
}
