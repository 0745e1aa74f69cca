/*
 * Backs the scripts page with two live, searchable lists: custom scripts and preinstalled scripts,
 * both taken from the script manager. Each list has its own DynamicData pipeline. The pipeline
 * re-filters on the throttled search text, re-emits a script when its Enabled flag changes,
 * updates the bound collection on the main-thread scheduler and then recomputes the page
 * statistics. The toggle, edit and delete commands set IsBusy around their script manager call.
 * When a script ends up disabled or an enabled one is deleted, they set IsReloadRecommended and
 * show a toast whose button runs RefreshCommand. Refreshing reloads the game through the game data
 * manager, then clears that recommendation and stamps the sync time.
 */
using DynamicData;
using GrepoBot.Client.Common;
using GrepoBot.Client.Common.Notifications;
using GrepoBot.Client.Pages.ScriptsPage.Dialogs;
using GrepoBot.Engine.Interfaces;
using GrepoBot.Lang;
using GrepoBot.Models.Abstractions;
using GrepoBot.Models.Bot;
using GrepoBot.Models.Extensions;
using ReactiveUI;
using RxVoid = ReactiveUI.Primitives.RxVoid;
using SukiUI.Dialogs;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace GrepoBot.Client.Pages.ScriptsPage;

public class ScriptsViewModel : ViewModelBase
{
    private readonly IBrowserManager _browserManager;
    private readonly ISukiDialogManager _dialogManager;
    private readonly ReadOnlyObservableCollection<CustomScript> _displayedScripts;
    private readonly ReadOnlyObservableCollection<PreinstalledScript> _displayedPreinstalledScripts;
    private readonly IGameDataManager _gameDataManager;
    private readonly ILogger _logger;
    private readonly IScriptManager _scriptManager;
    private readonly INotificationService _notificationService;

    private bool _hasNoCustomScripts;
    private int _injectedScripts;
    private bool _isBusy;
    private bool _isReloadRecommended;
    private bool _isReloading;
    /// <summary>
    /// Shows "Never" until the first successful refresh replaces it with a clock time.
    /// </summary>
    private string? _lastSyncTime = "Never";
    /// <summary>
    /// Starting empty means the first filter predicate accepts every script.
    /// </summary>
    private string? _searchText = string.Empty;
    private int _totalScripts;

    public ScriptsViewModel(
        ILogger logger,
        ISukiDialogManager dialogManager,
        INotificationService notificationService,
        IScriptManager scriptManager,
        IBrowserManager browserManager,
        IGameDataManager gameDataManager,
        IScheduler mainThreadScheduler
    )
    {
        _logger = logger;
        _dialogManager = dialogManager;
        _notificationService = notificationService;
        _scriptManager = scriptManager;
        _browserManager = browserManager;
        _gameDataManager = gameDataManager;

        // RefreshCommand is not passed to ShowErrorsOf because RefreshScriptsAsync catches and
        // logs every exception itself, so its ThrownExceptions never fires.
        RefreshCommand = ReactiveCommand.CreateFromTask(RefreshScriptsAsync);

        AddScriptCommand = CreateCommand(_logger, ShowAddScriptDialog);

        ToggleInjectCommand = ReactiveCommand.CreateFromTask<CustomScript>(ToggleInjectAsync);

        TogglePreinstalledScriptCommand = ReactiveCommand.CreateFromTask<PreinstalledScript>(
            TogglePreinstalledScriptAsync
        );

        EditScriptCommand = ReactiveCommand.CreateFromTask<CustomScript>(EditScriptAsync);

        DeleteScriptCommand = ReactiveCommand.CreateFromTask<CustomScript>(DeleteScriptAsync);

        ShowErrorsOf(AddScriptCommand, ToggleInjectCommand, TogglePreinstalledScriptCommand, EditScriptCommand, DeleteScriptCommand);

        // Throttle emits only after 250 ms without a change, so typing "farm" quickly yields one
        // filter pass rather than four. It emits on the task pool, which is why both pipelines
        // call ObserveOn before Bind. Each pipeline subscribes separately and so gets its own
        // throttle timer.
        var searchObservable = this.WhenAnyValue(x => x.SearchText).Throttle(TimeSpan.FromMilliseconds(250), TaskPoolScheduler.Default);

        // AutoRefresh re-evaluates a script when Enabled changes, which produces a change set and
        // so reruns UpdateStatistics even though the list membership is unchanged. Bind must
        // assign the readonly field here in the constructor, and ObserveOn keeps the bound
        // collection from being changed off the UI thread.
        _scriptManager.CustomScripts.Connect()
            .AutoRefresh(s => s.Enabled)
            .Filter(searchObservable.Select(ScriptFilter))
            .ObserveOn(mainThreadScheduler)
            .Bind(out _displayedScripts)
            .Subscribe(_ => UpdateStatistics());

        // Works the same as the custom-script pipeline, but its filter also matches the
        // description.
        _scriptManager.PreinstalledScripts.Connect()
            .AutoRefresh(s => s.Enabled)
            .Filter(searchObservable.Select(PreinstalledScriptFilter))
            .ObserveOn(mainThreadScheduler)
            .Bind(out _displayedPreinstalledScripts)
            .Subscribe(_ => UpdateStatistics());
    }

