/*
 * Code-behind for a user control that only loads its markup.
 */
using Avalonia.Controls;

namespace GrepoBot.Client.Pages.SettingsPage.Theming;

public partial class ThemingSettingsView : UserControl
{
    public ThemingSettingsView()
    {
        // Builds the controls declared in the paired AXAML file.
        InitializeComponent();
    }
}
