/*
 * Avalonia user control whose constructor builds its content from XAML markup.
 */
using Avalonia.Controls;
namespace GrepoBot.Client.Pages.SettingsPage
{
    public partial class SettingsView : UserControl
    {
        public SettingsView()
        {
            // Named child controls exist only after this call.
            InitializeComponent();
        }
    }
}
