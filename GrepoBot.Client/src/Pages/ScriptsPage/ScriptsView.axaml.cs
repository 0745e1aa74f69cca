/*
 * Code-behind that loads the view's XAML layout when the control is constructed.
 */
using Avalonia.Controls;

namespace GrepoBot.Client.Pages.ScriptsPage;

public partial class ScriptsView : UserControl
{
    public ScriptsView()
    {
        InitializeComponent();
    }
}
