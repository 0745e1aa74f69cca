/*
 * Code-behind for an Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Controls.Primitives;


namespace GrepoBot.Client.Pages.ScriptsPage.Dialogs;

public partial class AddScriptDialogView : UserControl
{
    public AddScriptDialogView()
    {
        // Builds the control tree from the paired AXAML file; named child controls exist only
        // afterward.
        InitializeComponent();
    }

}
