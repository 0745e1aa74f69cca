/*
 * Code-behind for the browser settings view; it only loads its XAML.
 */
using Avalonia.Controls;

namespace GrepoBot.Client.Pages.SettingsPage.Browser
{
    public partial class BrowserSettingsView : UserControl
    {
        public BrowserSettingsView()
        {
            InitializeComponent();
        }
    }
}
