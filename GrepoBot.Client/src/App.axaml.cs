using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Avalonia.Threading;
using GrepoBot.Client.Common.Theming;
using GrepoBot.Client.Pages.SettingsPage;
using GrepoBot.Client.Splash;
using GrepoBot.Client.Updates;
using GrepoBot.Models.Abstractions;
using GrepoBot.Models.Configurations;
using Microsoft.Extensions.DependencyInjection;
using SukiUI;
using SukiUI.Enums;

namespace GrepoBot.Client;

public partial class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var services = CompositionRoot.Build();
            ApplyTheme(services.GetRequiredService<IConfigurationManager>().Config.Theme);

            // Runs once the dispatcher loop does. An exception (a Release build that cannot verify
            // its version) ends the program rather than leaving the splash up.
            Dispatcher.UIThread.Post(async () => await StartAsync(desktop, services));
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Registers the app's colour themes, restores the saved colour and light/dark choice, and keeps
    /// the accent resources in step with them.
    /// </summary>
    private void ApplyTheme(ThemeConfiguration themeConfiguration)
    {
        var theme = SukiTheme.GetInstance(this);
        GrepoColorThemes.Register(theme);

        if (theme.ColorThemes.FirstOrDefault(colorTheme => colorTheme.DisplayName == themeConfiguration.ThemeColor) is { } savedColorTheme)
            theme.ChangeColorTheme(savedColorTheme);

        theme.ChangeBaseTheme(themeConfiguration.IsLightTheme ? ThemeVariant.Light : ThemeVariant.Dark);
        AccentResources.Attach(this);
    }

    /// <summary>
    /// The splash shows while the update check runs, then the main window opens.
    /// </summary>
    private static async Task StartAsync(IClassicDesktopStyleApplicationLifetime desktop, IServiceProvider services)
    {
        var splashViewModel = services.GetRequiredService<SplashScreenViewModel>();
        var splash = new SplashScreenWindow { DataContext = splashViewModel };
        splash.Show();
        splashViewModel.StartQuips();

        // Lets the splash draw before the check and the main window keep the UI thread busy.
        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);

        var canStart = await services.GetRequiredService<UpdateService>()
            .EnforceOnStartupAsync(status => splashViewModel.LoadingStatusText = status);

        // False: an update window took over, or the user quit; either closed the splash.
        if (!canStart)
        {
            splashViewModel.StopQuips();
            return;
        }

        // The login reads and creates the player's user, so the database is brought up to date first.
        await services.GetRequiredService<IDatabaseManager>().InitializeAsync();

        var mainViewModel = services.GetRequiredService<MainWindowViewModel>();
        var theme = services.GetRequiredService<IConfigurationManager>().Config.Theme;
        Enum.TryParse(theme.BackgroundStyle, out SukiBackgroundStyle backgroundStyle);
        var mainWindow = new MainWindow
        {
            DataContext = mainViewModel,
            BackgroundAnimationEnabled = theme.BackgroundAnimationsEnabled,
            BackgroundTransitionsEnabled = theme.BackgroundTransitionsEnabled,
            BackgroundStyle = backgroundStyle
        };
        // The settings page's changes reach the window while the program runs.
        var settings = services.GetRequiredService<SettingsViewModel>();
        settings.IsStatusBarVisibleChanged += visible => mainViewModel.IsStatusBarVisible = visible;
        settings.BackgroundAnimationsChanged += enabled => mainWindow.BackgroundAnimationEnabled = enabled;
        settings.BackgroundTransitionsChanged += enabled => mainWindow.BackgroundTransitionsEnabled = enabled;
        settings.BackgroundStyleChanged += style => mainWindow.BackgroundStyle = style;
        desktop.MainWindow = mainWindow;
        mainWindow.Show();

        splashViewModel.StopQuips();
        splash.Close();
    }
}
