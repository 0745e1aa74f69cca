namespace GrepoBot.Client.Pages.SettingsPage.General;

using Avalonia.Controls;

/// <summary>
/// View for the <see cref="GeneralSettingsViewModel"/>.
/// </summary>
public partial class GeneralSettingsView : UserControl
{
    /// <summary>
    /// Initializes a new instance of the <see cref="GeneralSettingsView"/> class.
    /// </summary>
    public GeneralSettingsView()
    {
        // Builds the controls from the paired AXAML; without it the view stays empty.
        InitializeComponent();
    }
}
