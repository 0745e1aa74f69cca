using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using GrepoBot.Client.Controls;
using GrepoBot.Client.Utils;
using GrepoBot.Client.Utils.Converters;
using GrepoBot.Client.Utils.Logging;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Avalonia;
using LiveChartsCore.SkiaSharpView.Painting;
using Material.Icons;
using Material.Icons.Avalonia;
using SukiUI.Controls;
using SukiUI.Dock;

namespace GrepoBot.Client.Pages.ConsolePage;

public partial class ConsoleView : UserControl
{
    private readonly LogCategoryToIconConverter _categoryToIconConverter = new();

    public ConsoleView()
    {
        InitializeComponent();
        AddLogResources();
    }

    private void AddLogResources()
    {
        Resources["SeverityToBrushConverter"] = new LogSeverityToBrushConverter();
        Resources["SeverityToIconConverter"] = new LogSeverityToIconConverter();
        Resources["SeverityToLabelConverter"] = new LogSeverityToLabelConverter();
        // This is the same converter instance the category icon bindings use, so the resource and
        // the templates always map categories the same way.
        Resources["CategoryToIconConverter"] = _categoryToIconConverter;
        Resources["TimestampConverter"] = new LogTimestampConverter();
        // Families are tried in order, ending with generic monospace so columns stay aligned where
        // none of the named fonts is installed.
        Resources["ConsoleFont"] = new FontFamily("Cascadia Code, Consolas, Fira Code, Menlo, DejaVu Sans Mono, Liberation Mono, monospace");
        Resources["MutedBrush"] = new SolidColorBrush(Color.FromUInt32(0xFF888888));
        Resources["TextItemTemplate"] = new FuncDataTemplate<object>((_, _) => CreateTextItem());
        Resources["CategoryItemTemplate"] = new FuncDataTemplate<object>((_, _) => CreateCategoryItem());
        // A virtualizing panel creates controls only for the visible rows, so long logs stay fast.
        Resources["LogItemsPanel"] = new FuncTemplate<Panel?>(() => new VirtualizingStackPanel());
    }

    private static Control CreateTextItem()
    {
        return new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Text"),
        };
    }

    /// <summary>
    /// This is an instance method because it uses the shared category converter.
    /// </summary>
    private Control CreateCategoryItem()
    {
        var icon = new MaterialIcon
        {
            Width = 14,
            Height = 14,
            VerticalAlignment = VerticalAlignment.Center,
            [!MaterialIcon.KindProperty] = new Binding("Category") { Converter = _categoryToIconConverter },
        };
        // Binding Foreground to the "SukiText" resource observable, rather than reading it once,
        // keeps the icon colour following theme changes. The resource is looked up from wherever
        // the icon sits in the tree.
        icon.Bind(TemplatedControl.ForegroundProperty, icon.GetResourceObservable("SukiText"));

        var text = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            [!TextBlock.TextProperty] = new Binding("Name"),
        };
        text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable("SukiText"));

        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { icon, text },
        };
    }
}
