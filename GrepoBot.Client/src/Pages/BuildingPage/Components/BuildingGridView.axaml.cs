/*
 * Avalonia user control code-behind; building it only loads the control's XAML-defined layout.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;

namespace GrepoBot.Client.Pages.BuildingPage.Components;

public partial class BuildingGridView : UserControl
{
    public BuildingGridView()
    {
        // Loads the paired XAML markup, so named child controls exist only after this call.
        InitializeComponent();
    }
}
