using Avalonia.Controls;

namespace GrepoBot.Client.Pages.FarmingPage.Components;

public partial class VillageUpgradeView : UserControl
{
    public VillageUpgradeView()
    {
        InitializeComponent();
    }
}
