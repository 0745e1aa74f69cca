/*
 * Avalonia user control with no logic beyond loading its layout.
 */
using Avalonia.Controls;

namespace GrepoBot.Client.Pages.SettingsPage.Farming;

public partial class FarmingSettingsView : UserControl
{
    public FarmingSettingsView()
    {
        // Loads the paired markup; named controls exist only after this runs.
        InitializeComponent();
    }
}
