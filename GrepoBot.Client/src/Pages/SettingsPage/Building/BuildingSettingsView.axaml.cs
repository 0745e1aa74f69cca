/*
 * Code-behind that loads the view's XAML layout when the control is constructed.
 */
using Avalonia.Controls;

namespace GrepoBot.Client.Pages.SettingsPage.Building;

public partial class BuildingSettingsView : UserControl
{
    public BuildingSettingsView()
    {
        InitializeComponent();
    }
}
