using System.Runtime.CompilerServices;

namespace GrepoBot.Models.Configurations
{
    /// <summary>
    /// Root settings object. Forwards any section's SaveRequested as one SaveConfigurationRequest.
    /// </summary>
    public class Configuration
    {
        private LoginConfiguration _login = new LoginConfiguration();
        private GeneralConfiguration _general = new GeneralConfiguration();
        private FarmingConfiguration _farming = new FarmingConfiguration();
        private BuildingConfiguration _building = new BuildingConfiguration();
        private BanditCampConfiguration _banditCamp = new BanditCampConfiguration();
        private CultureConfiguration _culture = new CultureConfiguration();
        private HideConfiguration _hide = new HideConfiguration();
        private ThemeConfiguration _theme = new ThemeConfiguration();
        private ScriptsConfiguration _scripts = new ScriptsConfiguration();

        public event Action? SaveConfigurationRequest;

        public BanditCampConfiguration BanditCamp
        {
            get => _banditCamp;
            set => SetAndSubscribe(ref _banditCamp, value);
        }

        public BuildingConfiguration Building
        {
            get => _building;
            set => SetAndSubscribe(ref _building, value);
        }

        public CultureConfiguration Culture
        {
            get => _culture;
            set => SetAndSubscribe(ref _culture, value);
        }

        public FarmingConfiguration Farming
        {
            get => _farming;
            set => SetAndSubscribe(ref _farming, value);
        }

        public HideConfiguration Hide
        {
            get => _hide;
            set => SetAndSubscribe(ref _hide, value);
        }

        public GeneralConfiguration General
        {
            get => _general;
            set => SetAndSubscribe(ref _general, value);
        }

        public LoginConfiguration Login
        {
            get => _login;
            set => SetAndSubscribe(ref _login, value);
        }

        public ScriptsConfiguration Scripts
        {
            get => _scripts;
            set => SetAndSubscribe(ref _scripts, value);
        }

        public ThemeConfiguration Theme
        {
            get => _theme;
            set => SetAndSubscribe(ref _theme, value);
        }

        /// <summary>
        /// The field initializers run before this body, so every default section is subscribed
        /// here.
        /// </summary>
        public Configuration()
        {
            _login.SaveRequested += OnSubConfigurationSaveRequested;
            _general.SaveRequested += OnSubConfigurationSaveRequested;
            _farming.SaveRequested += OnSubConfigurationSaveRequested;
            _building.SaveRequested += OnSubConfigurationSaveRequested;
            _banditCamp.SaveRequested += OnSubConfigurationSaveRequested;
            _culture.SaveRequested += OnSubConfigurationSaveRequested;
            _hide.SaveRequested += OnSubConfigurationSaveRequested;
            _theme.SaveRequested += OnSubConfigurationSaveRequested;
            _scripts.SaveRequested += OnSubConfigurationSaveRequested;
        }

        /// <summary>
        /// The sender is dropped, so a listener saves the whole configuration whatever section
        /// changed.
        /// </summary>
        private void OnSubConfigurationSaveRequested() =>
            SaveConfigurationRequest?.Invoke();

        /// <summary>
        /// Moves the save subscription from the old section to the new one, so a replaced section
        /// stops triggering saves. A null value throws on the subscribe step. Replacing a section
        /// does not itself request a save.
        /// </summary>
        private void SetAndSubscribe<T>(ref T field, T newValue) where T : ConfigurationBase
        {
            field.SaveRequested -= OnSubConfigurationSaveRequested;
            field = newValue;
            field.SaveRequested += OnSubConfigurationSaveRequested;
        }
    }
}
