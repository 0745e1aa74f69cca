/*
 * Stores theme settings: the light theme flag, an accent colour name, a background style name, and
 * flags for background animations and transitions. Each property reads its private field directly
 * and writes through the ConfigurationBase helper, so every change takes one shared path.
 */
namespace GrepoBot.Models.Configurations
{
    /// <summary>
    /// Every setter requests a save without raising PropertyChanged.
    /// </summary>
    public class ThemeConfiguration : ConfigurationBase
    {
        /// <summary>
        /// Like the transitions flag, this starts false until assigned, so a fresh instance has
        /// background animations and transitions off.
        /// </summary>
        private bool backgroundAnimationsEnabled;
        /// <summary>
        /// The name of a SukiBackgroundStyle value.
        /// </summary>
        private string backgroundStyle = "Bubble";
        private bool backgroundTransitionsEnabled;
        /// <summary>
        /// False by default, so a fresh configuration is not set to the light theme.
        /// </summary>
        private bool isLightTheme;
        /// <summary>
        /// Starts as null until a value is assigned.
        /// </summary>
        private string themeColor;

        public bool BackgroundAnimationsEnabled
        {
            get => backgroundAnimationsEnabled;
            set => SetAndRaiseSaveWithoutNotifyChange(ref backgroundAnimationsEnabled, value);
        }

        public string BackgroundStyle
        {
            get => backgroundStyle;
            set => SetAndRaiseSaveWithoutNotifyChange(ref backgroundStyle, value);
        }

        public bool BackgroundTransitionsEnabled
        {
            get => backgroundTransitionsEnabled;
            set => SetAndRaiseSaveWithoutNotifyChange(ref backgroundTransitionsEnabled, value);
        }

        public bool IsLightTheme
        {
            get => isLightTheme;
            set => SetAndRaiseSaveWithoutNotifyChange(ref isLightTheme, value);
        }

        public string ThemeColor
        {
            get => themeColor;
            set => SetAndRaiseSaveWithoutNotifyChange(ref themeColor, value);
        }
    }
}
