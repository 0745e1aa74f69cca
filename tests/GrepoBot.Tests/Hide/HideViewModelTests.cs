/*
 * Runs HideManager and HideViewModel on FakeGameData inside a headless Avalonia app. The test
 * starts the manager through the page's toggle command and pumps the dispatcher until the first
 * iteration shows on the page. It then checks the town rows, totals and charts. Finally it stops
 * the manager and waits for the page to return to its start prompt.
 */
using Avalonia.Headless.XUnit;
using DynamicData;
using GrepoBot.Client.Common.Notifications;
using GrepoBot.Client.Pages.HidePage;
using GrepoBot.Engine.Managers;
using GrepoBot.Engine.Utils;
using GrepoBot.Lang;
using GrepoBot.Models.DTOs;
using GrepoBot.Models.Entities;
using GrepoBot.Models.Schedulers;
using GrepoBot.Tests.Client;
using GrepoBot.Tests.Engine;
using LiveChartsCore.SkiaSharpView;
using SukiUI.Toasts;
using Xunit;

namespace GrepoBot.Tests.Hide;

[Collection("AppData")]
public class HideViewModelTests
{
    [AvaloniaFact]
    public void Starting_stores_the_silver_and_the_page_shows_each_town_the_totals_and_the_stored_chart()
    {
        // The shared lock must be open, or the manager would not run.
        AutomationLock.Instance.Unlock();
        using var logger = TestEnvironment.CreateLogger();
        var game = new FakeGameData();
        game.Player.Towns.AddOrUpdate([new Town { ID = 1, Name = "Athens" }, new Town { ID = 2, Name = "Sparta" }]);
        game.Hides[1] = new HideState(1, 10, 15000, null, 6000);
        // Sparta's hide is already at its 4000 capacity, so it reads Full.
        game.Hides[2] = new HideState(2, 4, 4000, 4000, 500);
        var configuration = new ConfigurationManager(logger);
        configuration.Config.Hide.MinimumAmount = 1000;
        configuration.Config.Hide.SilverReserve = 0;
        var manager = new HideManager(logger, game, configuration);
        var page = new HideViewModel(logger, new NotificationService(new SukiToastManager()), configuration, manager, AvaloniaDispatcherScheduler.Instance);

        // Execute returns an observable that does nothing until subscribed.
        page.ToggleManagerCommand.Execute("Toggle").Subscribe(_ => { });
        // The expected text is built with N0 in the current culture, like the page's own text.
        HeadlessApp.PumpUntil(() => page.IsRunning && manager.NextIterationAt is not null && page.StoredThisSession == $"{6000:N0}");

        Assert.Equal(["Athens", "Sparta"], page.Towns.Select(town => town.Name));
        Assert.Equal([Resources.Hide_TownStatus_Waiting, Resources.Hide_TownStatus_Full], page.Towns.Select(town => town.StatusText));
        // Athens has no capacity, so its fill is 0; Sparta holds 4000 of 4000, so 100.
        Assert.Equal([0d, 100d], page.Towns.Select(town => town.FillPercent));
        // 21000 + 4000 = 25000 stored in total.
        Assert.Equal(($"{25000:N0}", "1 / 2"), (page.TotalStored, page.HidesText));
        Assert.Equal([21000, 4000], ((ColumnSeries<int>)Assert.Single(page.StoredSeries)).Values!);
        Assert.Equal(["Athens", "Sparta"], page.StoredXAxes[0].Labels!);
        Assert.Equal(2, page.DistributionSeries.Count);

        manager.Stop();
        HeadlessApp.PumpUntil(() => !page.IsRunning);
        Assert.Equal(Resources.Hide_Status_StartPrompt, page.ProgressMessage);
    }
}
