using Avalonia.Controls;

namespace GrepoBot.Client.Pages.FarmingPage;

/// <summary>
///   Interaction logic for FarmingView.axaml
/// </summary>
public partial class FarmingView : UserControl
{
    /// <inheritdoc />
    public FarmingView()
    {
        // Loads the FarmingView.axaml markup; without this call the view renders empty.
        InitializeComponent();
    }
}
