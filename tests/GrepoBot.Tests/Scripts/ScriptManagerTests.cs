/*
 * Drives ScriptManager against a real database file and the shared scripts folder. It checks that
 * added, edited, toggled and deleted scripts land both as files and as rows, and that files
 * outside the folder are refused. It also checks that enabled scripts, custom or preinstalled, are
 * injected again after a restart. A restart is simulated by opening a fresh context on the same
 * file and building a new manager. The fake page records each injected script as a "run" call.
 */
using System.Security;
using GrepoBot.Dal;
using GrepoBot.Engine.Logging;
using GrepoBot.Engine.Managers;
using GrepoBot.Models.Bot;
using GrepoBot.Models.Constants;
using GrepoBot.Models.Entities;
using GrepoBot.Tests.Engine;
using GrepoBot.Tests.GameData;
using Xunit;

namespace GrepoBot.Tests.Scripts;

/// <summary>
/// ScriptManager with the real database and the scripts folder of the test run; the page records
/// the scripts it runs.
/// </summary>
[Collection("AppData")]
public class ScriptManagerTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own database file, so restarts within a test see only that
    /// test's rows.
    /// </summary>
    private readonly string _file = Path.Combine(TestEnvironment.Root, $"scripts-{Guid.NewGuid():N}.db");
    private readonly Logger _logger = TestEnvironment.CreateLogger();
    private readonly FakePage _page = new();
    /// <summary>
    /// Every context opened by a simulated restart is kept here, so Dispose can close them all.
    /// </summary>
    private readonly List<AppDbContext> _contexts = [];

    public void Dispose()
    {
        _contexts.ForEach(context => context.Dispose());
        _logger.Dispose();
    }

    /// <summary>
    /// A manager as at program start: its own database context and configuration read from disk.
    /// </summary>
    private async Task<ScriptManager> StartAsync()
    {
        // A new context on the same file stands in for a program restart while keeping the stored
        // rows.
        var context = TestEnvironment.CreateDbContext(_file);
        _contexts.Add(context);
        var database = new DatabaseManager(_logger, context, new Player());
        // The database is initialized before the manager that reads scripts from it.
        await database.InitializeAsync();
        var scripts = new ScriptManager(_logger, database, _page, new GameStateManager(), new ConfigurationManager(_logger));
        await scripts.InitializeAsync();
        return scripts;
    }

    [Fact]
    public async Task Scripts_are_added_edited_toggled_and_deleted_as_file_and_row_and_only_enabled_ones_run_after_a_restart()
    {
        ScriptManager scripts = await StartAsync();

        CustomScript banner = await scripts.AddScriptAndInjectAsync("a/banner", "shows a banner", "document.title = 'A';", true);
        CustomScript quiet = await scripts.AddScriptAndInjectAsync("quiet", "", "window.quiet = 1;", false);
        await scripts.UpdateScriptAndInjectAsync(banner, "banner", "edited", "document.title = 'B';", true);
        await scripts.ToggleScriptAndInjectAsync(quiet);
        await scripts.ToggleScriptAndInjectAsync(banner);

        // Adding the enabled banner runs A, and the disabled quiet script runs nothing. Editing
        // banner runs B, and toggling quiet on runs it. Toggling banner off adds no call.
        Assert.Equal(["run document.title = 'A';", "run document.title = 'B';", "run window.quiet = 1;"], _page.Calls);
        Assert.Equal(AppPaths.CustomScriptsDirectory, Path.GetDirectoryName(banner.Filepath));
        // The slash in the first name "a/banner" becomes an underscore. The later rename to
        // "banner" leaves the file name as it was.
        Assert.StartsWith("a_banner_", Path.GetFileName(banner.Filepath));
        Assert.Equal("document.title = 'B';", await File.ReadAllTextAsync(banner.Filepath));

        ScriptManager again = await StartAsync();
        // Earlier calls are cleared so that only what the restarted manager injects is checked.
        _page.Calls.Clear();
        await again.InjectAllEnabledScriptsAsync();

        Assert.Equal(["run window.quiet = 1;"], _page.Calls);
        Assert.Equal([("banner", "edited", false), ("quiet", "", true)], again.CustomScripts.Items.OrderBy(s => s.Name).Select(s => (s.Name, s.Description, s.Enabled)));

        // The items are copied first because deleting changes the collection being looped over.
        foreach (CustomScript script in again.CustomScripts.Items.ToList())
            await again.DeleteScriptAsync(script);
        // Reloading from the database shows that the rows are gone as well as the in-memory list.
        Assert.Empty(await again.LoadScriptsAsync());
        Assert.Empty(again.CustomScripts.Items);
        Assert.False(File.Exists(banner.Filepath) || File.Exists(quiet.Filepath));
    }

    [Fact]
    public async Task Files_outside_the_scripts_folder_or_not_js_are_refused_and_a_moved_script_is_found_by_its_name()
    {
        ScriptManager scripts = await StartAsync();
        string outside = Path.Combine(TestEnvironment.Root, "moved.js");
        await File.WriteAllTextAsync(outside, "steal();");
        var moved = new CustomScript("moved", outside, DateTime.UtcNow, enabled: true);
        var text = new CustomScript("text", Path.Combine(AppPaths.CustomScriptsDirectory, "notes.txt"), DateTime.UtcNow);

        // A file outside the scripts folder is not read, and an empty string comes back.
        Assert.Equal("", await scripts.GetScriptCodeAsync(moved));
        // Writing to a path outside the folder is refused, and so is writing to a non-.js file
        // inside it.
        await Assert.ThrowsAsync<SecurityException>(() => scripts.UpdateScriptAndInjectAsync(moved, "moved", "", "x();", true));
        await Assert.ThrowsAsync<SecurityException>(() => scripts.UpdateScriptAndInjectAsync(text, "text", "", "x();", true));
        // The refused saves leave the outside file untouched and inject nothing.
        Assert.Equal("steal();", await File.ReadAllTextAsync(outside));
        Assert.Empty(_page.Calls);

        // As after an imported configuration: the file of that name in the scripts folder is read and its path kept.
        string inside = Path.Combine(AppPaths.CustomScriptsDirectory, "moved.js");
        await File.WriteAllTextAsync(inside, "ok();");
        // Once a file with the same name exists in the scripts folder, its code is returned. The
        // script's stored path is then switched to that file.
        Assert.Equal("ok();", await scripts.GetScriptCodeAsync(moved));
        Assert.Equal(inside, moved.Filepath);
        await scripts.DeleteScriptAsync(moved);
        Assert.False(File.Exists(inside));
    }

    [Fact]
    public async Task A_preinstalled_script_switched_on_runs_at_once_and_again_after_a_restart_until_switched_off()
    {
        ScriptManager scripts = await StartAsync();
        PreinstalledScript dio = scripts.PreinstalledScripts.Items.Single(s => s.ID == PreinstalledScriptRegistry.DIO_TOOLS_ID);
        // The expected page call is the registry's own code for the script, prefixed the way the
        // fake page records it.
        string run = "run " + await PreinstalledScriptRegistry.GetCodeAsync(dio);

        // Enabling a preinstalled script injects it at once, which gives the first call.
        await scripts.SetPreinstalledScriptEnabledAsync(dio, true);
        ScriptManager again = await StartAsync();
        await again.InjectAllEnabledScriptsAsync();
        // Single finds the script enabled by the earlier manager, which shows that its enabled
        // state was stored.
        await again.SetPreinstalledScriptEnabledAsync(again.PreinstalledScripts.Items.Single(s => s.Enabled), false);
        // After it is switched off, a third start injects nothing. That leaves exactly two calls:
        // one from enabling and one from the restart.
        await (await StartAsync()).InjectAllEnabledScriptsAsync();

        Assert.Equal([run, run], _page.Calls);
    }
}
