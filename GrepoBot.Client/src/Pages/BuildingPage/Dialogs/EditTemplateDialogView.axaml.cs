/*
 * Dialog view that, once loaded, puts keyboard focus in the template name input and selects its
 * text.
 */
using Avalonia.Controls;

namespace GrepoBot.Client.Pages.BuildingPage.Dialogs;

public partial class EditTemplateDialogView : UserControl
{
    public EditTemplateDialogView()
    {
        InitializeComponent();
    }


    protected override void OnLoaded(global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        base.OnLoaded(e);
        TemplateNameInput.Focus();
        // Selecting all existing text lets the first keystroke replace the current name instead of
        // appending to it.
        TemplateNameInput.SelectAll();
    }
}
