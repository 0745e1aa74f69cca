using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Threading;
using GrepoBot.Client.Services;
using GrepoBot.Lang;
using Material.Icons;

namespace GrepoBot.Client.Pages.ConsolePage;

public partial class ConsoleView : UserControl
{
    protected override void OnAttachedToVisualTree(VisualTreeEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        // Background priority defers the scroll until after layout, so it reaches the real last
        // row.
        Dispatcher.UIThread.Post(() => RowList.ScrollToEnd(), DispatcherPriority.Background);
    }
}
