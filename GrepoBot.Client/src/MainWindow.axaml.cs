/*
 * Code-behind for the SukiUI main window; the constructor loads its XAML markup.
 */
using SukiUI.Controls;

namespace GrepoBot.Client;

public partial class MainWindow : SukiWindow
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
