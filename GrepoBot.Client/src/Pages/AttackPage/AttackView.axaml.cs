/*
 * Code-behind for the attack page view, which only loads its markup.
 */
using Avalonia.Controls;

namespace GrepoBot.Client.Pages.AttackPage;

public partial class AttackView : UserControl
{
    public AttackView()
    {
        InitializeComponent();
    }
}
