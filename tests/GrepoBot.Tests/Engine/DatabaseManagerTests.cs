/*
 * Runs DatabaseManager against a real SQLite file created per test instance under
 * TestEnvironment.Root, so tests never share data. LogInAsync opens a new context on that file,
 * migrates it through InitializeAsync and resolves the account with GetCurrentUser. Dispose closes
 * every context it opened. The tests cover the tables created, reuse of an existing user, template
 * and script persistence, and keeping history and templates apart per user.
 */
using GrepoBot.Dal;
using GrepoBot.Engine.Logging;
using GrepoBot.Engine.Managers;
using GrepoBot.Models.Bot;
using GrepoBot.Models.Entities;
using GrepoBot.Models.Enums;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace GrepoBot.Tests.Engine;

public class DatabaseManagerTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so the GUID folder gives every test its own
    /// database file.
    /// </summary>
    private readonly string _file = Path.Combine(TestEnvironment.Root, "db-" + Guid.NewGuid().ToString("N"), "storage.grepobot");
    private readonly Logger _logger = TestEnvironment.CreateLogger();
    private readonly List<AppDbContext> _contexts = [];

    /// <summary>
    /// The file's folder must exist before a context can create the database in it.
    /// </summary>
    public DatabaseManagerTests() => Directory.CreateDirectory(Path.GetDirectoryName(_file)!);

    public void Dispose()
    {
        // Every context opened by LogInAsync is closed before the logger goes.
        _contexts.ForEach(context => context.Dispose());
        _logger.Dispose();
    }

    /// <summary>
    /// A manager for the given account on its own context over the shared file, migrated and
    /// logged in as that account.
    /// </summary>
    private async Task<DatabaseManager> LogInAsync(string username)
    {
        var context = TestEnvironment.CreateDbContext(_file);
        _contexts.Add(context);
        var player = new Player();
        player.SetPlayerCredentials(username, "secret", new World("en", 42));
        var manager = new DatabaseManager(_logger, context, player);
        // InitializeAsync runs first so the tables exist before GetCurrentUser looks up or adds
        // the account.
        await manager.InitializeAsync();
        await manager.GetCurrentUser();
        return manager;
    }

    [Fact]
    public async Task A_new_file_gets_every_table_and_a_returning_account_keeps_its_user()
    {
        DatabaseManager first = await LogInAsync("anna");

        using var check = TestEnvironment.CreateDbContext(_file);
        // EF Core maps a raw query of strings from a column named Value, hence the alias.
        List<string> tables = await check.Database.SqlQueryRaw<string>("SELECT name AS Value FROM sqlite_master WHERE type = 'table'").ToListAsync();
        // Superset only requires these names to be present, so further tables in the file do not
        // fail the test.
        Assert.Superset(new HashSet<string> { "BanditCampHistory", "BuildingTemplates", "CustomIslandNames", "CustomScripts", "FarmingHistory", "Players", "TownTemplateAssignments", "Users" }, tables.ToHashSet());

        var again = new Player();
        again.SetPlayerCredentials("anna", "secret", new World("en", 42));
        // This manager is never initialized on the already-migrated file, and it must find the
        // existing user: UserID is set and the user count stays at 1.
        await new DatabaseManager(_logger, check, again).GetCurrentUser();
        Assert.NotEqual(Guid.Empty, again.UserID);
        Assert.Equal(1, await check.Users.CountAsync());
        Assert.Equal(again.UserID, (await check.Users.SingleAsync()).ID);
    }

    [Fact]
    public async Task Templates_are_saved_assigned_and_deleted_with_their_assignments()
    {
        DatabaseManager db = await LogInAsync("anna");
        var template = new BuildingTemplate { Name = "Defensive", BuildingLevels = new Dictionary<BuildingType, int> { [BuildingType.Wall] = 25 } };

        BuildingTemplate saved = await db.SaveBuildingTemplateAsync(template);
        template.SetBuildingLevel(BuildingType.Wall, 20);
        // Saving the same instance again updates the stored template, so one template remains with
        // level 20 under the first ID.
        await db.SaveBuildingTemplateAsync(template);
        await db.AssignTemplateToTownsAsync([11, 12], saved.ID);
        await db.AssignTemplateToTownsAsync([12, 13], saved.ID);
        // Assigning 11 and 12, then 12 and 13, then unassigning 11 leaves 12 and 13, each assigned
        // once.
        await db.UnassignTemplateFromTownsAsync([11]);

        BuildingTemplate loaded = Assert.Single(await db.LoadBuildingTemplatesAsync());
        Assert.Equal((saved.ID, "Defensive", 20), (loaded.ID, loaded.Name, loaded.GetBuildingLevel(BuildingType.Wall)));
        Assert.Equal(new Dictionary<int, int> { [12] = saved.ID, [13] = saved.ID }, await db.LoadTownTemplateAssignmentsAsync());

        Assert.True(await db.DeleteBuildingTemplateAsync(saved.ID));
        // A second delete of the same ID returns false, and the template's assignments are gone
        // with it.
        Assert.False(await db.DeleteBuildingTemplateAsync(saved.ID));
        Assert.Empty(await db.LoadBuildingTemplatesAsync());
        Assert.Empty(await db.LoadTownTemplateAssignmentsAsync());
    }

    [Fact]
    public async Task Scripts_keep_their_file_and_enabled_state()
    {
        DatabaseManager db = await LogInAsync("anna");
        // One script starts disabled with a description and the other enabled without one;
        // flipping both below tests that updates replace the stored state.
        var quiet = await db.SaveCustomScriptAsync(new CustomScript("Quiet", "/scripts/quiet.js", DateTime.UtcNow, enabled: false, "does little"));
        var loud = await db.SaveCustomScriptAsync(new CustomScript("Loud", "/scripts/loud.js", DateTime.UtcNow, enabled: true));

        quiet.Enabled = true;
        loud.Enabled = false;
        await db.SaveCustomScriptAsync(quiet);
        await db.SaveCustomScriptAsync(loud);

        // Only the formerly disabled script is enabled now, with its ID, name, path and
        // description intact.
        CustomScript enabled = Assert.Single(await db.GetEnabledCustomScriptsAsync());
        Assert.Equal((quiet.ID, "Quiet", "/scripts/quiet.js", "does little"), (enabled.ID, enabled.Name, enabled.Filepath, enabled.Description));
        Assert.True(await db.DeleteCustomScriptAsync(loud.ID));
        Assert.Equal(new[] { "Quiet" }, (await db.LoadCustomScriptsAsync()).Select(s => s.Name));
    }

    [Fact]
    public async Task History_and_templates_are_kept_per_user()
    {
        DatabaseManager anna = await LogInAsync("anna");
        // Two accounts share one file through separate contexts.
        DatabaseManager bert = await LogInAsync("bert");

        await anna.AddBanditCampStagesClearedForTodayAsync(2);
        await anna.AddBanditCampStagesClearedForTodayAsync(3);
        await bert.AddBanditCampStagesClearedForTodayAsync(7);
        await anna.AllotFarmedResourcesAsync(500);
        await anna.AllotFarmedResourcesAsync(300);
        // Each account's calls add up on their own: 2 + 3 = 5 stages and 500 + 300 = 800 resources
        // for the first, 7 and 1,000 for the second.
        await bert.AllotFarmedResourcesAsync(1000);
        var bertTemplate = await bert.SaveBuildingTemplateAsync(new BuildingTemplate { Name = "Bert's" });

        (List<string> days, List<int> stages) = await anna.GetBanditCampHistoryAggregatedAsync();
        // History is grouped by day and formatted as dd.MM.yyyy; all entries fall on today.
        Assert.Equal(new[] { DateTime.Today.ToString("dd.MM.yyyy") }, days);
        Assert.Equal(new[] { 5 }, stages);
        Assert.Equal(new long[] { 800 }, (await anna.GetFarmingHistoryAggregatedAsync()).Item2);
        Assert.Equal(800, await anna.GetFarmedResourcesTodayAsync());
        Assert.Equal(7, await bert.GetBanditCampStagesClearedForTodayAsync());
        Assert.Empty(await anna.LoadBuildingTemplatesAsync());
        // The first account sees none of the second's templates and cannot delete them, so the
        // call returns false.
        Assert.False(await anna.DeleteBuildingTemplateAsync(bertTemplate.ID));
    }
}
