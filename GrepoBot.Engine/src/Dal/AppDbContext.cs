/*
 * Entity Framework Core context for the bot's stored data: per-user history, templates, scripts,
 * island names, players and users. Without options from outside it opens the SQLite file itself.
 * The Player entity is cut down to its plain values, so the Players table holds no links to towns,
 * islands or villages.
 */
using GrepoBot.Dal.Models;
using GrepoBot.Models.Constants;
using GrepoBot.Models.Entities;
using Microsoft.EntityFrameworkCore;

namespace GrepoBot.Dal;

/// <summary>
/// The SQLite database at <see cref="AppPaths.DatabaseFilePath"/> unless options name another.
/// </summary>
public class AppDbContext : DbContext
{
    /// <summary>
    /// With this constructor no options are supplied, so OnConfiguring falls back to the default
    /// SQLite file.
    /// </summary>
    public AppDbContext()
    {
    }

    /// <summary>
    /// Options passed here that already choose a provider take priority over the default file.
    /// </summary>
    public AppDbContext(DbContextOptions<AppDbContext> options) : base(options)
    {
    }

    /// <summary>
    /// Each property calls Set&lt;T&gt;() on access instead of keeping a field, so it always
    /// reflects this context.
    /// </summary>
    public DbSet<BanditCampHistoryRecord> BanditCampHistory => Set<BanditCampHistoryRecord>();
    public DbSet<BuildingTemplateRecord> BuildingTemplates => Set<BuildingTemplateRecord>();
    public DbSet<CustomIslandName> CustomIslandNames => Set<CustomIslandName>();
    public DbSet<CustomScriptRecord> CustomScripts => Set<CustomScriptRecord>();
    public DbSet<FarmingHistoryRecord> FarmingHistory => Set<FarmingHistoryRecord>();
    public DbSet<Player> Players => Set<Player>();
    public DbSet<TownTemplateAssignmentRecord> TownTemplateAssignments => Set<TownTemplateAssignmentRecord>();
    public DbSet<User> Users => Set<User>();

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        // Options that already name a provider or connection, such as those passed to the second
        // constructor, are left untouched.
        if (!optionsBuilder.IsConfigured)
            optionsBuilder.UseSqlite($"Data Source={AppPaths.DatabaseFilePath}");
    }

    /// <summary>
    /// The player is stored with its own scalar values only (the password stays in the
    /// configuration); ID is the game's player ID.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<Player>(player =>
        {
            // The ID is supplied from outside, so it must be set before insert; the database will
            // not generate one.
            player.Property(p => p.ID).ValueGeneratedNever();
            // Each ignored member becomes no column, so it is lost when a player is saved and read
            // back.
            player.Ignore(p => p.World);
            player.Ignore(p => p.Favor);
            player.Ignore(p => p.Islands);
            player.Ignore(p => p.Towns);
            player.Ignore(p => p.Villages);
            player.Ignore(p => p.Password);
            player.Ignore(p => p.Changing);
            player.Ignore(p => p.Changed);
            player.Ignore(p => p.ThrownExceptions);
        });
    }
}
