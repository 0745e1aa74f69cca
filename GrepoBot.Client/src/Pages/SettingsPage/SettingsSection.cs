using Material.Icons;

namespace GrepoBot.Client.Pages.SettingsPage;

/// <summary>
///     Defines a selectable section within the settings page, each composed of
///     an identifier, a localized <c>Title</c>/<c>Description</c> shown on the hub tile and
///     section header, a <see cref="MaterialIconKind" /> icon, and its sub-page view model.
/// </summary>
public sealed class SettingsSection(
    SettingsSubPageType type,
    string title,
    string description,
    MaterialIconKind icon,
    SettingsPageViewModelBase viewModel)
{
    /// <summary>
    ///     Gets the identifier of this section used to resolve navigation selections back to a
    ///     descriptor.
    /// </summary>
    public SettingsSubPageType Type { get; } = type;

    /// <summary>
    ///     Gets the localized section title. A logical group heading rendered above its settings
    ///     cards on the single-page layout; not a routable destination.
    /// </summary>
    public string Title { get; } = title;

    /// <summary>
    ///     Gets the localized one-line description of this section.
    /// </summary>
    public string Description { get; } = description;

    /// <summary>
    ///     Gets the identifying <see cref="MaterialIconKind" /> rendered as the hub tile artwork and
    ///     the section header badge.
    /// </summary>
    public MaterialIconKind Icon { get; } = icon;

    /// <summary>
    ///     Gets the view model displayed when this section is selected.
    /// </summary>
    public SettingsPageViewModelBase ViewModel { get; } = viewModel;
}
