using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using GrepoBot.Engine.Interfaces;
using GrepoBot.Engine.Utils;
using GrepoBot.Lang;
using GrepoBot.Models.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Velopack;
using Velopack.Sources;

namespace GrepoBot.Client.Updates;

public sealed class UpdateService
{
    private const string UPDATE_URL = "https://updates.example/download/";
    private static readonly TimeSpan _checkTimeout = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan _retryInterval = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan _verificationRetryInterval = TimeSpan.FromMinutes(1);

    private readonly ILogger _logger;
    private readonly IServiceProvider _provider;
    private readonly UpdateCheckRetryPolicy _retryPolicy;
    private UpdateManager? _updateManager;
    private UpdateCheckSchedule _schedule;
    private UpdateRequiredWindow? _updateWindow;
    private UpdateCheckFailedWindow? _checkFailedWindow;
    private volatile bool _hasQuit;

    public UpdateService(ILogger logger, IServiceProvider provider)
    {
        _logger = logger;
        _provider = provider;
        _retryPolicy = UpdateCheckRetryPolicy.CreateDefault();
        _schedule = UpdateCheckSchedule.CreateDefault();
    }

    /// <summary>
    /// Prüft beim App-Start, ob die installierte Version verifiziert werden kann. Ohne
    /// erfolgreiche Prüfung startet die App nicht, bis die Verifizierung gelingt. Gibt true
    /// zurück, wenn die App normal weiterstarten kann.
    /// </summary>
    public async Task<bool> EnforceOnStartupAsync(Action<string> reportStatus)
    {
        if (!TryInitialize())
        {
            // Check übersprungen – Sperre lösen.
            AutomationLock.Instance.Unlock();
            return true;
        }

        reportStatus(Resources.Splash_Status_CheckingUpdates);

        var (checkSucceeded, updateInfo) = await TryCheckForUpdateAsync();

        if (!checkSucceeded)
        {
            return await WaitForVerificationAsync(isSessionRunning: false);
        }

        if (updateInfo != null)
        {
            await InstallRequiredUpdateAsync(updateInfo, isSessionRunning: false);
            return false;
        }

        _logger.Debug("GrepoBot version verified.");
        AutomationLock.Instance.Unlock();
        return true;
    }

    /// <summary>
    /// Startet den periodischen Hintergrund-Check auf Updates.
    /// </summary>
    public void StartPeriodicChecks()
    {
        if (_updateManager == null)
        {
            return;
        }

        // Fire and forget: der Hintergrund-Loop läuft unabhängig vom Aufrufer.
        _ = Task.Run(RunPeriodicChecksAsync);
    }

    /// <summary>
    /// Initialisiert den UpdateManager. Gibt bei überspringbaren Checks false zurück.
    /// </summary>
    private bool TryInitialize()
    {
        UpdateManager updateManager;

        try
        {
            updateManager = new UpdateManager(VerifiedUpdateSource.Create(UPDATE_URL));
        }
        catch (Exception ex)
        {
            _logger.Error("Failed to initialize the updater.", ex);

            if (!IsDebugBuild())
            {
                throw;
            }

            return false;
        }

        if (!updateManager.IsInstalled)
        {
            if (IsDebugBuild())
            {
                _logger.Info("Update check skipped: Application not installed via Velopack.");
                return false;
            }

            _logger.Error("GrepoBot was not installed with its installer, so its version cannot be verified. The bot does not start.");
            throw new InvalidOperationException(Resources.Update_Error_NotInstalled);
        }

        _updateManager = updateManager;
        return true;
    }

    /// <summary>
    /// Prüft auf Updates nach der Wiederholungsrichtlinie. CheckSucceeded ist false, wenn
    /// alle Versuche fehlgeschlagen sind.
    /// </summary>
    private async Task<(bool CheckSucceeded, UpdateInfo? Update)> TryCheckForUpdateAsync()
    {
        try
        {
            var updateInfo = await _retryPolicy.ExecuteAsync(
                CheckForUpdateAsync,
                LogRetry);

            if (updateInfo == null)
            {
                _logger.Debug("No updates found.");
            }

            return (true, updateInfo);
        }
        catch (Exception ex)
        {
            _logger.Error($"Could not verify the GrepoBot version: the update check failed {_retryPolicy.MaxAttempts} times in a row.", ex);
            return (false, null);
        }
    }

