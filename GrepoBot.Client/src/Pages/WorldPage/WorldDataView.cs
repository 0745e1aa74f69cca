using Avalonia.Controls;
using Avalonia.Interactivity;
using Material.Icons.Avalonia;
using ReactiveUI;
using SukiUI.Controls;
using System.Reactive;
using System.Reactive.Linq;

namespace GrepoBot.Client.Pages.WorldPage;

/// <summary>
/// Interaction logic for WorldDataView
/// </summary>
public partial class WorldDataView : UserControl
{
    public WorldDataView()
    {
        // Builds the controls in code (WorldDataView.Layout.cs); named elements stay null until
        // this call completes.
        InitializeComponent();
    }
}
