/*
 * Loads the user's settings from a JSON file when the object is built, falling back to default
 * settings when the file is absent, blank, unparsable or incomplete, and writes them back as
 * indented JSON. The constructor calls Init, which creates the data directories, loads or creates
 * the configuration and only then attaches SaveConfiguration to the loaded object's
 * SaveConfigurationRequest event. The _configFileUnreadable flag is shared state: the load path
 * sets it, and both save methods check it before writing. SavePlayerData and
 * CreateNewConfiguration change Config and then save through the synchronous path.
 */
using GrepoBot.Engine.Interfaces;
using GrepoBot.Models.Abstractions;
using GrepoBot.Models.Constants;
using GrepoBot.Models.Entities;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Configuration = GrepoBot.Models.Configurations.Configuration;

namespace GrepoBot.Engine.Managers
{
    /// <summary>
    /// Owns the user's Configuration. After construction Config is never null, because every failed
    /// load path replaces it with a new default, saved straight away unless the file could not be read.
    /// </summary>
    public class ConfigurationManager : IConfigurationManager
    {
        private readonly ILogger _logger;

        /// <summary>
        /// Set when the file exists but could not be read (e.g. locked by another process), so the
        /// defaults of this session are never written over it.
        /// </summary>
        private bool _configFileUnreadable;

      
        public string BrowserCacheDirPath => AppPaths.BrowserCacheDirectory;
        /// <summary>
        /// Assigned by LoadOrCreateConfiguration on every path; the null! initializer only silences
        /// the compiler until Init runs in the constructor.
        /// </summary>
        public Configuration Config { get; set; } = null!;
        public string ConfigFilepath => AppPaths.ConfigFilePath;
        public string CustomScriptsSourceDirectoryPath => AppPaths.CustomScriptsDirectory;
        public string DbFilepath => AppPaths.DatabaseFilePath;
        
        private static readonly string _islandsFilePath = AppPaths.IslandsFilePath;        
        /// <summary>
        /// Exactly two cultures are offered, English (US) and Czech; this list only exposes them
        /// and does not switch the current culture.
        /// </summary>
        public List<CultureInfo> SupportedLanguages { get; } = new()
        {
            new CultureInfo("en-us"),
            new CultureInfo("cs-CZ")
        };

        public ConfigurationManager(ILogger logger)
        {
            _logger = logger;
            Init();
        }

        public void EnsureBotDataDirectoryExists() => AppPaths.EnsureDirectoriesExist();

        public void Init()
        {
            EnsureBotDataDirectoryExists();
            LoadOrCreateConfiguration();
            // Subscribes only after loading, because loading replaces Config with a new instance.
            // A Configuration assigned later through the public setter does not get this handler.
            Config.SaveConfigurationRequest += SaveConfiguration;
        }

