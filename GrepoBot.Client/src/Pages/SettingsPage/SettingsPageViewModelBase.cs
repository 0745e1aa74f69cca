using GrepoBot.Client.Common;

namespace GrepoBot.Client.Pages.SettingsPage;

/// <summary>
///     Common abstraction for settings sub-page view models, allowing the container to
///     track them uniformly when pushing entries onto the navigation stack and handling
///     close actions.
/// </summary>
public abstract class SettingsPageViewModelBase : ViewModelBase
{
}
