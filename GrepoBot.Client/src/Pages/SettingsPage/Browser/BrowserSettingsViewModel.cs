/*
 * View model for the browser settings page, adding nothing to its base class.
 */
namespace GrepoBot.Client.Pages.SettingsPage.Browser
{
    public class BrowserSettingsViewModel : SettingsPageViewModelBase
    {
    }
}
