namespace GrepoBot.Models.Configurations
{
    /// <summary>
    /// Both setters request a save without raising PropertyChanged.
    /// </summary>
    public class ThemeConfiguration : ConfigurationBase
    {
        private bool isLightTheme;
        /// <summary>
        /// Starts as null until a value is assigned.
        /// </summary>
        private string themeColor;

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
