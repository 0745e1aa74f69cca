/*
 * Round-trips settings through the single file at AppPaths.ConfigFilePath by building fresh
 * ConfigurationManager instances, each of which reads that file when constructed. The tests check
 * that login data is saved and that a setting change is written at once. They also check that an
 * unreadable file is not overwritten and that a broken file is replaced by defaults.
 */
using GrepoBot.Engine.Logging;
using GrepoBot.Engine.Managers;
using GrepoBot.Models.Constants;
using GrepoBot.Models.Entities;
using Xunit;

namespace GrepoBot.Tests.Engine;

/// <summary>
/// The configuration file is one for the whole test run, so its users share a collection and
/// run one after another.
/// </summary>
[Collection("AppData")]
public class ConfigurationManagerTests : IDisposable
{
    private readonly Logger _logger = TestEnvironment.CreateLogger();

    public void Dispose() => _logger.Dispose();

    [Fact]
    public void Settings_and_login_are_saved_and_loaded_again()
    {
        var first = new ConfigurationManager(_logger);
        first.Config.Building.UseBuildingTemplates = false;
        first.SavePlayerData("anna", "secret", new World("en", 42), rememberMe: true);

        var second = new ConfigurationManager(_logger);

        Assert.False(second.Config.Building.UseBuildingTemplates);
        Assert.Equal(("anna", "en", 42, true), (second.Config.Login.Username, second.Config.Login.WorldServer, second.Config.Login.WorldNumber, second.Config.Login.RememberMe));
        // The password is kept only as PasswordHash, which must differ from the plain input.
        Assert.NotEqual("secret", second.Config.Login.PasswordHash);
    }

    [Fact]
    public void A_setting_change_is_written_at_once()
    {
        var manager = new ConfigurationManager(_logger);
        // Flipping the current value instead of setting a fixed one lets the check fail even when
        // the file already held that value.
        manager.Config.Building.UseBuildingTemplates = !manager.Config.Building.UseBuildingTemplates;

        Assert.Equal(manager.Config.Building.UseBuildingTemplates, new ConfigurationManager(_logger).Config.Building.UseBuildingTemplates);
    }

    [Fact]
    public void A_file_that_cannot_be_read_is_not_overwritten_by_the_defaults()
    {
        new ConfigurationManager(_logger).SavePlayerData("anna", "secret", new World("en", 42), rememberMe: true);
        ConfigurationManager unread;
        // FileShare.None keeps an exclusive handle open while the manager is built, so it cannot
        // read the file.
        using (new FileStream(AppPaths.ConfigFilePath, FileMode.Open, FileAccess.Read, FileShare.None))
            unread = new ConfigurationManager(_logger);

        // Saving from the manager that could not read the file changes its in-memory login only;
        // the file keeps the earlier account.
        unread.SavePlayerData("bob", "secret", new World("de", 7), rememberMe: false);

        Assert.Equal("bob", unread.Config.Login.Username);
        Assert.Equal("anna", new ConfigurationManager(_logger).Config.Login.Username);
    }

    [Theory]
    [InlineData("{ this is not json")]
    [InlineData("   ")]
    [InlineData("""{ "Login": {}, "General": {}, "Building": {}, "Farming": null }""")]
    public void A_broken_file_is_replaced_by_a_working_default(string content)
    {
        File.WriteAllText(AppPaths.ConfigFilePath, content);

        var manager = new ConfigurationManager(_logger);

        Assert.NotNull(manager.Config.Farming);
        Assert.NotNull(new ConfigurationManager(_logger).Config.Farming);
        // The file's content has changed, so the working defaults were written back to disk.
        Assert.NotEqual(content, File.ReadAllText(AppPaths.ConfigFilePath));
    }
}