    private async Task<UpdateInfo?> CheckForUpdateAsync(int attempt)
    {
        _logger.Debug($"Checking for updates (attempt {attempt}/{_retryPolicy.MaxAttempts})...");

        return await _updateManager!.CheckForUpdatesAsync().WaitAsync(_checkTimeout);
    }

    private void LogRetry(int attempt, Exception exception, TimeSpan delay)
    {
        _logger.Warn($"Update check failed (attempt {attempt}/{_retryPolicy.MaxAttempts}), trying again in {delay.TotalSeconds:0} s.", exception);
    }

    /// <summary>
    /// Läuft im Hintergrund und prüft nach dem Zeitplan auf neue Versionen. Gibt es ein Update,
    /// wird die laufende Session angehalten und das Update installiert. Meldet der Zeitplan nach
    /// fehlgeschlagenen Checks eine Sperre, bleibt die Sitzung bis zur Verifizierung gestoppt.
    /// </summary>
    private async Task RunPeriodicChecksAsync()
    {
        while (!_hasQuit)
        {
            await Task.Delay(_schedule.NextDelay);

            try
            {
                if (!await RunPeriodicCheckAsync())
                {
                    break;
                }
            }
            catch (Exception ex)
            {
                // Unerwarteter Fehler – wie ein fehlgeschlagener Check behandeln.
                _logger.Error("The periodic update check failed unexpectedly.", ex);
                _schedule.RegisterFailure();
            }
        }
    }

    private async Task<bool> RunPeriodicCheckAsync()
    {
        var (checkSucceeded, updateInfo) = await TryCheckForUpdateAsync();

        if (!checkSucceeded)
        {
            return !_schedule.RegisterFailure() || await WaitForVerificationAsync(isSessionRunning: true);
        }

        _schedule.RegisterSuccess();

        if (updateInfo != null)
        {
            await InstallRequiredUpdateAsync(updateInfo, isSessionRunning: true);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Sperrt die App, zeigt dem Nutzer, dass der Check fehlgeschlagen ist, und prüft in
    /// Abständen erneut. Gelingt die Verifizierung, wird entsperrt oder ein gefundenes Update
    /// installiert.
    /// </summary>
    private async Task<bool> WaitForVerificationAsync(bool isSessionRunning)
    {
        _logger.Error("Could not verify the GrepoBot version. The bot stays stopped until it can reach the update server.");

        UpdateCheckFailedViewModel viewModel = new(_logger);

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            AutomationLock.Instance.Lock();

            if (isSessionRunning)
            {
                StopManagers();
            }

            ShowCheckFailedDialog(viewModel);
        });

        while (!_hasQuit)
        {
            await viewModel.WaitForRetryAsync(_verificationRetryInterval);

            if (_hasQuit)
            {
                break;
            }

            viewModel.ShowChecking();

            var (checkSucceeded, updateInfo) = await TryCheckForUpdateAsync();

            if (!checkSucceeded)
            {
                viewModel.ShowFailed();
                continue;
            }

            // Der Nutzer kann das Fenster auch während des Checks schließen.
            if (_hasQuit)
            {
                break;
            }

            await Dispatcher.UIThread.InvokeAsync(CloseCheckFailedDialog);

            if (updateInfo != null)
            {
                await InstallRequiredUpdateAsync(updateInfo, isSessionRunning);
                return false;
            }

            _logger.Info("GrepoBot version verified.");

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                foreach (var release in AutomationLock.Instance.Unlock())
                {
                    release();
                }
            });

