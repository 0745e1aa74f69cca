/*
 * Renders CultureView in a headless Avalonia window over a CultureViewModel that is bound to a
 * real CultureManager and a FakeGameData game. The test checks what the page shows by reading the
 * text of every visible TextBlock. A refresh fills the slot list and the status texts. Starting
 * the manager through ToggleManagerCommand sends a party to the game, and the page then shows that
 * slot as running.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using DynamicData;
using GrepoBot.Client.Common.Notifications;
using GrepoBot.Client.Pages.CulturePage;
using GrepoBot.Engine.Logging;
using GrepoBot.Engine.Managers;
using GrepoBot.Engine.Utils;
using GrepoBot.Models.Bot;
using GrepoBot.Models.Entities;
using GrepoBot.Models.Enums;
using GrepoBot.Tests.Client;
using GrepoBot.Tests.Engine;
using GrepoBot.Models.Schedulers;
using SukiUI.Toasts;
using Xunit;

namespace GrepoBot.Tests.Culture;

[Collection("AppData")]
public class CulturePageTests
{
    [AvaloniaFact]
    public void The_page_shows_each_town_s_slots_and_the_celebrations_Start_began_as_running()
    {
        AutomationLock.Instance.Unlock();
        using var logger = TestEnvironment.CreateLogger();
        var game = new FakeGameData();
        var config = new ConfigurationManager(logger);
        (config.Config.Culture.PartyEnabled, config.Config.Culture.TheaterEnabled, config.Config.Culture.TriumphEnabled, config.Config.Culture.GamesEnabled) = (true, false, false, false);
        // Town 1 gets 20,000 of each resource and town 2 gets 5,000; with only parties enabled,
        // one festival is expected to be startable and one not.
        foreach ((int id, int resources) in new[] { (1, 20_000), (2, 5_000) })
        {
            var town = new Town { ID = id, Name = id == 1 ? "Athens" : "Delphi" };
            town.UpdateResources(resources, resources, resources);
            town.Buildings[BuildingType.Academy].Level = 30;
            game.Player.Towns.AddOrUpdate(town);
        }
        var manager = new CultureManager(logger, game, config, new VillageUpgradeManager(logger, game, config), game.Player);
        var page = new CultureViewModel(logger, new NotificationService(new SukiToastManager()), config, manager, AvaloniaDispatcherScheduler.Instance);
        var window = new Window { Content = new CultureView { DataContext = page } };
        window.Show();
        // Texts walks the visual tree again on every call, so each PumpUntil check sees the page
        // as it stands after the dispatcher has run.
        IEnumerable<string?> Texts() => window.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text);

        page.RefreshDataCommand.Execute("Refresh").Subscribe(_ => { });
        // PumpUntil runs the dispatcher until the second town's name is on screen, meaning the
        // refreshed plan has been bound.
        HeadlessApp.PumpUntil(() => Texts().Contains("Delphi"));
        // Two towns times the four celebration types (party, theater, triumph, games) make 8
        // slots.
        Assert.Equal(8, page.Slots.Count);
        Assert.Contains("Festival: to start", Texts());
        Assert.Contains("Festival: not possible", Texts());

        page.ToggleManagerCommand.Execute("Start").Subscribe(_ => { });
        // The started party's slot switches to Running once the manager's iteration has reached
        // the page.
        HeadlessApp.PumpUntil(() => Texts().Contains("Festival: Running"));

        Assert.Equal(new[] { "Party in 1" }, game.CultureCalls);
        // The summary line counts the party as running and leaves none to start.
        Assert.Contains("1 running, 0 to start", Texts());
        // The manager is stopped before the window closes, so its loop no longer updates a page
        // that is going away.
        manager.Stop();
        window.Close();
    }
}
