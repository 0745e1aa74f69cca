/*
 * Builds the dependency container at startup. The logger and configuration are made by hand so the
 * saved language can be applied first. The shared services, managers and page view models are then
 * registered, a caller's overrides are added last, and the provider is built. Several types that
 * resolve under more than one service type use factory lambdas that forward to the concrete
 * registration, so every name yields the same object.
 */
using System.Globalization;
using System.Reactive.Concurrency;
using GrepoBot.Client.Common;
using GrepoBot.Client.Common.Notifications;
using GrepoBot.Client.Login;
using GrepoBot.Client.Pages.AttackPage;
using GrepoBot.Client.Pages.BanditCampPage;
using GrepoBot.Client.Pages.BrowserPage;
using GrepoBot.Client.Pages.BuildingPage;
using GrepoBot.Client.Pages.BuildingPage.Components;
using GrepoBot.Client.Pages.ConsolePage;
using GrepoBot.Client.Pages.CulturePage;
using GrepoBot.Client.Pages.FarmingPage;
using GrepoBot.Client.Pages.FarmingPage.Components;
using GrepoBot.Client.Pages.HidePage;
using GrepoBot.Client.Pages.ScriptsPage;
using GrepoBot.Client.Pages.SettingsPage;
using GrepoBot.Client.Pages.WorldPage;
using GrepoBot.Client.Splash;
using GrepoBot.Client.Updates;
using GrepoBot.Dal;
using GrepoBot.Engine.Interfaces;
using GrepoBot.Engine.Logging;
using GrepoBot.Engine.Managers;
using GrepoBot.Lang;
using GrepoBot.Models.Abstractions;
using GrepoBot.Models.Entities;
using GrepoBot.Models.Schedulers;
using Material.Icons;
using Microsoft.Extensions.DependencyInjection;
using SukiUI.Dialogs;
using SukiUI.Toasts;

namespace GrepoBot.Client;

