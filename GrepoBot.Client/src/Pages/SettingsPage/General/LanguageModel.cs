/*
 * Holds one selectable language: its culture code and display name.
 */
namespace GrepoBot.Client.Pages.SettingsPage.General
{
    public class LanguageModel
    {
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
    }
}
