/*
 * Code-behind that loads the view's XAML layout when the control is constructed.
 */
using Avalonia.Controls;

namespace GrepoBot.Client.Pages.HidePage;

public partial class HideView : UserControl
{
    public HideView()
    {
        InitializeComponent();
    }
}