/// <summary>
/// Creates the program's services and view models, all singletons. A page joins with one AddPage
/// line below (its view model and its navigation entry, in navigation order) and the registrations
/// of the services its view model takes. A manager that should light the status bar's pill is also
/// registered as <see cref="ManagerBase"/>, e.g.
/// <c>services.AddSingleton&lt;ManagerBase&gt;(provider => provider.GetRequiredService&lt;BuildingManager&gt;())</c>.
/// </summary>
public static class CompositionRoot
{
    /// <param name="replace">Swaps registrations before the container is built (the last
    /// registration of a type wins), e.g. a test's stand-in for the game.</param>
    public static ServiceProvider Build(Action<IServiceCollection>? replace = null)
    {
        // Created before the container because the configuration manager needs it, and this one
        // instance is registered as both ILogger and ILogService.
        var logger = new Logger();
        // Created eagerly so its saved language can be read before anything resolves. The same
        // object is later registered as IConfigurationManager.
        var configurationManager = new ConfigurationManager(logger);
        // x:Static texts are read once, so the language is set before any view model or view exists.
        ApplyLanguage(configurationManager.Config.General.Language);

        var services = new ServiceCollection();
        services.AddSingleton<ILogger>(logger);
        services.AddSingleton<ILogService>(logger);
        services.AddSingleton<IConfigurationManager>(configurationManager);
        // Observers on this scheduler run on Avalonia's UI thread. The main window view model
        // applies the managers' running state through it.
        services.AddSingleton<IScheduler>(AvaloniaDispatcherScheduler.Instance);
        services.AddSingleton<Player>();
        services.AddSingleton<ISukiDialogManager, SukiDialogManager>();
        services.AddSingleton<ISukiToastManager, SukiToastManager>();
        services.AddSingleton<INotificationService, NotificationService>();
        services.AddSingleton<UpdateService>();
        services.AddSingleton<SplashScreenViewModel>();
        services.AddSingleton<MainWindowViewModel>();
        services.AddSingleton<IGameStateManager, GameStateManager>();

        // The game: the browser (one instance under both names), the database and the managers
        // the login and the pages share.
        services.AddSingleton<BrowserManager>();
        // Forwarding to the concrete registration keeps one BrowserManager for both names. A
        // separate AddSingleton<IBrowserManager, BrowserManager>() would create a second instance
        // with its own web view and reply table.
        services.AddSingleton<IBrowserManager>(provider => provider.GetRequiredService<BrowserManager>());
        services.AddSingleton<AppDbContext>();
        services.AddSingleton<IDatabaseManager, DatabaseManager>();
        services.AddSingleton<IGameDataManager, GameDataManager>();
        services.AddSingleton<IScriptManager, ScriptManager>();
        services.AddSingleton<ILoginManager, LoginManager>();
        services.AddSingleton<LoginViewModel>();
        services.AddSingleton<VillageUpgradeManager>();
        services.AddSingleton<IVillageUpgradeManager>(provider => provider.GetRequiredService<VillageUpgradeManager>());
        services.AddSingleton<CultureManager>();
        services.AddSingleton<ICultureManager>(provider => provider.GetRequiredService<CultureManager>());
        // Each ManagerBase registration adds one entry to the IEnumerable<ManagerBase> the main
        // window view model receives. VillageUpgradeManager has no such entry, so it does not
        // affect the running pill.
        services.AddSingleton<ManagerBase>(provider => provider.GetRequiredService<CultureManager>());

        services.AddSingleton<FarmingManager>();
        services.AddSingleton<IFarmingManager>(provider => provider.GetRequiredService<FarmingManager>());
        services.AddSingleton<ManagerBase>(provider => provider.GetRequiredService<FarmingManager>());
        services.AddSingleton<VillageUpgradeViewModel>();

        services.AddSingleton<HideManager>();
        services.AddSingleton<IHideManager>(provider => provider.GetRequiredService<HideManager>());
        services.AddSingleton<ManagerBase>(provider => provider.GetRequiredService<HideManager>());
        services.AddSingleton<BanditCampManager>();
        services.AddSingleton<IBanditCampManager>(provider => provider.GetRequiredService<BanditCampManager>());
        services.AddSingleton<ManagerBase>(provider => provider.GetRequiredService<BanditCampManager>());

        services.AddSingleton<BuildingManager>();
        services.AddSingleton<IBuildingManager>(provider => provider.GetRequiredService<BuildingManager>());
        services.AddSingleton<ManagerBase>(provider => provider.GetRequiredService<BuildingManager>());
        services.AddSingleton<AutoCompleteManager>();
        services.AddSingleton<IAutoCompleteManager>(provider => provider.GetRequiredService<AutoCompleteManager>());
        services.AddSingleton<ManagerBase>(provider => provider.GetRequiredService<AutoCompleteManager>());
        services.AddSingleton<AutoCompleteViewModel>();

        // IEnumerable<NavigationPage> yields these in registration order, which sets the
        // navigation order. The titles are read here, after ApplyLanguage, so they come in the
        // chosen language.
        AddPage<FarmingViewModel>(services, Resources.Nav_Farming, MaterialIconKind.Barley);
        AddPage<BuildingViewModel>(services, Resources.Nav_Building, MaterialIconKind.Hammer);
        AddPage<CultureViewModel>(services, Resources.Nav_Culture, MaterialIconKind.DramaMasks);
        AddPage<HideViewModel>(services, Resources.Nav_Hide, MaterialIconKind.Safe);
        AddPage<BanditCampViewModel>(services, Resources.Nav_Bandit, MaterialIconKind.SwordCross);
        AddPage<ScriptsViewModel>(services, Resources.Nav_Scripts, MaterialIconKind.Script);
        AddPage<WorldDataViewModel>(services, Resources.Nav_World, MaterialIconKind.Earth);
        AddPage<BrowserViewModel>(services, Resources.Nav_Browser, MaterialIconKind.Web);
        AddPage<AttackViewModel>(services, Resources.Menu_Attack, MaterialIconKind.Sword);
        AddPage<ConsoleViewModel>(services, Resources.Nav_Console, MaterialIconKind.ConsoleLine);
        AddPage<SettingsViewModel>(services, Resources.Nav_Settings, MaterialIconKind.Cog);

        // Runs after every default registration, so a replacement wins a single-service resolve.
        // Enumerable resolves still return the earlier registrations as well.
        replace?.Invoke(services);
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// Registers the view model under its own type and a NavigationPage that resolves that same
    /// singleton, so the navigation entry and direct injection share one instance.
    /// </summary>
    private static void AddPage<TViewModel>(IServiceCollection services, string title, MaterialIconKind icon)
        where TViewModel : ViewModelBase
    {
        services.AddSingleton<TViewModel>();
        // The lambda captures title and icon; the entry is built on first resolve.
        services.AddSingleton(provider => new NavigationPage(title, icon, provider.GetRequiredService<TViewModel>()));
    }

    /// <summary>
    /// An unknown culture name makes the CultureInfo constructor throw, which stops Build before
    /// any service is registered.
    /// </summary>
    private static void ApplyLanguage(string languageCode)
    {
        var culture = new CultureInfo(languageCode);
        // The Default values cover threads started from now on.
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        // The Current values cover the thread that is already running Build.
        CultureInfo.CurrentCulture = culture;
        CultureInfo.CurrentUICulture = culture;
        // Makes the generated resource class look up strings in this culture.
        Resources.Culture = culture;
    }
}
