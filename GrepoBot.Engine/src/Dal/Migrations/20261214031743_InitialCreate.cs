/*
 * Creates the first schema: eight SQLite tables, one for each DbSet of AppDbContext, and drops
 * them all again on rollback. The tables are independent: user, town, island and template IDs are
 * plain columns with no foreign keys or indexes, so the database does not check that the rows they
 * name exist. Guids and DateTimes are stored as TEXT, while bools, ints and longs are stored as
 * INTEGER.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace GrepoBot.Dal.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Holds one row per record of bandit camp stages cleared by a user on a date; the key
            // is assigned by SQLite.
            migrationBuilder.CreateTable(
                name: "BanditCampHistory",
                columns: table => new
                {
                    ID = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    UserID = table.Column<Guid>(type: "TEXT", nullable: false),
                    Date = table.Column<DateTime>(type: "TEXT", nullable: false),
                    StagesCleared = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_BanditCampHistory", x => x.ID);
                });

            // BuildingLevelsJson keeps a template's building levels as one JSON text rather than
            // as rows. UpdatedAt is required, so every insert must set it.
            migrationBuilder.CreateTable(
                name: "BuildingTemplates",
                columns: table => new
                {
                    ID = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    UserID = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    BuildingLevelsJson = table.Column<string>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_BuildingTemplates", x => x.ID);
                });

            // Nothing stops two rows with the same UserID and IslandID; picking one of them falls
            // to the code that reads this table.
            migrationBuilder.CreateTable(
                name: "CustomIslandNames",
                columns: table => new
                {
                    ID = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    UserID = table.Column<Guid>(type: "TEXT", nullable: false),
                    IslandID = table.Column<int>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CustomIslandNames", x => x.ID);
                });

            // Filepath holds only the path to the script file, not the script text. Enabled is
            // stored as 0 or 1.
            migrationBuilder.CreateTable(
                name: "CustomScripts",
                columns: table => new
                {
                    ID = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    UserID = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: false),
                    Filepath = table.Column<string>(type: "TEXT", nullable: false),
                    Enabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    AddedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CustomScripts", x => x.ID);
                });

            // FarmedResources is a 64-bit INTEGER, so a large running total does not overflow the
            // column.
            migrationBuilder.CreateTable(
                name: "FarmingHistory",
                columns: table => new
                {
                    ID = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    UserID = table.Column<Guid>(type: "TEXT", nullable: false),
                    Date = table.Column<DateTime>(type: "TEXT", nullable: false),
                    FarmedResources = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FarmingHistory", x => x.ID);
                });

            // Unlike most tables, the ID has no autoincrement, matching ValueGeneratedNever in the
            // context: the caller supplies it. AvailableBattlePoints is the only nullable column
            // in the schema. There are no columns for the members the context ignores, such as the
            // password or towns.
            migrationBuilder.CreateTable(
                name: "Players",
                columns: table => new
                {
                    ID = table.Column<int>(type: "INTEGER", nullable: false),
                    AvailableBattlePoints = table.Column<int>(type: "INTEGER", nullable: true),
                    CsrfToken = table.Column<string>(type: "TEXT", nullable: false),
                    DefaultTownID = table.Column<int>(type: "INTEGER", nullable: false),
                    Fury = table.Column<int>(type: "INTEGER", nullable: false),
                    IsLoggedIn = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsPremium = table.Column<bool>(type: "INTEGER", nullable: false),
                    MaxFavor = table.Column<int>(type: "INTEGER", nullable: false),
                    MaxFury = table.Column<int>(type: "INTEGER", nullable: false),
                    UserID = table.Column<Guid>(type: "TEXT", nullable: false),
                    UnlockedVillagesCount = table.Column<int>(type: "INTEGER", nullable: false),
                    Username = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Players", x => x.ID);
                });

            // Links a town to a template by BuildingTemplateID alone. Without a foreign key,
            // deleting a template leaves its assignment rows in place.
            migrationBuilder.CreateTable(
                name: "TownTemplateAssignments",
                columns: table => new
                {
                    ID = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    UserID = table.Column<Guid>(type: "TEXT", nullable: false),
                    TownID = table.Column<int>(type: "INTEGER", nullable: false),
                    BuildingTemplateID = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TownTemplateAssignments", x => x.ID);
                });

            // The key is a Guid stored as TEXT and supplied by the caller. The other tables refer
            // to it through their UserID columns.
            migrationBuilder.CreateTable(
                name: "Users",
                columns: table => new
                {
                    ID = table.Column<Guid>(type: "TEXT", nullable: false),
                    Username = table.Column<string>(type: "TEXT", nullable: false),
                    Server = table.Column<string>(type: "TEXT", nullable: false),
                    WorldNumber = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Users", x => x.ID);
                });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // No table references another, so the drop order does not matter; Down removes all
            // eight, including their data.
            migrationBuilder.DropTable(
                name: "BanditCampHistory");

            migrationBuilder.DropTable(
                name: "BuildingTemplates");

            migrationBuilder.DropTable(
                name: "CustomIslandNames");

            migrationBuilder.DropTable(
                name: "CustomScripts");

            migrationBuilder.DropTable(
                name: "FarmingHistory");

            migrationBuilder.DropTable(
                name: "Players");

            migrationBuilder.DropTable(
                name: "TownTemplateAssignments");

            migrationBuilder.DropTable(
                name: "Users");
        }
    }
}
