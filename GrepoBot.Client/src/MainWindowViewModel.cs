using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading.Tasks;
using GrepoBot.Client.Common;
using GrepoBot.Client.Login;
using GrepoBot.Client.Pages.BrowserPage;
using GrepoBot.Client.Updates;
using GrepoBot.Engine.Interfaces;
using GrepoBot.Engine.Managers;
using GrepoBot.Models.Abstractions;
using Material.Icons;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;
using SukiUI.Dialogs;
using SukiUI.Toasts;

namespace GrepoBot.Client;

/// <summary>
/// The main window: the login first, then the pages' navigation; the dialog and toast hosts'
/// managers and the status bar.
/// </summary>
public class MainWindowViewModel : ViewModelBase
{
    private readonly IScriptManager _scriptManager;
    private readonly UpdateService _updateService;
    private readonly IServiceProvider _services;
    private readonly ILogger _logger;

    /// <summary>
    /// Raised once the game page and the player's data have loaded; the pages load their own data
    /// then.
    /// </summary>
    public static event Action? GameFullyLoaded;

    public MainWindowViewModel(
        IEnumerable<NavigationPage> pages,
        IEnumerable<ManagerBase> managers,
        IConfigurationManager configurationManager,
        ISukiDialogManager dialogManager,
        ISukiToastManager toastManager,
        IScheduler mainThreadScheduler,
        LoginViewModel login,
        BrowserViewModel browser,
        IScriptManager scriptManager,
        UpdateService updateService,
        IServiceProvider services,
        ILogger logger)
    {
        Login = login;
        Login.IsVisible = true;
        Login.LoggedIn += async () => await LoadGameAsync();
        Browser = browser;
        _scriptManager = scriptManager;
        _updateService = updateService;
        _services = services;
        _logger = logger;
        Pages = pages.ToList();
        SelectedPage = Pages.FirstOrDefault();
        DialogManager = dialogManager;
        ToastManager = toastManager;
        IsStatusBarVisible = configurationManager.Config.General.IsStatusBarVisible;

        // The pill shows the bot as running while any manager runs. Managers change IsRunning on
        // their own threads, so the result is applied on the UI thread.
        var managerList = managers.ToList();
        managerList.Select(manager => manager.WhenAnyValue(x => x.IsRunning))
            .Merge()
            .ObserveOn(mainThreadScheduler)
            .Subscribe(_ => IsRunning = managerList.Any(manager => manager.IsRunning));
    }

    public LoginViewModel Login { get; }

    public BrowserViewModel Browser { get; }

    public IReadOnlyList<NavigationPage> Pages { get; }

    public NavigationPage? SelectedPage
    {
        get => field;
        set
        {
            this.RaiseAndSetIfChanged(ref field, value);
            this.RaisePropertyChanged(nameof(PageContent));
            this.RaisePropertyChanged(nameof(IsBrowserSelected));
        }
    }

    /// <summary>
    /// The selected page's view model, shown through the ViewLocator. The Browser page is left
    /// out: its one view stays in the window for the whole run, as the login drives it.
    /// </summary>
    public ViewModelBase? PageContent => IsBrowserSelected ? null : SelectedPage?.ViewModel;

    public bool IsBrowserSelected => SelectedPage?.ViewModel is BrowserViewModel;

    public ISukiDialogManager DialogManager { get; }

    public ISukiToastManager ToastManager { get; }

    /// <summary>
    /// Starts from the General setting; the settings page changes it while the program runs.
    /// </summary>
    public bool IsStatusBarVisible
    {
        get => field;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public bool IsRunning
    {
        get => field;
        private set => this.RaiseAndSetIfChanged(ref field, value);
    }

    /// <summary>
    /// After the login the scripts and the managers load their stored data and the towns' buildings
    /// are read; then the pages show, GameFullyLoaded lets them load theirs and the update checks
    /// start.
    /// </summary>
    private async Task LoadGameAsync()
    {
        try
        {
            await _scriptManager.InitializeAsync();
            await _scriptManager.InjectAllEnabledScriptsAsync();
            if (_services.GetService<IBuildingManager>() is { } buildingManager)
                await buildingManager.InitializeAsync();
            if (_services.GetService<IBanditCampManager>() is { } banditCampManager)
                await banditCampManager.InitializeAsync();
            await _services.GetRequiredService<IGameDataManager>().UpdateBuildingDataAsync(true);
        }
        catch (Exception ex)
        {
            _logger.Error("Loading the stored data after the login failed.", ex);
        }

        Login.IsVisible = false;
        GameFullyLoaded?.Invoke();
        _updateService.StartPeriodicChecks();
    }
}

/// <summary>
/// One entry of the main window's navigation; the ViewLocator shows its view model's view.
/// </summary>
public record NavigationPage(string Title, MaterialIconKind Icon, ViewModelBase ViewModel);
