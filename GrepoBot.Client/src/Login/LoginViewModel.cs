/*
 * Backs the login form. The constructor fills the fields from the saved login when remember me was
 * set. LoginCommand runs LogIn, which checks the fields, turns the server and number into a World,
 * and calls the login manager. On success it saves the data and raises LoggedIn; otherwise it
 * shows an error dialog. While IsLoggingIn is true, LoginStatusText follows the manager's
 * StatusChanged stages and a DispatcherTimer swaps LoginQuipText every four seconds.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Threading;
using GrepoBot.Client.Common;
using GrepoBot.Engine.Interfaces;
using GrepoBot.Engine.Utils;
using GrepoBot.Lang;
using GrepoBot.Models.Abstractions;
using GrepoBot.Models.Entities;
using GrepoBot.Models.Enums;
using ReactiveUI;
using ReactiveUI.Primitives;
using SukiUI.Dialogs;
using ILogger = GrepoBot.Engine.Interfaces.ILogger;

namespace GrepoBot.Client.Login;

public class LoginViewModel :
    ViewModelBase
{
    private readonly IConfigurationManager _configurationManager;
    private readonly ILogger _logger;
    private readonly ILoginManager _loginManager;
    /// <summary>
    /// Ticks on the UI dispatcher, and is started and stopped only through the IsLoggingIn setter.
    /// </summary>
    private readonly DispatcherTimer _quipTimer = new() { Interval = TimeSpan.FromSeconds(4) };
    private ISukiDialogManager _dialogManager { get; }

    /// <summary>
    /// When the last successful login was saved with remember me, its name, server, world and
    /// password fill the form.
    /// </summary>
    public LoginViewModel(
        IConfigurationManager configurationManager,
        ILogger logger,
        ILoginManager loginManager,
        ISukiDialogManager dialogManager)
    {
        _configurationManager = configurationManager;
        _logger = logger;
        _loginManager = loginManager;
        _dialogManager = dialogManager;

        // The command's string parameter is only logged; LogIn takes no input.
        LoginCommand = CreateCommand(logger, LogIn);
        _quipTimer.Tick += QuipTimer_Tick;
        // Each stage reported by the login manager replaces the status text.
        _loginManager.StatusChanged += UpdateLoginStatus;

        // Saved fields load only when RememberMe is set; otherwise the form starts empty.
        var login = configurationManager.Config.Login;
        if (login.RememberMe)
        {
            Username = login.Username;
            Password = Encryptor.Decrypt(login.PasswordHash);
            SelectedGameServer = login.WorldServer;
            // The saved number is turned back into text, since the form edits it as a string and
            // parses it again on login.
            GameWorldInput = login.WorldNumber.ToString();
            IsRememberMeChecked = true;
        }
    }

    /// <summary>
    /// Initial text; UpdateLoadingMessages puts it back at the start of each attempt.
    /// </summary>
    private string loginStatusText = Resources.Login_Status_Starting;
    public string LoginStatusText
    {
        get => loginStatusText;
        set => this.RaiseAndSetIfChanged(ref loginStatusText, value);
    }

    private string? loginQuipText;
    public string? LoginQuipText
    {
        get => loginQuipText;
        set => this.RaiseAndSetIfChanged(ref loginQuipText, value);
    }

    /// <summary>
    /// The game's server codes; a world id is the code followed by the world number, e.g. "en1".
    /// </summary>
    public List<string> GameServers { get; set; } = ["en", "us", "de", "fr", "es", "it", "nl", "pl", "cz", "gr", "br", "ru"];

    private string? gameWorldInput;
    public string? GameWorldInput
    {
        get => gameWorldInput;
        // Trimmed on set, so " 12 " is stored as "12"; null stays null.
        set => this.RaiseAndSetIfChanged(ref gameWorldInput, value?.Trim());
    }

    private bool isLoggingIn;
    public bool IsLoggingIn
    {
        get => isLoggingIn;
        set
        {
            // Every assignment, not only a change, also starts or stops the loading messages.
            this.RaiseAndSetIfChanged(ref isLoggingIn, value);
            UpdateLoadingMessages(value);
        }
    }

    private bool isRememberMeChecked;
    public bool IsRememberMeChecked
    {
        get => isRememberMeChecked;
        set => this.RaiseAndSetIfChanged(ref isRememberMeChecked, value);
    }

    private bool isVisible;
    public bool IsVisible
    {
        get => isVisible;
        set => this.RaiseAndSetIfChanged(ref isVisible, value);
    }

    public ReactiveCommand<string, RxVoid> LoginCommand { get; }

    private string? password;
    public string? Password
    {
        get => password;
        set => this.RaiseAndSetIfChanged(ref password, value);
    }

    private string? selectedGameServer;
    public string? SelectedGameServer
    {
        get => selectedGameServer;
        set => this.RaiseAndSetIfChanged(ref selectedGameServer, value);
    }

    private string? username;
    public string? Username
    {
        get => username;
        set => this.RaiseAndSetIfChanged(ref username, value);
    }

    /// <summary>
    /// Starting resets the status to its first message and shows a fresh quip at once, before the
    /// timer's first tick four seconds later. Stopping halts the timer but leaves the last texts in
    /// place.
    /// </summary>
    private void UpdateLoadingMessages(bool isLoggingIn)
    {
        if (!isLoggingIn)
        {
            _quipTimer.Stop();
            return;
        }

        LoginStatusText = Resources.Login_Status_Starting;
        LoginQuipText = Quips.PickNext(Resources.Login_Quips, LoginQuipText);
        _quipTimer.Start();
    }

    /// <summary>
    /// Raised only after a successful login, once the data is saved and IsLoggingIn is false.
    /// </summary>
    public event Action? LoggedIn;

    private async Task LogIn()
    {
        // Set first so the loading messages run during the whole attempt; each early return below
        // sets it back to false, which also stops the quip timer.
        IsLoggingIn = true;

        // Blank fields show the missing-info dialog, and IsLoggingIn stays true until the awaited
        // TryShowAsync returns.
        if (!CheckInput())
        {
            await _dialogManager.CreateDialog()
                .OfType(Avalonia.Controls.Notifications.NotificationType.Error)
                .WithTitle(Resources.Login_Error_MissingInfo_Header)
                .WithContent(Resources.Login_Error_MissingInfo_Text)
                .WithActionButton(Resources.Common_Btn_Close, _ => { }, true)
                .Dismiss().ByClickingBackground()
                .TryShowAsync();

            IsLoggingIn = false;
            return;
        }

        // Runs only after CheckInput, which makes the SelectedGameServer! in
        // TryParseWorldFromInput hold; the null test satisfies the out parameter's nullability.
        if (!TryParseWorldFromInput(out var world) || world == null)
        {
            // Input that is not a number, or is outside 1 to 999, gets the invalid-input dialog
            // instead.
            await _dialogManager.CreateDialog()
                .OfType(Avalonia.Controls.Notifications.NotificationType.Error)
                .WithTitle(Resources.Login_Error_InvalidInput_Header)
                .WithContent(Resources.Login_Error_InvalidInput_Text)
                .WithActionButton(Resources.Common_Btn_Close, _ => { }, true)
                .Dismiss().ByClickingBackground()
                .TryShowAsync();

            IsLoggingIn = false;
            return;
        }

        // Username and Password are non-blank here because CheckInput passed. A failing login
        // call (no answer from the game page, no game address set) shows its message.
        LoginAttemptResult loginAttemptResult;
        try
        {
            loginAttemptResult = await _loginManager.TryToLogPlayerInAsync(Username!, Password!, world);
        }
        catch (Exception ex)
        {
            // The exception's own message is shown as the dialog text.
            _logger.Error("The login failed.", ex);
            await _dialogManager.CreateDialog()
                .OfType(Avalonia.Controls.Notifications.NotificationType.Error)
                .WithTitle(Resources.Login_Error_Header)
                .WithContent(ex.Message)
                .WithActionButton(Resources.Common_Btn_Close, _ => { }, true)
                .Dismiss().ByClickingBackground()
                .TryShowAsync();

            IsLoggingIn = false;
            return;
        }

        var errorHeader = Resources.Login_Error_Header;
        switch (loginAttemptResult)
        {
            // Saves the name, password, world and remember-me flag, then clears IsLoggingIn before
            // LoggedIn, so the quip timer is stopped before listeners react.
            case LoginAttemptResult.Success:
                _configurationManager.SavePlayerData(Username!, Password!, world, IsRememberMeChecked);

                IsLoggingIn = false;
                LoggedIn?.Invoke();
                break;
            // Each failure result shows its own message under the shared header and ends the
            // loading state by clearing IsLoggingIn.
            case LoginAttemptResult.InvalidCredentials:
                await _dialogManager.CreateDialog()
                    .OfType(Avalonia.Controls.Notifications.NotificationType.Error)
                    .WithTitle(errorHeader)
                    .WithContent(Resources.Login_Error_InvalidCredentials)
                    .WithActionButton(Resources.Common_Btn_Close, _ => { }, true)
                    .Dismiss().ByClickingBackground()
                    .TryShowAsync();

                IsLoggingIn = false;
                break;
            case LoginAttemptResult.InvalidWorld:
                await _dialogManager.CreateDialog()
                    .OfType(Avalonia.Controls.Notifications.NotificationType.Error)
                    .WithTitle(errorHeader)
                    .WithContent(Resources.Login_Error_InvalidWorld)
                    .WithActionButton(Resources.Common_Btn_Close, _ => { }, true)
                    .Dismiss().ByClickingBackground()
                    .TryShowAsync();

                IsLoggingIn = false;
                break;
            case LoginAttemptResult.PlayerConquered:
                await _dialogManager.CreateDialog()
                    .OfType(Avalonia.Controls.Notifications.NotificationType.Error)
                    .WithTitle(errorHeader)
                    .WithContent(Resources.Login_Error_PlayerConquered)
                    .WithActionButton(Resources.Common_Btn_Close, _ => { }, true)
                    .Dismiss().ByClickingBackground()
                    .TryShowAsync();

                IsLoggingIn = false;
                break;
            case LoginAttemptResult.PlayerDeleted:
                await _dialogManager.CreateDialog()
                    .OfType(Avalonia.Controls.Notifications.NotificationType.Error)
                    .WithTitle(errorHeader)
                    .WithContent(Resources.Login_Error_PlayerDeleted)
                    .WithActionButton(Resources.Common_Btn_Close, _ => { }, true)
                    .Dismiss().ByClickingBackground()
                    .TryShowAsync();

                IsLoggingIn = false;
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// All four fields must be non-blank, and whitespace-only counts as missing. A failure is
    /// logged, and LogIn then shows the missing-info dialog.
    /// </summary>
    private bool CheckInput()
    {
        if (string.IsNullOrWhiteSpace(Username) || string.IsNullOrWhiteSpace(Password) ||
            string.IsNullOrWhiteSpace(SelectedGameServer) || string.IsNullOrWhiteSpace(GameWorldInput))
        {
            _logger.Error("User did not input all necessary login information.");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Accepts whole numbers 1 to 999 only: with server de, input 42 gives World("de", 42), while
    /// 0, 1000 or abc fail and leave world null.
    /// </summary>
    private bool TryParseWorldFromInput(out World? world)
    {
        var worldInput = GameWorldInput?.Trim();

        // int.TryParse also rejects null or empty input, so an empty field fails here as well.
        if (!int.TryParse(worldInput, out var worldNumber) || worldNumber is < 1 or > 999)
        {
            world = null;
            return false;
        }

        world = new World(SelectedGameServer!, worldNumber);
        return true;
    }

    private void UpdateLoginStatus(LoginStatus status)
    {
        // LoggingIntoGame fills in the username and LoggingIntoWorld the world number as typed; an
        // unknown stage throws ArgumentOutOfRangeException.
        LoginStatusText = status switch
        {
            LoginStatus.OpeningPage => Resources.Login_Status_OpeningPage,
            LoginStatus.LoggingIntoGame => string.Format(Resources.Login_Status_LoggingIntoGame, Username),
            LoginStatus.LoggingIntoWorld => string.Format(Resources.Login_Status_LoggingIntoWorld, GameWorldInput),
            LoginStatus.LoadingData => Resources.Login_Status_LoadingData,
            _ => throw new ArgumentOutOfRangeException(nameof(status), status, null)
        };
    }

    private void QuipTimer_Tick(object? sender, EventArgs e)
    {
        // Passing the current quip makes each tick show a different one whenever the list has more
        // than one entry.
        LoginQuipText = Quips.PickNext(Resources.Login_Quips, LoginQuipText);
    }
}
