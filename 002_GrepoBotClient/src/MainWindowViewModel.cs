using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using GrepoBot.Client.Common;
using GrepoBot.Engine.Managers;
using GrepoBot.Models.Abstractions;
using Material.Icons;
using ReactiveUI;
using SukiUI.Dialogs;
using SukiUI.Toasts;

namespace GrepoBot.Client;

/// <summary>
/// The main window: the pages' navigation, the dialog and toast hosts' managers and the status bar.
/// </summary>
public class MainWindowViewModel : ViewModelBase
{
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
        IScheduler mainThreadScheduler)
    {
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

    public IReadOnlyList<NavigationPage> Pages { get; }

    public NavigationPage? SelectedPage
    {
        get => field;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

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
}

/// <summary>
/// One entry of the main window's navigation; the ViewLocator shows its view model's view.
/// </summary>
public record NavigationPage(string Title, MaterialIconKind Icon, ViewModelBase ViewModel);
