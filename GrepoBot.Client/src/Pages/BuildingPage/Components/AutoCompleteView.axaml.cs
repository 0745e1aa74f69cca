using Avalonia.Controls;

namespace GrepoBot.Client.Pages.BuildingPage.Components;

public partial class AutoCompleteView : UserControl
{
    public AutoCompleteView()
    {
        InitializeComponent();
    }
}
