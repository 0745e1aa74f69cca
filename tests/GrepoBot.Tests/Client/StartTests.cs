/*
 * Builds the program's full service container with a login manager that always succeeds, logs a
 * warning, and waits until the database initialization finishes. It then opens the main window
 * under the headless platform. The test expects the login view and the browser at start with
 * navigation hidden, navigation visible once the game has loaded, and the console page listing the
 * warning logged before the window existed.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using GrepoBot.Client;
using GrepoBot.Client.Login;
using GrepoBot.Client.Pages.BrowserPage;
using GrepoBot.Client.Pages.ConsolePage;
using GrepoBot.Engine.Interfaces;
using GrepoBot.Engine.Logging;
using GrepoBot.Models.Abstractions;
using GrepoBot.Models.Enums;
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
    public void The_main_window_opens_on_the_login_with_the_browser_loaded_then_shows_the_pages_and_the_run_s_log_lines()
    {
        // The callback replaces the registered ILoginManager with the fake, so the login needs no
        // game page.
        using var services = CompositionRoot.Build(replace => replace.AddSingleton<ILoginManager>(new FakeLoginManager(LoginAttemptResult.Success)));
        // This line is written before the window exists; it must still reach the console later.
        services.GetRequiredService<ILogger>().Warn("Line from the headless start");
        var migrated = services.GetRequiredService<IDatabaseManager>().InitializeAsync();
        // Pumping keeps the UI thread's jobs running until the initialization task has completed.
        HeadlessApp.PumpUntil(() => migrated.IsCompleted);

        var main = services.GetRequiredService<MainWindowViewModel>();
        var window = new MainWindow { DataContext = main };
        window.Show();
        var gameLoaded = false;
        Action onGameLoaded = () => gameLoaded = true;
        // GameFullyLoaded is static, so the handler is removed right after the wait to keep it
        // from outliving this test.
        MainWindowViewModel.GameFullyLoaded += onGameLoaded;

        var navigation = window.FindControl<ListBox>("NavigationListBox")!;
        Assert.False(navigation.IsVisible);
        // Before login, the login content presents a LoginView.
        Assert.IsType<LoginView>(window.FindControl<ContentControl>("LoginContent")!.Presenter!.Child);
        Assert.Same(main.Browser, window.FindControl<BrowserView>("BrowserView")!.DataContext);

        (main.Login.Username, main.Login.Password, main.Login.SelectedGameServer, main.Login.GameWorldInput) = ("tester", "secret", "en", "1");
        main.Login.LoginCommand.Execute("Login").Subscribe(_ => { });
        HeadlessApp.PumpUntil(() => gameLoaded);
        MainWindowViewModel.GameFullyLoaded -= onGameLoaded;
        Assert.True(navigation.IsVisible);
        // The ConsoleView is created only once its page is selected, so the search below waits for
        // it to appear and fill.
        main.SelectedPage = main.Pages.Single(page => page.ViewModel is ConsoleViewModel);

        ListBox? lines = null;
        HeadlessApp.PumpUntil(() => (lines = window.GetVisualDescendants().OfType<ConsoleView>().SingleOrDefault()?
            .FindControl<ListBox>("ConsoleListBox"))?.ItemCount > 0);
        Assert.Contains(lines!.Items.Cast<LogEntry>(), entry => entry.Message == "Line from the headless start");
        window.Close();
    }
}
