using Avalonia.Controls;

namespace GrepoBot.Client.Pages.BuildingPage;

public partial class BuildingView : UserControl
{
    public BuildingView()
    {
        // Loads the XAML layout and compiled bindings; without it the entry renders empty.
        InitializeComponent();
    }
}
