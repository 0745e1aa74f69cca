/*
 * Avalonia user control whose constructor only loads its markup-declared layout via
 * InitializeComponent.
 */
using Avalonia.Controls;
using Avalonia.Input;

namespace GrepoBot.Client.Pages.CulturePage
{
    public partial class CultureView : UserControl
    {
        public CultureView()
        {
            InitializeComponent();
        }
    }
}
