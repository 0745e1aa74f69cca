/*
 * Shows the world page in a headless window, switches the game state to Connected, and flushes the
 * UI jobs. The test expects the loading card to be hidden, the main content to be visible, and the
 * world's values turned into display texts.
 */
using System.Reactive.Concurrency;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using GrepoBot.Client.Pages.WorldPage;
using GrepoBot.Engine.Logging;
using GrepoBot.Engine.Managers;
using GrepoBot.Models.Entities;
using GrepoBot.Models.Enums;
using GrepoBot.Tests.Engine;
using Xunit;

namespace GrepoBot.Tests.Client;

public class WorldPageTests
{
    [AvaloniaFact]
    public void The_world_page_leaves_its_loading_card_with_the_world_s_texts_once_connected()
    {
        using var logger = TestEnvironment.CreateLogger();
        var ended = new DateTime(2024, 1, 31);
        var world = new World("en", 7)
        {
            Name = "Alpha", WorldSpeed = 3, ConquestType = WorldConquestMode.RevoltDays, ConquestOrRevoltDurationHours = 12,
            AllianceMembersLimit = 0, EndgameType = "end_game_type_wonders", WorldStart = new DateTime(2024, 1, 1), EndedAt = ended,
            NightBonusFrom = new DateTime(2024, 1, 1, 22, 0, 0), NightBonusTo = new DateTime(2024, 1, 2, 6, 0, 0)
        };
        var state = new GameStateManager();
        // ImmediateScheduler handles the state change inline, so one RunJobs call is enough to
        // update the view.
        var viewModel = new WorldDataViewModel(logger, new Player { World = world }, state, ImmediateScheduler.Instance);
        var view = new WorldDataView { DataContext = viewModel };
        var window = new Window { Content = view };
        window.Show();

        state.CurrentState = GameState.Connected;
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();

        Assert.False(view.FindControl<Control>("LoadingGlassCard")!.IsVisible);
        Assert.True(view.FindControl<Control>("MainScrollViewer")!.IsVisible);
        // A set EndedAt fills the ended badge with the short date.
        Assert.Equal(string.Format("Ended on {0:d}", ended), view.FindControl<TextBlock>("LabelBadgeEnded")!.Text);
        // Traced texts: speed 3 becomes "3×", RevoltDays with 12 hours becomes "Revolt (12 h)", a
        // limit of 0 becomes "N/A", 1 Jan to 31 Jan gives "30 days", and the night bonus shows
        // only its hours.
        Assert.Equal(("Alpha", "en7", "3×", "Revolt (12 h)", "N/A", "World wonders", "30 days", "22:00 – 06:00"),
            (viewModel.WorldName, viewModel.WorldId, viewModel.GameSpeed, viewModel.SystemType, viewModel.AllianceCap,
                viewModel.EndgameType, viewModel.WorldAge, viewModel.NightBonus));
        window.Close();
    }
}