        /// <summary>
        /// A missing, blank, unparsable or incomplete file falls back to a new default
        /// configuration, which overwrites the file on disk. A file that cannot be read keeps its content.
        /// </summary>
        public void LoadOrCreateConfiguration()
        {
            _logger.Debug("Loading User's Configuration...");

            // A missing file is the normal first-run case, and the defaults are written to disk at
            // once.
            if (!File.Exists(ConfigFilepath))
            {
                CreateNewConfiguration("Configuration file not found.");
                return;
            }

            try
            {
                string jsonContent = File.ReadAllText(ConfigFilepath);

                if (string.IsNullOrWhiteSpace(jsonContent))
                {
                    CreateNewConfiguration("Configuration file is empty.");
                    return;
                }

                // Blocks the calling thread until parsing finishes. A null result covers both
                // malformed JSON and missing sections, since DeserializeConfigurationAsync logs
                // those errors and returns null instead of throwing.
                var loadedConfig = DeserializeConfigurationAsync(jsonContent).GetAwaiter().GetResult();

                if (loadedConfig is null)
                {
                    CreateNewConfiguration("Configuration data is invalid.");
                    return;
                }

                Config = loadedConfig;
                _logger.Debug("Configuration loaded successfully.");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.Error("Failed to read the configuration file. It is left as it is.", exception: ex);
                Config = new Configuration();
                _configFileUnreadable = true;
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to load configuration.", exception: ex);
                CreateNewConfiguration("An error occurred while loading the configuration.");
            }

        }
        /// <summary>
        /// Errors are logged and swallowed, so callers cannot tell whether the write succeeded. Nothing
        /// is written over a file that could not be read.
        /// </summary>
        public void SaveConfiguration()
        {
            _logger.Debug("Saving User's Configuration...");
            // This check has to come before serialization, otherwise the defaults of an unreadable
            // session would replace the user's real file.
            if (_configFileUnreadable)
            {
                _logger.Warn("The configuration file could not be read, so it is not overwritten.");
                return;
            }
            try
            {
                // Uses the serializer's default property naming. The reader is case-insensitive,
                // so a file written here loads back unchanged.
                var jsonString = JsonSerializer.Serialize(Config, new JsonSerializerOptions
                {
                    WriteIndented = true
                });

                File.WriteAllText(ConfigFilepath, jsonString);
                _logger.Debug("Configuration saved successfully.");
            }
            catch(Exception ex)
            {
                _logger.Error("Failed to save configuration.", exception: ex);
            }
        }
        /// <summary>
        /// Same guard, serialization and error swallowing as SaveConfiguration; only the file write
        /// is awaited.
        /// </summary>
        public async Task SaveConfigurationAsync()
        {
            _logger.Debug("Saving User's Configuration Async...");
            if (_configFileUnreadable)
            {
                _logger.Warn("The configuration file could not be read, so it is not overwritten.");
                return;
            }
            try
            {
                var jsonString = JsonSerializer.Serialize(Config, new JsonSerializerOptions
                {
                    WriteIndented = true
                });

                await File.WriteAllTextAsync(ConfigFilepath, jsonString);
                _logger.Debug("Configuration saved successfully.");
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to save configuration async.", exception: ex);
            }
        }
       
        /// <summary>
        /// Copies the login details into Config.Login and persists them right away. The password is
        /// stored in PasswordHash as the output of Encryptor.Encrypt, and the world is stored as
        /// its Server and Number.
        /// </summary>
        public void SavePlayerData(string username, string password, World world, bool rememberMe)
        {
            Config.Login.RememberMe = rememberMe;            
            Config.Login.Username = username;
            Config.Login.PasswordHash = Utils.Encryptor.Encrypt(password);
            Config.Login.WorldServer = world.Server;
            Config.Login.WorldNumber = world.Number;
            SaveConfiguration();
        }

        /// <summary>
        /// The reason is put at the start of the log line. SaveConfiguration then writes the
        /// defaults, unless the unreadable flag is already set.
        /// </summary>
        private void CreateNewConfiguration(string reason)
        {
            _logger.Info($"{reason} Creating new Configuration...");

            Config = new Configuration();
            SaveConfiguration();
        }

        /// <summary>
        /// The parser skips comments, accepts trailing commas and matches names case-insensitively,
        /// so hand-edited files still load. A result that lacks any of the Login, General, Building
        /// or Farming sections is rejected. For example, the JSON literal null deserializes to
        /// null, fails the config?.Login check and returns null. Exceptions other than
        /// JsonException and InvalidDataException go to the caller's catch blocks.
        /// </summary>
        private async Task<Configuration?> DeserializeConfigurationAsync(string json)
        {
            try
            {
                using var stream = new MemoryStream(Encoding.UTF8.GetBytes(json));

                var config = await JsonSerializer.DeserializeAsync<Configuration>(
                    stream,
                    new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true,
                        ReadCommentHandling = JsonCommentHandling.Skip,
                        AllowTrailingCommas = true
                    });

                if (config?.Login is null || config.General is null || config.Building is null || config.Farming is null)
                    throw new InvalidDataException("Required configuration sections are missing or null.");

                return config;
            }
            catch (JsonException ex)
            {
                _logger.Warn("JSON deserialization failed.", exception: ex);
            }
            catch (InvalidDataException ex)
            {
                _logger.Warn("Configuration validation failed.", exception: ex);
            }

            return null;
        }

        /// <summary>
        /// An existing directory is left as it is. Attributes are OR-ed in only on a directory
        /// created here, so a call never clears attributes it already has.
        /// </summary>
        private void EnsureDirectoryExists(string path, params FileAttributes[] fileAttributes)
        {
            if (Directory.Exists(path))
                return;

            var directoryInfo = Directory.CreateDirectory(path);
            foreach (var fileAttribute in fileAttributes)
                directoryInfo.Attributes |= fileAttribute;
            _logger.Debug($"Created directory [{directoryInfo.Name}]");
        }
    }
}
