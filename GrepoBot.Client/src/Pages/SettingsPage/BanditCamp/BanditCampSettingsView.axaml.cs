/*
 * Code-behind that loads the view's XAML layout when the control is constructed.
 */
using Avalonia.Controls;

namespace GrepoBot.Client.Pages.SettingsPage.BanditCamp;

public partial class BanditCampSettingsView : UserControl
{
    public BanditCampSettingsView()
    {
        InitializeComponent();
    }
}
