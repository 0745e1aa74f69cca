using GrepoBot.Models.Enums;

namespace GrepoBot.Models.Configurations
{
    /// <summary>
    /// Culture options. All setters request a save.
    /// </summary>
    public class CultureConfiguration : ConfigurationBase
    {
        private bool autostartCulture;
        private int battlePointsReserve;
        private bool gamesEnabled;
        private int goldReserve;
        private bool partyEnabled = true;
        private bool theaterEnabled = true;
        private bool triumphEnabled;
        private OrpheusFocus orpheusFocus = OrpheusFocus.Prioritize;

        public bool AutostartCulture
        {
            get => autostartCulture;
            set => SetAndRaiseSave(ref autostartCulture, value);
        }

        public int BattlePointsReserve
        {
            get => battlePointsReserve;
            // Negative input is stored as 0. The clamp runs before the equality check, so setting
            // -5 when the value is 0 does nothing.
            set => SetAndRaiseSave(ref battlePointsReserve, Math.Max(0, value));
        }

        public bool GamesEnabled
        {
            get => gamesEnabled;
            set => SetAndRaiseSave(ref gamesEnabled, value);
        }

        public int GoldReserve
        {
            get => goldReserve;
            // Negative input is stored as 0, as for BattlePointsReserve.
            set => SetAndRaiseSave(ref goldReserve, Math.Max(0, value));
        }

        public OrpheusFocus OrpheusFocus
        {
            get => orpheusFocus;
            set => SetAndRaiseSave(ref orpheusFocus, value);
        }

        public bool PartyEnabled
        {
            get => partyEnabled;
            set => SetAndRaiseSave(ref partyEnabled, value);
        }

        public bool TheaterEnabled
        {
            get => theaterEnabled;
            set => SetAndRaiseSave(ref theaterEnabled, value);
        }

        public bool TriumphEnabled
        {
            get => triumphEnabled;
            set => SetAndRaiseSave(ref triumphEnabled, value);
        }

        /// <summary>
        /// Throws ArgumentOutOfRangeException for any type other than the four listed.
        /// </summary>
        public bool IsEnabled(CelebrationType type) => type switch
        {
            CelebrationType.Party => PartyEnabled,
            CelebrationType.Games => GamesEnabled,
            CelebrationType.Triumph => TriumphEnabled,
            CelebrationType.Theater => TheaterEnabled,
            _ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
        };

        /// <summary>
        /// Goes through the properties, so a real change also requests a save. Unknown types throw.
        /// </summary>
        public void SetEnabled(CelebrationType type, bool enabled)
        {
            switch (type)
            {
                case CelebrationType.Party: PartyEnabled = enabled; break;
                case CelebrationType.Games: GamesEnabled = enabled; break;
                case CelebrationType.Triumph: TriumphEnabled = enabled; break;
                case CelebrationType.Theater: TheaterEnabled = enabled; break;
                default: throw new ArgumentOutOfRangeException(nameof(type), type, null);
            }
        }
    }
}
