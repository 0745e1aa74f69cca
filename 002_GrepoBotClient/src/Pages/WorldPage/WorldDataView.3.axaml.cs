using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace GrepoBot.Client.Pages.WorldPage;

public partial class WorldDataView : UserControl
{
    /// <summary>
    /// Markup is loaded only when loadXaml is true; otherwise the control stays empty.
    /// </summary>
    private void InitializeComponent(bool loadXaml)
    {
        if (loadXaml)
            AvaloniaXamlLoader.Load(this);
    }
}
