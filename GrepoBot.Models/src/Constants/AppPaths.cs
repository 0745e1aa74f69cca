using System;
using System.IO;

namespace GrepoBot.Models.Constants;

/// <summary>
/// Provides canonical, platform-resolved filesystem paths for all bot data.
/// All persistent files are stored under the application data folder resolved
/// by the OS, e.g. <c>%AppData%\GrepoBot\</c> on Windows.
/// </summary>
public static class AppPaths
{
    private const string APP_DIRECTORY_NAME = "GrepoBot";
    private const string LEGACY_BOT_DATA_DIR_NAME = ".bot_data";

    private const string CONFIG_FILE_NAME = "bot_config.cfg";
    private const string DATABASE_FILE_NAME = "storage.grepobot";
    private const string LOGS_DIR_NAME = "logs";
    private const string CUSTOM_SCRIPTS_DIR_NAME = "custom_scripts";
    private const string BROWSER_CACHE_DIR_NAME = "browser_cache";
    private const string ISLANDS_FILE_NAME = "islands.xml";

    /// <summary>
    /// The roaming user-data root, under the OS application data folder. Holds <c>bot_config.cfg</c>,
    /// <c>storage.grepobot</c>, <c>islands.xml</c>, and <c>custom_scripts</c>.
    /// </summary>
    public static string DataDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), APP_DIRECTORY_NAME);

    /// <summary>
    /// The local user-data root, under the OS local application data folder.
    /// Holds logs and the browser cache.
    /// </summary>
    public static string LocalDataDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), APP_DIRECTORY_NAME);

    /// <summary>
    /// Alias retained for call-sites that predate the two-root split. Equivalent to
    /// <see cref="DataDirectory"/> — config, database, islands, and scripts all live
    /// here. Logs and the cache are at <see cref="LogsDirectory"/> and
    /// <see cref="BrowserCacheDirectory"/> respectively.
    /// </summary>
    public static string BaseDirectory => DataDirectory;

    /// <summary>
    /// Full path to the logs directory.
    /// </summary>
    public static string LogsDirectory => Path.Combine(LocalDataDirectory, LOGS_DIR_NAME);

    /// <summary>
    /// Full path to the bot configuration file (<c>bot_config.cfg</c>).
    /// </summary>
    public static string ConfigFilePath => Path.Combine(DataDirectory, CONFIG_FILE_NAME);

    /// <summary>
    /// Full path to the database file (<c>storage.grepobot</c>).
    /// </summary>
    public static string DatabaseFilePath => Path.Combine(DataDirectory, DATABASE_FILE_NAME);

    /// <summary>
    /// Full path to the custom scripts directory (<c>custom_scripts</c>) placed alongside the config file.
    /// </summary>
    public static string CustomScriptsDirectory => Path.Combine(DataDirectory, CUSTOM_SCRIPTS_DIR_NAME);

    /// <summary>
    /// Full path to the browser cache directory.
    /// </summary>
    public static string BrowserCacheDirectory => Path.Combine(LocalDataDirectory, BROWSER_CACHE_DIR_NAME);

    /// <summary>
    /// Full path to the islands file (<c>islands.xml</c>).
    /// </summary>
    public static string IslandsFilePath => Path.Combine(DataDirectory, ISLANDS_FILE_NAME);

    /// <summary>
    /// Ensures the roaming and local data roots plus the persisted subfolders
    /// exist, and copies any data from the legacy locations (the older
    /// layout in <c>%LocalAppData%\GrepoBot</c> and the sibling
    /// <c>.bot_data</c> folder under <c>Environment.CurrentDirectory</c>) into
    /// the new destinations on first run. Idempotent; safe to
    /// call on every application start.
    /// </summary>
    public static void EnsureDirectoriesExist()
    {
        // The folders must exist before the migrations run, because File.Copy does not create the
        // destination folder.
        if (!Directory.Exists(DataDirectory))
            Directory.CreateDirectory(DataDirectory);

        if (!Directory.Exists(CustomScriptsDirectory))
            Directory.CreateDirectory(CustomScriptsDirectory);

        if (!Directory.Exists(LocalDataDirectory))
            Directory.CreateDirectory(LocalDataDirectory);

        if (!Directory.Exists(LogsDirectory))
            Directory.CreateDirectory(LogsDirectory);

        if (!Directory.Exists(BrowserCacheDirectory))
            Directory.CreateDirectory(BrowserCacheDirectory);

        // Order matters: both migrations copy only to missing destinations, so when both old
        // locations hold the same file, the copy from the local data folder wins and the .bot_data
        // one is skipped.
        MigrateFromLocalApplicationDataIfPresent();
        MigrateLegacyDataIfPresent();
    }

    /// <summary>
    /// Copies config, db, islands, and <c>custom_scripts</c> from a prior build's
    /// <see cref="LocalDataDirectory"/> location into <see cref="DataDirectory"/> on
    /// first run.
    /// </summary>
    private static void MigrateFromLocalApplicationDataIfPresent()
    {
        // Any exception ends this migration quietly and skips its remaining steps. Files already
        // copied stay, and the next start retries only the ones whose destination is still
        // missing.
        try
        {
            // On platforms where the roaming and local roots resolve to the same folder, source
            // and destination would coincide, so there is nothing to migrate.
            if (LocalDataDirectory.Equals(DataDirectory, StringComparison.OrdinalIgnoreCase)) return;
            if (!Directory.Exists(LocalDataDirectory)) return;

            var legacyConfig = Path.Combine(LocalDataDirectory, CONFIG_FILE_NAME);
            // An existing destination is never overwritten, so current data always beats legacy
            // data and repeated calls change nothing.
            if (File.Exists(legacyConfig) && !File.Exists(ConfigFilePath)) File.Copy(legacyConfig, ConfigFilePath);

            var legacyDb = Path.Combine(LocalDataDirectory, DATABASE_FILE_NAME);
            if (File.Exists(legacyDb) && !File.Exists(DatabaseFilePath))
            {
                // The -wal and -shm companions are copied only in this branch, right after the
                // database itself was copied. They are never paired with a database file that
                // already existed at the destination.
                File.Copy(legacyDb, DatabaseFilePath);
                var legacyWal = legacyDb + "-wal";
                var newWal    = DatabaseFilePath + "-wal";
                if (File.Exists(legacyWal) && !File.Exists(newWal)) File.Copy(legacyWal, newWal);
                var legacyShm = legacyDb + "-shm";
                var newShm    = DatabaseFilePath + "-shm";
                if (File.Exists(legacyShm) && !File.Exists(newShm)) File.Copy(legacyShm, newShm);
            }

            var legacyIslands = Path.Combine(LocalDataDirectory, ISLANDS_FILE_NAME);
            if (File.Exists(legacyIslands) && !File.Exists(IslandsFilePath)) File.Copy(legacyIslands, IslandsFilePath);

            var legacyScripts = Path.Combine(LocalDataDirectory, CUSTOM_SCRIPTS_DIR_NAME);
            if (Directory.Exists(legacyScripts))
            {
                // Only top-level files are copied; subfolders are not, and a script whose name
                // already exists at the destination is left alone.
                foreach (var file in Directory.GetFiles(legacyScripts))
                {
                    var dest = Path.Combine(CustomScriptsDirectory, Path.GetFileName(file));
                    if (!File.Exists(dest)) File.Copy(file, dest);
                }
            }
        }
        catch
        {
            // Migration is best-effort.
        }
    }

    private static void MigrateLegacyDataIfPresent()
    {
        try
        {
            // This is relative to the process working directory, so whether it is found depends on
            // where the app was launched from.
            var legacyDir = Path.Combine(Environment.CurrentDirectory, LEGACY_BOT_DATA_DIR_NAME);
            if (!Directory.Exists(legacyDir) || legacyDir.Equals(DataDirectory, StringComparison.OrdinalIgnoreCase))
                return;

            var legacyConfig = Path.Combine(legacyDir, CONFIG_FILE_NAME);
            if (File.Exists(legacyConfig) && !File.Exists(ConfigFilePath))
                File.Copy(legacyConfig, ConfigFilePath);

            var legacyDb = Path.Combine(legacyDir, DATABASE_FILE_NAME);
            if (File.Exists(legacyDb) && !File.Exists(DatabaseFilePath))
                File.Copy(legacyDb, DatabaseFilePath);

            var legacyScriptsOld = Path.Combine(legacyDir, "Custom_Scripts");
            // Only one of the two folders is migrated, and Custom_Scripts takes precedence. On a
            // case-insensitive filesystem the first check also matches custom_scripts.
            var legacyScripts = Directory.Exists(legacyScriptsOld) ? legacyScriptsOld : Path.Combine(legacyDir, CUSTOM_SCRIPTS_DIR_NAME);

            if (Directory.Exists(legacyScripts))
            {
                foreach (var file in Directory.GetFiles(legacyScripts))
                {
                    var dest = Path.Combine(CustomScriptsDirectory, Path.GetFileName(file));
                    if (!File.Exists(dest)) File.Copy(file, dest);
                }
            }
        }
        catch
        {
            // Migration is best-effort.
        }
    }
}
