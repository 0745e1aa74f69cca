/*
 * Replaces only the login manager with a fake that records the world and answers with a fixed
 * result. This lets the login view model, real configuration and SukiUI dialogs be checked end to
 * end in a headless window. The theory covers each refusal: its message must appear in a dialog,
 * and closing the dialog must end the wait without raising LoggedIn. The fact checks a successful
 * login: its status text, a trimmed world number and remember-me, which is read back by a fresh
 * view model.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using GrepoBot.Client.Login;
using GrepoBot.Engine.Logging;
using GrepoBot.Engine.Managers;
using GrepoBot.Lang;
using GrepoBot.Models.Abstractions;
using GrepoBot.Models.Entities;
using GrepoBot.Models.Enums;
using GrepoBot.Tests.Engine;
using SukiUI.Dialogs;
using Xunit;

namespace GrepoBot.Tests.Client;

/// <summary>
/// Answers the login with a fixed result (null: the call throws) after reporting one step.
/// </summary>
internal sealed class FakeLoginManager(LoginAttemptResult? answer) : ILoginManager
{
    /// <summary>
    /// Raised once per attempt, before the answer, so the view model's status text has a step to
    /// show.
    /// </summary>
    public event Action<LoginStatus>? StatusChanged;
    /// <summary>
    /// Collects each world asked for, so a test can count attempts and check the world ID that was
    /// built.
    /// </summary>
    public List<World> Worlds { get; } = [];

    public Task<LoginAttemptResult> TryToLogPlayerInAsync(string username, string password, World world)
    {
        Worlds.Add(world);
        StatusChanged?.Invoke(LoginStatus.LoggingIntoWorld);
        // A null answer gives a faulted task, and the exception's message is what the dialog is
        // expected to show.
        return answer is { } result ? Task.FromResult(result) : Task.FromException<LoginAttemptResult>(new TimeoutException("The game page did not answer."));
    }
}

/// <summary>
/// The login view model with the real configuration and dialogs; only the login manager's answer
/// is replaced. The configuration file is shared, hence the AppData collection.
/// </summary>
[Collection("AppData")]
public class LoginTests : IDisposable
{
    private readonly Logger _logger = TestEnvironment.CreateLogger();

    public void Dispose() => _logger.Dispose();

    /// <summary>
    /// Each call creates a new ConfigurationManager, so a second view model reads what the first
    /// one saved.
    /// </summary>
    private LoginViewModel NewLogin(ILoginManager loginManager, ISukiDialogManager dialogs) =>
        new(new ConfigurationManager(_logger), _logger, loginManager, dialogs);

    /// <summary>
    /// With an empty password, the login manager is never called (the count of 0 checked below), so
    /// that row's answer does not matter.
    /// </summary>
    public static TheoryData<string, LoginAttemptResult?, string> Refusals => new()
    {
        { "", LoginAttemptResult.Success, Resources.Login_Error_MissingInfo_Text },
        { "secret", LoginAttemptResult.InvalidCredentials, Resources.Login_Error_InvalidCredentials },
        { "secret", LoginAttemptResult.InvalidWorld, Resources.Login_Error_InvalidWorld },
        { "secret", LoginAttemptResult.PlayerConquered, Resources.Login_Error_PlayerConquered },
        { "secret", LoginAttemptResult.PlayerDeleted, Resources.Login_Error_PlayerDeleted },
        { "secret", null, "The game page did not answer." },
    };

    [AvaloniaTheory]
    [MemberData(nameof(Refusals))]
    public void A_refused_login_shows_its_dialog_whose_button_closes_it_and_ends_the_wait(string password, LoginAttemptResult? answer, string message)
    {
        var dialogs = new SukiDialogManager();
        var loginManager = new FakeLoginManager(answer);
        var login = NewLogin(loginManager, dialogs);
        (login.Username, login.Password, login.SelectedGameServer, login.GameWorldInput) = ("tester", password, "en", "1");
        var loggedIn = false;
        login.LoggedIn += () => loggedIn = true;
        var window = new Window { Content = new SukiDialogHost { Manager = dialogs } };
        window.Show();

        login.LoginCommand.Execute("Login").Subscribe(_ => { });
        Button? close = null;
        // The dialog's close button is the only Button in the window, so its appearance marks the
        // dialog as open.
        HeadlessApp.PumpUntil(() => (close = window.GetVisualDescendants().OfType<Button>().SingleOrDefault()) is not null);
        // The wait is still in progress while the dialog is open; only the close click ends it.
        Assert.True(login.IsLoggingIn);
        Assert.Contains(message, window.GetVisualDescendants().OfType<TextBlock>().Select(text => text.Text));
        Assert.Equal(password == "" ? 0 : 1, loginManager.Worlds.Count);

        close!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        HeadlessApp.PumpUntil(() => !login.IsLoggingIn);
        Assert.Null(dialogs.ActiveDialog);
        Assert.False(loggedIn);
        window.Close();
    }

    [AvaloniaFact]
    public void A_login_reports_its_steps_and_with_remember_me_the_next_start_fills_in_the_player()
    {
        var loginManager = new FakeLoginManager(LoginAttemptResult.Success);
        var login = NewLogin(loginManager, new SukiDialogManager());
        (login.Username, login.Password, login.SelectedGameServer, login.GameWorldInput, login.IsRememberMeChecked) = ("tester", "secret", "en", " 1 ", true);
        var loggedIn = false;
        login.LoggedIn += () => loggedIn = true;

        login.LoginCommand.Execute("Login").Subscribe(_ => { });
        HeadlessApp.PumpUntil(() => loggedIn);

        // "en" and the trimmed "1" form the world ID "en1".
        Assert.Equal("en1", Assert.Single(loginManager.Worlds).GetWorldId());
        // The status shows the fake's single reported step, formatted with the world number.
        Assert.Equal(string.Format(Resources.Login_Status_LoggingIntoWorld, "1"), login.LoginStatusText);
        Assert.False(login.IsLoggingIn);
        var next = NewLogin(loginManager, new SukiDialogManager());
        // Remember-me makes the next view model start with the same player and the trimmed world
        // number.
        Assert.Equal(("tester", "secret", "en", "1", true),
            (next.Username, next.Password, next.SelectedGameServer, next.GameWorldInput, next.IsRememberMeChecked));
        Assert.Contains("en", next.GameServers);
    }
}
