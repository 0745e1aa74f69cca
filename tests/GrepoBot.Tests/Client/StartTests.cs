using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using GrepoBot.Client;
using GrepoBot.Client.Pages.ConsolePage;
using GrepoBot.Client.Splash;
using GrepoBot.Client.Updates;
using GrepoBot.Engine.Interfaces;
using GrepoBot.Engine.Logging;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace GrepoBot.Tests.Client;

/// <summary>
/// The composition root writes the run's configuration file, so these share the AppData collection.
/// </summary>
[Collection("AppData")]
public class StartTests
{
    [AvaloniaFact]
    public void The_composition_root_builds_the_main_window_view_model_with_every_page()
    {
        using var services = CompositionRoot.Build();

        var main = services.GetRequiredService<MainWindowViewModel>();

        Assert.Contains(main.Pages, page => page.ViewModel is ConsoleViewModel);
        Assert.All(main.Pages, page => Assert.False(string.IsNullOrEmpty(page.Title)));
        Assert.Same(main.Pages[0], main.SelectedPage);
        Assert.NotNull(services.GetRequiredService<SplashScreenViewModel>());
        Assert.NotNull(services.GetRequiredService<UpdateService>());
    }

    [AvaloniaFact]
    public void The_main_window_s_console_page_shows_the_run_s_log_lines()
    {
        using var services = CompositionRoot.Build();
        services.GetRequiredService<ILogger>().Warn("Line from the headless start");

        var main = services.GetRequiredService<MainWindowViewModel>();
        main.SelectedPage = main.Pages.Single(page => page.ViewModel is ConsoleViewModel);
        var window = new MainWindow { DataContext = main };
        window.Show();

        ListBox? lines = null;
        HeadlessApp.PumpUntil(() => (lines = window.GetVisualDescendants().OfType<ConsoleView>().SingleOrDefault()?
            .FindControl<ListBox>("ConsoleListBox"))?.ItemCount > 0);
        Assert.Contains(lines!.Items.Cast<LogEntry>(), entry => entry.Message == "Line from the headless start");
        window.Close();
    }
}
