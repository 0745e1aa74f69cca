/*
 * Runs the farming page's view models under Avalonia's headless UI thread, over a fake game with
 * two islands, two towns and one owned village, and a database file made for each test. One test
 * reads island names and farmed totals that an earlier session stored, then renames an island
 * through the real dialog, once with a name and once blank. The other test opens the village
 * upgrade preview, starts upgrading, and then stops it. UI work is awaited with
 * HeadlessApp.PumpUntil.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using DynamicData;
using GrepoBot.Client.Common.Notifications;
using GrepoBot.Client.Pages.FarmingPage;
using GrepoBot.Client.Pages.FarmingPage.Components;
using GrepoBot.Client.Pages.FarmingPage.Dialogs;
using GrepoBot.Dal;
using GrepoBot.Engine.Logging;
using GrepoBot.Engine.Managers;
using GrepoBot.Engine.Utils;
using GrepoBot.Lang;
using GrepoBot.Models.Entities;
using GrepoBot.Models.Enums;
using GrepoBot.Models.Schedulers;
using GrepoBot.Tests.Engine;
using SukiUI.Dialogs;
using SukiUI.Toasts;
using Xunit;

namespace GrepoBot.Tests.Client;

/// <summary>
/// The farming page's view models over the fake game: Athens is on island 1, Delphi and its owned
/// level 1 village on island 2; the player has no battle points.
/// </summary>
[Collection("AppData")]
public class FarmingPageTests : IDisposable
{
    private readonly Logger _logger = TestEnvironment.CreateLogger();
    private readonly FakeGameData _game = new();
    /// <summary>
    /// The Guid gives each test instance its own database file, while every OpenDatabase call
    /// within one test shares that file.
    /// </summary>
    private readonly string _file = Path.Combine(TestEnvironment.Root, $"farming-page-{Guid.NewGuid():N}.db");
    /// <summary>
    /// Every context opened is kept here so that Dispose closes all of them.
    /// </summary>
    private readonly List<AppDbContext> _contexts = [];
    private readonly ConfigurationManager _config;
    private readonly SukiDialogManager _dialogs = new();
    private readonly NotificationService _toasts = new(new SukiToastManager());

    public FarmingPageTests()
    {
        AutomationLock.Instance.Unlock();
        _config = new ConfigurationManager(_logger);
        // With the village at stage 1 and a target of 4, the preview is expected to queue three
        // upgrades (stages 2, 3 and 4).
        _config.Config.Farming.VillageUpgradeTargetLevel = 4;
        Player player = _game.Player;
        player.SetPlayerCredentials("anna", "secret", new World("en", 1));
        // Each island's ID and both of the following arguments equal 1 or 2, which the default
        // name "Island 2 @ [2, 2]" in the rename test reflects.
        Island[] islands = [.. new[] { 1, 2 }.Select(id => new Island(player, id, id, id, 1, 1, false, Resource.Iron, Resource.Wood, string.Empty))];
        player.Islands.AddOrUpdate(islands);
        player.Towns.AddOrUpdate([new Town { ID = 11, Name = "Athens", Island = islands[0] }, new Town { ID = 12, Name = "Delphi", Island = islands[1] }]);
        player.Villages.AddOrUpdate(new Village { ID = 1, Name = "Oxos", Island = islands[1], Owned = true, ExpansionStage = 1, NextUpgradeCost = 100 });
    }

    public void Dispose()
    {
        _contexts.ForEach(context => context.Dispose());
        _logger.Dispose();
    }

    /// <summary>
    /// Each call opens a new context on the same file, initializes the database and loads the
    /// current user, blocking until both finish.
    /// </summary>
    private DatabaseManager OpenDatabase(Player player)
    {
        var context = TestEnvironment.CreateDbContext(_file);
        _contexts.Add(context);
        var database = new DatabaseManager(_logger, context, player);
        database.InitializeAsync().GetAwaiter().GetResult();
        database.GetCurrentUser().GetAwaiter().GetResult();
        return database;
    }

    /// <summary>
    /// AvaloniaDispatcherScheduler requires the tests that use this to run on the headless UI
    /// thread, hence [AvaloniaFact].
    /// </summary>
    private VillageUpgradeViewModel CreateVillageUpgrade(VillageUpgradeManager manager) =>
        new(_dialogs, _toasts, _logger, _config, manager, AvaloniaDispatcherScheduler.Instance);

    [AvaloniaFact]
    public void Islands_show_the_user_s_stored_names_and_farmed_totals_and_a_rename_is_stored_or_given_back()
    {
        // A separate Player with the same credentials stores a name and 300 farmed resources, so
        // the page has to find them through the stored user rather than the live session.
        var earlierSession = new Player();
        earlierSession.SetPlayerCredentials("anna", "secret", new World("en", 1));
        DatabaseManager earlierDatabase = OpenDatabase(earlierSession);
        earlierDatabase.SaveIslandNameAsync(2, "Olive coast").GetAwaiter().GetResult();
        earlierDatabase.AllotFarmedResourcesAsync(300).GetAwaiter().GetResult();
        DatabaseManager database = OpenDatabase(_game.Player);
        var farming = new FarmingManager(_logger, _game, _config, database);
        var page = new FarmingViewModel(_logger, _toasts, _dialogs, _config, database, _game, farming,
            CreateVillageUpgrade(new VillageUpgradeManager(_logger, _game, _config)), AvaloniaDispatcherScheduler.Instance);
        Island olives = _game.Player.Islands.Lookup(2).Value;

        page.RefreshCommand.Execute("Refresh").Subscribe(_ => { });
        HeadlessApp.PumpUntil(() => olives.Name == "Olive coast" && page.SelectedIsland?.ID == 1);
        // The 300 allotted earlier count both as farmed today and as farmed in total.
        Assert.Equal((300, 300), (farming.FarmedToday, farming.TotalFarmed));
        // Island 1 is selected first, and only Athens is on it.
        Assert.Equal(["Athens"], page.Towns!.Select(town => town.Name));

        page.SelectedIsland = olives;
        Assert.Equal(["Delphi"], page.Towns!.Select(town => town.Name));
        var window = new Window { Content = new SukiDialogHost { Manager = _dialogs } };
        window.Show();
        // "Harbour" is expected to be stored, while the blank name gives the island back its
        // default name.
        foreach (string name in new[] { "Harbour", " " })
        {
            page.RenameIslandCommand.Execute("Rename").Subscribe(_ => { });
            HeadlessApp.PumpUntil(() => window.GetVisualDescendants().OfType<TextBox>().Any());
            window.GetVisualDescendants().OfType<TextBox>().Single().Text = name;
            // The Save button is found by its localized caption.
            window.GetVisualDescendants().OfType<Button>().Single(button => Equals(button.Content, Resources.Common_Btn_Save))
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            string expected = name == " " ? "Island 2 @ [2, 2]" : name;
            // The loop waits for both the new name and the closed dialog before the next rename
            // opens a dialog again.
            HeadlessApp.PumpUntil(() => olives.Name == expected && _dialogs.ActiveDialog is null);
        }

        window.Close();
        // After the blank rename, nothing custom is stored for island 2, so "Olive coast" and
        // "Harbour" are both gone.
        Assert.Empty(OpenDatabase(earlierSession).GetCustomIslandNamesAsync([2]).GetAwaiter().GetResult());
    }

    [AvaloniaFact]
    public void Village_upgrades_start_only_from_the_preview_and_run_until_stopped()
    {
        var manager = new VillageUpgradeManager(_logger, _game, _config);
        VillageUpgradeViewModel upgrades = CreateVillageUpgrade(manager);

        // While nothing is running, the toggle opens the preview instead of starting the manager.
        upgrades.ToggleCommand.Execute("Upgrade").Subscribe(_ => { });
        HeadlessApp.PumpUntil(() => _dialogs.ActiveDialog is not null);
        var preview = Assert.IsType<VillageUpgradePreviewDialogViewModel>(_dialogs.ActiveDialog!.ViewModel);
        Assert.IsType<VillageUpgradePreviewDialogView>(new GrepoBot.Client.ViewLocator().Build(preview));
        Assert.Equal((1, 3), (preview.OwnedCount, preview.QueueRows.Count));
        // The fake player has no battle points, so the preview flags them as missing.
        Assert.True(preview.HasMissingBattlePoints);
        Assert.False(manager.IsRunning);

        // Without battle points the running manager waits for them and the page says why.
        preview.StartCommand.Execute().Subscribe(_ => { });
        // Only the text before the first placeholder is compared, because the status message is
        // formatted with values.
        HeadlessApp.PumpUntil(() => upgrades.IsRunning && manager.NextIterationAt > DateTime.Now.AddMinutes(25)
            && upgrades.ProgressMessage!.StartsWith(Resources.VillageUpgrade_Status_NotEnoughBattlePoints.Split('{')[0]));
        Assert.Null(_dialogs.ActiveDialog);

        // A second toggle while the manager runs stops it and restores the start prompt.
        upgrades.ToggleCommand.Execute("Upgrade").Subscribe(_ => { });
        HeadlessApp.PumpUntil(() => !upgrades.IsRunning);
        Assert.Equal(Resources.VillageUpgrade_Status_StartPrompt, upgrades.ProgressMessage);
    }
}