            return true;
        }

        return false;
    }

    private async Task InstallRequiredUpdateAsync(UpdateInfo updateInfo, bool isSessionRunning)
    {
        var version = updateInfo.TargetFullRelease.Version.ToString();

        _logger.Warn($"Update {version} is available. Stopping the bot to install it.");

        var viewModel = new UpdateRequiredViewModel(_logger);

        viewModel.ShowUpdateAvailable(version);

        await Dispatcher.UIThread.InvokeAsync(() => TakeOverApplication(viewModel, isSessionRunning));

        while (true)
        {
            try
            {
                viewModel.ShowDownloading();
                await _updateManager!.DownloadUpdatesAsync(updateInfo, viewModel.ReportProgress);

                _logger.Info("Update downloaded. Applying and restarting...");
                viewModel.ShowRestarting();

                await Dispatcher.UIThread.InvokeAsync(() => _updateManager.ApplyUpdatesAndRestart(updateInfo.TargetFullRelease));
            }
            catch (Exception ex)
            {
                // Die App bleibt gesperrt, bis das Update installiert ist.
                _logger.Error($"Failed to install update {version}. The bot stays stopped until it is installed.", ex);

                viewModel.ShowFailed();
                await viewModel.WaitForRetryAsync(_retryInterval);
            }
        }
    }

    private void TakeOverApplication(UpdateRequiredViewModel viewModel, bool isSessionRunning)
    {
        AutomationLock.Instance.Lock();

        if (isSessionRunning)
        {
            StopManagers();
        }

        // Der Update-Dialog wird zum Hauptfenster.
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime lifetime)
        {
            return;
        }

        _updateWindow = new UpdateRequiredWindow { DataContext = viewModel };

        _updateWindow.Closed += OnBlockingWindowClosed;

        lifetime.MainWindow = _updateWindow;
        _updateWindow.Show();

        // Alle anderen Fenster weichen dem Dialog.
        foreach (var window in lifetime.Windows.Where(window => window != _updateWindow).ToList())
        {
            window.Close();
        }
    }

    private void ShowCheckFailedDialog(UpdateCheckFailedViewModel viewModel)
    {
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime lifetime)
        {
            return;
        }

        _checkFailedWindow = new UpdateCheckFailedWindow { DataContext = viewModel };

        // Schließt der Nutzer den Dialog, wird die App beendet.
        _checkFailedWindow.Closed += OnBlockingWindowClosed;

        var owner = lifetime.MainWindow;

        if (owner != null && owner.IsVisible)
        {
            // Ist das Hauptfenster sichtbar, wird der Dialog modal dazu angezeigt.
            _checkFailedWindow.ShowDialog(owner);
            return;
        }

        // Beim Start gibt es noch kein Fenster, zu dem sich modal einordnen ließe.
        _checkFailedWindow.WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.CenterScreen;
        _checkFailedWindow.Show();
    }

    private void CloseCheckFailedDialog()
    {
        // Den Handler vorher lösen, damit das Schließen per Code die App nicht beendet.
        if (_checkFailedWindow == null)
        {
            return;
        }

        _checkFailedWindow.Closed -= OnBlockingWindowClosed;
        _checkFailedWindow.Close();
        _checkFailedWindow = null;
    }

    /// <summary>
    /// Schließt der Nutzer einen blockierenden Dialog, wird die App beendet, indem alle
    /// übrigen Fenster geschlossen werden.
    /// </summary>
    private void OnBlockingWindowClosed(object? sender, EventArgs e)
    {
        _hasQuit = true;

        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime lifetime)
        {
            return;
        }

        foreach (var window in lifetime.Windows.Where(window => window != sender).ToList())
        {
            window.Close();
        }
    }

    /// <summary>
    /// Hält alle laufenden Manager an und merkt ihren Neustart für das Entsperren vor.
    /// </summary>
    private void StopManagers()
    {
        var farmingManager = _provider.GetRequiredService<IFarmingManager>();
        var villageUpgradeManager = _provider.GetRequiredService<IVillageUpgradeManager>();
        var buildingManager = _provider.GetRequiredService<IBuildingManager>();
        var autoCompleteManager = _provider.GetRequiredService<IAutoCompleteManager>();
        var banditCampManager = _provider.GetRequiredService<IBanditCampManager>();
        var cultureManager = _provider.GetRequiredService<ICultureManager>();
        var hideManager = _provider.GetRequiredService<IHideManager>();

        StopManager(farmingManager, farmingManager.IsRunning, farmingManager.Stop, farmingManager.Start);
        StopManager(villageUpgradeManager, villageUpgradeManager.IsRunning, villageUpgradeManager.Stop, villageUpgradeManager.Start);
        StopManager(buildingManager, buildingManager.IsRunning, buildingManager.Stop, buildingManager.Start);
        StopManager(autoCompleteManager, autoCompleteManager.IsRunning, autoCompleteManager.Stop, autoCompleteManager.Start);
        StopManager(banditCampManager, banditCampManager.IsRunning, banditCampManager.Stop, banditCampManager.Start);
        StopManager(cultureManager, cultureManager.IsRunning, cultureManager.Stop, cultureManager.Start);
        StopManager(hideManager, hideManager.IsRunning, hideManager.Stop, hideManager.Start);
    }

    private static void StopManager(object manager, bool isRunning, Action stop, Action start)
    {
        if (!isRunning)
        {
            return;
        }

        stop();
        AutomationLock.Instance.Defer(manager, start);
    }

    private static bool IsDebugBuild()
    {
        #if DEBUG
        return true;
        #else
        return false;
        #endif
    }
}
