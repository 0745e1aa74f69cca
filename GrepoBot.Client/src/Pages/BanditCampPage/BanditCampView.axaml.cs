/*
 * Code-behind for the bandit camp view; the constructor loads its markup.
 */
using Avalonia.Controls;

namespace GrepoBot.Client.Pages.BanditCampPage;

public partial class BanditCampView : UserControl
{
    public BanditCampView()
    {
        InitializeComponent();
    }
}
