namespace GrepoBot.Client.Pages.SettingsPage;

/// <summary>
/// The settings page's sections, in the order the page lists them.
/// </summary>
public enum SettingsSubPageType
{
    General,
    Theming,
    Browser,
    Farming,
    Building,
    BanditCamp
}
