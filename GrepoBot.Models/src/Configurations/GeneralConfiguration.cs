namespace GrepoBot.Models.Configurations
{
    /// <summary>
    /// General options. Only IsConsolePreciseTimeEnabled requests a save; the plain auto-properties
    /// raise neither a notification nor a save.
    /// </summary>
    public class GeneralConfiguration : ConfigurationBase
    {
        private bool isConsolePreciseTimeEnabled;

        public string Language { get; set; } = "en-US";

        public bool IsStatusBarVisible { get; set; } = true;

        public bool IsConsolePreciseTimeEnabled
        {
            get => isConsolePreciseTimeEnabled;
            set => SetAndRaiseSave(ref isConsolePreciseTimeEnabled, value);
        }

        public bool MinimizeOnExit { get; set; }

        public bool MinimizeToTray { get; set; }

        public bool StartAfterBoot { get; set; }

        public bool StartMaximized { get; set; }
    }
}