    public ReactiveCommand<string, RxVoid> AddScriptCommand { get; }
    public ReactiveCommand<CustomScript, RxVoid> DeleteScriptCommand { get; }
    public ReadOnlyObservableCollection<PreinstalledScript> DisplayedPreinstalledScripts =>
        _displayedPreinstalledScripts;
    public ReadOnlyObservableCollection<CustomScript> DisplayedScripts => _displayedScripts;

    public ReactiveCommand<CustomScript, RxVoid> EditScriptCommand { get; }

    public bool HasNoCustomScripts
    {
        get => _hasNoCustomScripts;
        set => this.RaiseAndSetIfChanged(ref _hasNoCustomScripts, value);
    }

    public int InjectedScripts
    {
        get => _injectedScripts;
        set => this.RaiseAndSetIfChanged(ref _injectedScripts, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        set => this.RaiseAndSetIfChanged(ref _isBusy, value);
    }

    public bool IsReloadRecommended
    {
        get => _isReloadRecommended;
        set => this.RaiseAndSetIfChanged(ref _isReloadRecommended, value);
    }

    public bool IsReloading
    {
        get => _isReloading;
        set => this.RaiseAndSetIfChanged(ref _isReloading, value);
    }

    public string? LastSyncTime
    {
        get => _lastSyncTime;
        set => this.RaiseAndSetIfChanged(ref _lastSyncTime, value);
    }

    public ReactiveCommand<RxVoid, RxVoid> RefreshCommand { get; }

    public string? SearchText
    {
        get => _searchText;
        set => this.RaiseAndSetIfChanged(ref _searchText, value);
    }

    public ReactiveCommand<CustomScript, RxVoid> ToggleInjectCommand { get; }
    public ReactiveCommand<PreinstalledScript, RxVoid> TogglePreinstalledScriptCommand { get; }

    public int TotalScripts
    {
        get => _totalScripts;
        set => this.RaiseAndSetIfChanged(ref _totalScripts, value);
    }

    /// <summary>
    /// Sets both busy flags so the view can tell a full reload from a shorter busy operation; the
    /// finally clears them even when the reload fails.
    /// </summary>
    private async Task RefreshScriptsAsync()
    {
        IsBusy = true;
        IsReloading = true;

        try
        {
            _logger.Info(
                "Reloading game and re-injecting all enabled scripts...",
                source: nameof(RefreshScriptsAsync)
            );

            _notificationService.Show(
                NotificationCategory.Scripts,
                Avalonia.Controls.Notifications.NotificationType.Information,
                Resources.Scripts_Toast_Reloading_Title,
                Resources.Scripts_Toast_Reloading_Content
            );

            // Call the GameDataManager to fully reload the game, which will also re-inject all enabled scripts.
            await _gameDataManager.ReloadGameAsync();

            // Runs only after a successful reload. On failure, the recommendation and the previous
            // sync time stay as they were.
            IsReloadRecommended = false;
            // Uses 24-hour local time, e.g. "14:05:09".
            LastSyncTime = DateTime.Now.ToString("HH:mm:ss");
        }
        catch (Exception ex)
        {
            _logger.Error("Failed to reload the game and re-inject the scripts.", ex, source: nameof(RefreshScriptsAsync));
        }
        finally
        {
            IsReloading = false;
            IsBusy = false;
        }
    }

    /// <summary>
    /// Passes no script and empty code. EditScriptAsync passes the chosen script and its loaded
    /// code to the same dialog type instead.
    /// </summary>
    private void ShowAddScriptDialog() =>
        _dialogManager
            .CreateDialog()
            .WithViewModel(d => ShowErrorsOf(new AddScriptDialogViewModel(_logger, d, _scriptManager, null, OnScriptAddedOrEdited, "")))
            .TryShow();

    /// <summary>
    /// A failed command is logged and shown as an error toast instead of reaching ReactiveUI's
    /// default handler, which would end the program.
    /// </summary>
    private void ShowErrorsOf(params IHandleObservableErrors[] commands) =>
        commands.Select(command => command.ThrownExceptions).Merge().Subscribe(ex =>
        {
            _logger.Error("A script command failed.", ex, source: nameof(ScriptsViewModel));
            _notificationService.Show(NotificationCategory.Scripts, Avalonia.Controls.Notifications.NotificationType.Error, Resources.Toast_Type_Error, ex.Message);
        });

    /// <summary>
    /// The dialog stays open after a failed save, and the error is shown as for the page's commands.
    /// </summary>
    private AddScriptDialogViewModel ShowErrorsOf(AddScriptDialogViewModel dialog)
    {
        ShowErrorsOf(dialog.SaveCommand, dialog.SaveOnlyCommand);
        return dialog;
    }

    /// <summary>
    /// Only an edit of an existing script raises the reload recommendation; adding a new script
    /// leaves it unchanged.
    /// </summary>
    private void OnScriptAddedOrEdited(CustomScript script, bool isNew)
    {
        if (!isNew)
            IsReloadRecommended = true;
    }

    /// <summary>
    /// A null argument does nothing. An exception from the manager skips the log and toast, clears
    /// IsBusy in the finally, and then reaches the command's ThrownExceptions.
    /// </summary>
    private async Task ToggleInjectAsync(CustomScript? script)
    {
        if (script == null)
            return;

        IsBusy = true;
        try
        {
            // Core logic is in ScriptManager
            await _scriptManager.ToggleScriptAndInjectAsync(script);

            // script.Enabled is read after the await, so the log shows the state the manager left
            // the script in.
            _logger.Info(
                $"Toggled injection for {script.Name}. New status: {(script.Enabled ? "Injected" : "Disabled")}",
                source: nameof(ToggleInjectAsync)
            );

            // Show "Reload Required" Toast if script was successfully disabled
            if (!script.Enabled)
            {
                // Only disabling prompts a reload; enabling shows no toast.
                ShowReloadRequiredToast(script.Name);
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task TogglePreinstalledScriptAsync(PreinstalledScript? script)
    {
        if (script == null)
            return;

        IsBusy = true;
        try
        {
            // The target state is captured before the call, so the toast decision follows the
            // requested value, not whatever Enabled holds afterwards.
            var enable = !script.Enabled;
            await _scriptManager.SetPreinstalledScriptEnabledAsync(script, enable);

            // Show "Reload Required" Toast if script was successfully disabled
            if (!enable)
            {
                ShowReloadRequiredToast(script.Name);
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Shared by the toggle and delete flows. The toast button calls Subscribe because a
    /// ReactiveCommand's Execute observable does not run the command until it is subscribed to.
    /// </summary>
    private void ShowReloadRequiredToast(string scriptName)
    {
        IsReloadRecommended = true;

        _notificationService.Show(
            NotificationCategory.Scripts,
            Avalonia.Controls.Notifications.NotificationType.Information,
            Resources.Scripts_Toast_ReloadRequired_Title,
            string.Format(Resources.Scripts_Toast_ReloadRequired_Content, scriptName),
            Resources.Scripts_Btn_ReloadNow,
            () => RefreshCommand.Execute().Subscribe()
        );
    }

    /// <summary>
    /// IsBusy covers only loading the code and is cleared before the dialog opens, so the page is
    /// not busy while the user edits. If loading throws, no dialog opens and the error reaches
    /// ThrownExceptions.
    /// </summary>
    private async Task EditScriptAsync(CustomScript? script)
    {
        if (script == null)
            return;

        IsBusy = true;
        string code;

        try
        {
            _logger.Info($"Editing script {script.Name}", source: nameof(EditScriptAsync));

            code = await _scriptManager.GetScriptCodeAsync(script);
        }
        finally
        {
            IsBusy = false;
        }

        // Awaiting TryShowAsync keeps the command executing until the dialog closes.
        await _dialogManager
            .CreateDialog()
            .WithViewModel(d => ShowErrorsOf(new AddScriptDialogViewModel(_logger, d, _scriptManager, script, OnScriptAddedOrEdited, code)))
            .TryShowAsync();
    }

    private async Task DeleteScriptAsync(CustomScript? script)
    {
        if (script == null)
            return;

        IsBusy = true;
        try
        {
            _logger.Info($"Deleting script {script.Name}", source: nameof(DeleteScriptAsync));

            await _scriptManager.DeleteScriptAsync(script);

            // Enabled is read from the script object after deletion. Only deleting a script that
            // was enabled asks for a reload.
            if (script.Enabled)
            {
                ShowReloadRequiredToast(script.Name);
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Null, empty or whitespace-only text shows every script. Otherwise the match is a
    /// case-insensitive substring of the name, e.g. "farm" matches "AutoFarm".
    /// </summary>
    private Func<CustomScript, bool> ScriptFilter(string? searchText)
    {
        if (string.IsNullOrWhiteSpace(searchText))
            return _ => true;

        return script => script.Name.Contains(searchText, StringComparison.OrdinalIgnoreCase);
    }

    private Func<PreinstalledScript, bool> PreinstalledScriptFilter(string? searchText)
    {
        if (string.IsNullOrWhiteSpace(searchText))
            return _ => true;

        // Matches either the name or the description, so "farm" also finds a script that mentions
        // farming only in its description.
        return script =>
            script.Name.Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
            script.Description.Contains(searchText, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Counts come from the full source lists, not the filtered collections, so search text never
    /// changes them. For example, 3 custom scripts with 1 enabled plus 2 preinstalled scripts with
    /// both enabled give TotalScripts 5 and InjectedScripts 3.
    /// </summary>
    private void UpdateStatistics()
    {
        TotalScripts = _scriptManager.CustomScripts.Count + _scriptManager.PreinstalledScripts.Count;
        InjectedScripts = _scriptManager.CustomScripts.Items.Count(s => s.Enabled) +
                          _scriptManager.PreinstalledScripts.Items.Count(s => s.Enabled);
        // Depends only on the custom count, so an empty search result still leaves this false
        // while any custom script exists.
        HasNoCustomScripts = _scriptManager.CustomScripts.Count == 0;
    }
}
