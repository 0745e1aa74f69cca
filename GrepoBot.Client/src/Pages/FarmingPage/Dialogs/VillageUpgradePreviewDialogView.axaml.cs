/*
 * Avalonia user control whose constructor loads its paired XAML layout.
 */
using Avalonia.Controls;
using SukiUI.Controls;

namespace GrepoBot.Client.Pages.FarmingPage.Dialogs;

public partial class VillageUpgradePreviewDialogView : UserControl
{
    public VillageUpgradePreviewDialogView()
    {
        // Without this call, the control renders none of its markup-defined content.
        InitializeComponent();
    }
}
